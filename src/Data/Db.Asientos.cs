/*
 * Records, reads and deletes accounting entry lines in the SQLite table AsientosContables for the
 * current company, and builds the monthly payroll entry (type ROL) from the rows in RolDetalles.
 * Every public InsertAsiento overload ends in the overload that takes a connection, which inserts
 * a line only when no matching line exists; the overloads that open their own connection then
 * raise RaiseAsientosChanged. Reads and deletes match rows of the current company and also rows
 * whose EmpresaId is 0 or null. GenerarAsientosRol deletes the period's ROL lines, splits payroll
 * detail rows into income and deductions, writes debit and credit lines through
 * InsertAsientoEmpresa, checks the balance and commits, all in one transaction. The company id
 * comes from EmpresaActualId, and any value of 0 or below becomes 1.
 */
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using PdfSharp.Pdf;
using ROLPAGOS360.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;

namespace ROLPAGOS360.Data
{
    public static partial class Db
    {

        /// <summary>
        /// Maps a model onto the string overload: a null model is ignored, null text fields become
        /// empty strings, and the reference is Referencia, else Glosa, else empty. Only these eight
        /// fields are stored; Descripcion and Id are not read.
        /// </summary>
        public static void InsertAsiento(AsientoContableModel a)
        {
            if (a == null)
                return;

            InsertAsiento(
                a.Periodo ?? "",
                a.Fecha ?? "",
                a.Tipo ?? "",
                a.Cuenta ?? "",
                a.NombreCuenta ?? "",
                a.Debe,
                a.Haber,
                a.Referencia ?? a.Glosa ?? ""
            );
        }

        /// <summary>
        /// Same as the full overload, with an empty account name.
        /// </summary>
        public static void InsertAsiento(
            string periodo,
            string fecha,
            string tipo,
            string cuenta,
            decimal debe,
            decimal haber,
            string referencia)
        {
            InsertAsiento(
                periodo,
                fecha,
                tipo,
                cuenta,
                "",
                debe,
                haber,
                referencia
            );
        }

        /// <summary>
        /// Opens its own connection, inserts one line and raises the change notification once. The
        /// notification also fires when the duplicate guard inserted nothing.
        /// </summary>
        public static void InsertAsiento(
            string periodo,
            string fecha,
            string tipo,
            string cuenta,
            string nombreCuenta,
            decimal debe,
            decimal haber,
            string referencia)
        {
            using var cn = GetConnection();
            cn.Open();

            EnsureMultiEmpresa(cn);

            InsertAsiento(
                cn,
                periodo,
                fecha,
                tipo,
                cuenta,
                nombreCuenta,
                debe,
                haber,
                referencia
            );

            RaiseAsientosChanged();
        }

        /// <summary>
        /// Runs on a connection the caller owns, so it can join the caller's transaction. It never
        /// raises the change notification; a caller using it directly must do that itself.
        /// EnsureMultiEmpresa is called here too, so callers that pass their own connection get the
        /// same step.
        /// </summary>
        public static void InsertAsiento(
            SqliteConnection cn,
            string periodo,
            string fecha,
            string tipo,
            string cuenta,
            string nombreCuenta,
            decimal debe,
            decimal haber,
            string referencia)
        {
            EnsureMultiEmpresa(cn);

            // Example: EmpresaActualId 0 or -3 writes and matches as company 1.
            int empresaId = EmpresaActualId <= 0 ? 1 : EmpresaActualId;

            // COMPATIBILIDAD:
            // Si la tabla AsientosContables ya tiene EmpresaId, grabamos con EmpresaId.
            // Si todavía no tiene EmpresaId, seguimos con el formato viejo.
            bool tieneEmpresaId = ColumnExists(cn, "AsientosContables", "EmpresaId");

            // The insert is an INSERT ... SELECT guarded by NOT EXISTS, so calling it twice with
            // the same values leaves one row. The match compares period, date, type (trimmed and
            // case-insensitive), account, debit, credit and reference; NombreCuenta is not
            // compared, so a line that differs only in account name is still treated as a
            // duplicate.
            using var cmd = cn.CreateCommand();

            // An existing row with null EmpresaId blocks the insert for any company, through
            // IFNULL(EmpresaId, $emp). A row with EmpresaId 0 does not block it, because $emp is
            // always 1 or more.
            if (tieneEmpresaId)
            {
                cmd.CommandText = @"
INSERT INTO AsientosContables
(Periodo, Fecha, Tipo, Cuenta, NombreCuenta, Debe, Haber, Referencia, EmpresaId)
SELECT $periodo, $fecha, $tipo, $cuenta, $nombre, $debe, $haber, $ref, $emp
WHERE NOT EXISTS (
    SELECT 1
    FROM AsientosContables
    WHERE Periodo = $periodo
      AND Fecha = $fecha
      AND UPPER(TRIM(Tipo)) = UPPER(TRIM($tipo))
      AND Cuenta = $cuenta
      AND IFNULL(Debe,0) = IFNULL($debe,0)
      AND IFNULL(Haber,0) = IFNULL($haber,0)
      AND IFNULL(Referencia,'') = IFNULL($ref,'')
      AND IFNULL(EmpresaId, $emp) = $emp
);
";
                cmd.Parameters.AddWithValue("$emp", empresaId);
            }
            else
            {
                cmd.CommandText = @"
INSERT INTO AsientosContables
(Periodo, Fecha, Tipo, Cuenta, NombreCuenta, Debe, Haber, Referencia)
SELECT $periodo, $fecha, $tipo, $cuenta, $nombre, $debe, $haber, $ref
WHERE NOT EXISTS (
    SELECT 1
    FROM AsientosContables
    WHERE Periodo = $periodo
      AND Fecha = $fecha
      AND UPPER(TRIM(Tipo)) = UPPER(TRIM($tipo))
      AND Cuenta = $cuenta
      AND IFNULL(Debe,0) = IFNULL($debe,0)
      AND IFNULL(Haber,0) = IFNULL($haber,0)
      AND IFNULL(Referencia,'') = IFNULL($ref,'')
);
";
            }

            // The same named parameter is used twice in the SQL, once for the new row and once in
            // the duplicate check, so both see the same trimmed value.
            cmd.Parameters.AddWithValue("$periodo", (periodo ?? "").Trim());
            cmd.Parameters.AddWithValue("$fecha", (fecha ?? "").Trim());
            // Type is upper-cased before storing, so reads and deletes that compare
            // UPPER(TRIM(Tipo)) find it.
            cmd.Parameters.AddWithValue("$tipo", (tipo ?? "").Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("$cuenta", (cuenta ?? "").Trim());
            cmd.Parameters.AddWithValue("$nombre", (nombreCuenta ?? "").Trim());
            // Amounts are stored rounded to two decimals, and the duplicate check compares the
            // rounded values. Math.Round on decimal rounds half to even by default: 10.005 becomes
            // 10.00 and 10.015 becomes 10.02.
            cmd.Parameters.AddWithValue("$debe", Math.Round(debe, 2));
            cmd.Parameters.AddWithValue("$haber", Math.Round(haber, 2));
            cmd.Parameters.AddWithValue("$ref", (referencia ?? "").Trim());

            cmd.ExecuteNonQuery();
        }
        // ============================================================
        // ASIENTOS CONTABLES (LEER)
        // ============================================================
        public static ObservableCollection<AsientoContableModel> GetAsientos(string periodo, string tipo)
        {
            // The shared Asientos collection is emptied before the query runs. If the query
            // throws, the collection stays empty. The method returns that same instance, refilled,
            // so anything bound to it sees the new rows.
            Asientos.Clear();

            string p = (periodo ?? "").Trim();

            string t = (tipo ?? "").Trim().ToUpperInvariant();
            if (t == "TODOS") t = "";

            using var cn = GetConnection();
            cn.Open();

            EnsureMultiEmpresa(cn);
            // The WHERE clause below uses EmpresaId, so the column has to exist before the query
            // runs.
            AddColumnIfNotExists(cn, "AsientosContables", "EmpresaId", "INTEGER", "0");

            int empresaId = EmpresaActualId <= 0 ? 1 : EmpresaActualId;

            using var cmd = cn.CreateCommand();
            // Results are sorted by Fecha as text, then by Id, so dates are in order only when
            // they are stored in a sortable form such as the yyyy-MM-dd that GenerarAsientosRol
            // writes.
            cmd.CommandText = @"
SELECT
  IFNULL(Id,0),
  IFNULL(Periodo,''),
  IFNULL(Fecha,''),
  IFNULL(Tipo,''),
  IFNULL(Cuenta,''),
  IFNULL(NombreCuenta,''),
  IFNULL(Debe,0),
  IFNULL(Haber,0),
  IFNULL(Referencia,'')
FROM AsientosContables
WHERE ($periodo = '' OR Periodo = $periodo)
  AND ($tipo = '' OR UPPER(TRIM(Tipo)) = $tipo)
  AND (
        IFNULL(EmpresaId, 0) = $emp
        OR IFNULL(EmpresaId, 0) = 0
      )
ORDER BY Fecha ASC, Id ASC;
";

            cmd.Parameters.AddWithValue("$periodo", p);
            cmd.Parameters.AddWithValue("$tipo", t);
            cmd.Parameters.AddWithValue("$emp", empresaId);

            using var r = cmd.ExecuteReader();

            while (r.Read())
            {
                // Each column is wrapped in IFNULL, so GetString never sees a null. Convert
                // handles Id and amounts stored as either integer or real.
                string referencia = r.GetString(8);

                // The single stored reference fills Referencia, Descripcion and Glosa, so all
                // three show the same text.
                Asientos.Add(new AsientoContableModel
                {
                    Id = Convert.ToInt32(r.GetValue(0)),
                    Periodo = r.GetString(1),
                    Fecha = r.GetString(2),
                    Tipo = r.GetString(3),
                    Cuenta = r.GetString(4),
                    NombreCuenta = r.GetString(5),
                    Debe = Convert.ToDecimal(r.GetValue(6)),
                    Haber = Convert.ToDecimal(r.GetValue(7)),

                    Referencia = referencia,
                    Descripcion = referencia,

                    Glosa = referencia
                });
            }

            return Asientos;
        }

        /// <summary>
        /// Deletes every type in the period. Unlike GetAsientos, an empty period is not a wildcard:
        /// it matches only rows whose Periodo is exactly empty. Rows with EmpresaId 0 or null are
        /// deleted for whichever company is current. The notification fires even when no row
        /// matched.
        /// </summary>
        public static void DeleteAsientosByPeriodo(string periodo)
        {
            using var cn = GetConnection();
            cn.Open();

            EnsureMultiEmpresa(cn);
            AddColumnIfNotExists(cn, "AsientosContables", "EmpresaId", "INTEGER", "0");

            int empresaId = EmpresaActualId <= 0 ? 1 : EmpresaActualId;

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
DELETE FROM AsientosContables
WHERE Periodo = $periodo
  AND (
        IFNULL(EmpresaId, 0) = $emp
        OR IFNULL(EmpresaId, 0) = 0
      );
";
            cmd.Parameters.AddWithValue("$periodo", (periodo ?? "").Trim());
            cmd.Parameters.AddWithValue("$emp", empresaId);

            cmd.ExecuteNonQuery();
            RaiseAsientosChanged();
        }
        public static void DeleteAsientosByPeriodoTipo(string periodo, string tipo)
        {
            string p = (periodo ?? "").Trim();

            string t = (tipo ?? "").Trim().ToUpperInvariant();
            if (t == "TODOS") t = "";

            using var cn = GetConnection();
            cn.Open();

            EnsureMultiEmpresa(cn);
            AddColumnIfNotExists(cn, "AsientosContables", "EmpresaId", "INTEGER", "0");

            int empresaId = EmpresaActualId <= 0 ? 1 : EmpresaActualId;

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
DELETE FROM AsientosContables
WHERE Periodo = $periodo
  AND ($tipo = '' OR UPPER(TRIM(Tipo)) = $tipo)
  AND (
        IFNULL(EmpresaId, 0) = $emp
        OR IFNULL(EmpresaId, 0) = 0
      );
";

            cmd.Parameters.AddWithValue("$periodo", p);
            cmd.Parameters.AddWithValue("$tipo", t);
            cmd.Parameters.AddWithValue("$emp", empresaId);

            cmd.ExecuteNonQuery();
            RaiseAsientosChanged();
        }

        /// <summary>
        /// Rebuilds the ROL entry for one period and company: wage expense debit, net pay credit,
        /// one credit per deduction rubro, then the employer contribution as a debit and credit
        /// pair. It throws when there are no details, when deductions exceed income, or when the
        /// totals do not balance.
        /// </summary>
        public static void GenerarAsientosRol(string periodo)
        {
            // A blank period returns without error, without touching the database and without
            // raising the change notification.
            if (string.IsNullOrWhiteSpace(periodo))
                return;

            string p = periodo.Trim();

            using var cn = GetConnection();
            cn.Open();

            EnsureMultiEmpresa(cn);
            AddColumnIfNotExists(cn, "AsientosContables", "EmpresaId", "INTEGER", "0");

            int empresaId = EmpresaActualId <= 0 ? 1 : EmpresaActualId;

            // RolDetalles is checked for its optional columns once, and both payroll queries add
            // the Tipo and EmpresaId parts only when these flags say the columns exist.
            bool rolDetallesTieneEmpresa = ColumnExists(cn, "RolDetalles", "EmpresaId");
            bool rolDetallesTieneTipo = ColumnExists(cn, "RolDetalles", "Tipo");

            // The delete and the new rows share one transaction: a check below that throws rolls
            // the delete back, so the previous entry stays. Commands made on cn join it.
            using var tx = cn.BeginTransaction();

            // Reemplazar solo el ROL del período y de esta empresa
            using (var del = cn.CreateCommand())
            {
                // Only lines whose type is exactly ROL, ignoring case, are replaced. Tipo is not
                // trimmed here, so a stored " ROL" survives; InsertAsientoEmpresa writes "ROL"
                // with no spaces.
                del.CommandText = @"
DELETE FROM AsientosContables
WHERE Periodo = $p
  AND UPPER(IFNULL(Tipo,'')) = 'ROL'
  AND (
        IFNULL(EmpresaId, 0) = $emp
        OR IFNULL(EmpresaId, 0) = 0
      );
";
                del.Parameters.AddWithValue("$p", p);
                del.Parameters.AddWithValue("$emp", empresaId);
                del.ExecuteNonQuery();
            }

            // ITEMS del rol real. Excluye Aporte Patronal para no contaminar descuentos.
            List<RolItemAsiento> items = GetRolItemsParaAsiento(
                cn,
                p,
                empresaId,
                rolDetallesTieneEmpresa,
                rolDetallesTieneTipo
            );

            // Each item was already rounded to two decimals, so these sums are exact; the outer
            // rounding leaves them unchanged.
            decimal totalIngresos = Math.Round(items
                .Where(x => x.EsIngreso)
                .Sum(x => x.Monto), 2);

            decimal totalDescuentos = Math.Round(items
                .Where(x => !x.EsIngreso)
                .Sum(x => x.Monto), 2);

            decimal liquido = Math.Round(totalIngresos - totalDescuentos, 2);

            // Items with a value of 0 or below were dropped when they were read, so both totals
            // being zero means the period has no usable detail rows.
            if (totalIngresos == 0 && totalDescuentos == 0)
            {
                throw new Exception(
                    "No se encontraron detalles del rol para generar el asiento contable del período "
                    + p
                    + ".\n\nPrimero genera el Rol General y luego vuelve a generar el Asiento Contable General."
                );
            }

            // Example: income 500.00 and deductions 600.00 give liquido -100.00, so this throws.
            // The transaction is disposed without Commit, which restores the ROL lines deleted
            // above.
            if (liquido < 0)
            {
                throw new Exception(
                    $"El rol del período {p} tiene descuentos mayores a los ingresos. Revisa los rubros antes de generar el asiento."
                );
            }

            // The period must hold a four-digit year at positions 0-3 and a two-digit month at
            // positions 5-6, with any separator at position 4. A shorter or non-numeric period
            // throws here, after the delete, and the uncommitted transaction undoes it.
            int year = int.Parse(p.Substring(0, 4), CultureInfo.InvariantCulture);
            int month = int.Parse(p.Substring(5, 2), CultureInfo.InvariantCulture);
            // The entry date is the last day of the period's month, which DaysInMonth works out
            // including February in leap years.
            string fecha = new DateTime(year, month, DateTime.DaysInMonth(year, month))
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // A company without a config row gets one with blank accounts, so every account below
            // takes its fallback.
            EnsureConfigContableEmpresa(cn, empresaId);
            // Blank fields in the config row make each account and name below use its fixed
            // fallback.
            var cfg = GetConfigContableEmpresa(cn, empresaId);

            // ============================================================
            // ASIENTO PARCIAL ROL
            // 1.- Gasto nómina desde rol real
            // 2.- Sueldos por pagar = total ingresos - total descuentos
            // 3.- Descuentos individuales por cuenta parcial
            // 4.- Aporte Patronal: gasto + patronal por pagar
            // ============================================================

            InsertAsientoEmpresa(
                cn,
                empresaId,
                p,
                fecha,
                "ROL",
                "510000",
                "GASTO NÓMINA",
                totalIngresos,
                0,
                "ROL DEL MES " + p
            );

            // La cuenta de sueldos por pagar se registra solo si hay líquido a pagar.
            if (liquido > 0)
            {
                string cuentaSueldos = string.IsNullOrWhiteSpace(cfg.CuentaSueldosPorPagar)
                    ? "210000"
                    : cfg.CuentaSueldosPorPagar.Trim();

                string nombreSueldos = string.IsNullOrWhiteSpace(cfg.NombreSueldosPorPagar)
                    ? "SUELDOS POR PAGAR"
                    : cfg.NombreSueldosPorPagar.Trim();

                InsertAsientoEmpresa(
                    cn,
                    empresaId,
                    p,
                    fecha,
                    "ROL",
                    cuentaSueldos,
                    nombreSueldos,
                    0,
                    liquido,
                    "SUELDOS POR PAGAR DEL MES " + p
                );
            }

            // Descuentos agrupados por rubro.
            List<DescuentoItem> descuentosAsiento = items
                .Where(x => !x.EsIngreso && x.Monto > 0)
                .GroupBy(x => x.Rubro)
                .Select(g => new DescuentoItem
                {
                    Rubro = g.Key,
                    Cuenta = g.First().Cuenta,
                    NombreCuenta = g.First().NombreCuenta,
                    Monto = Math.Round(g.Sum(x => x.Monto), 2)
                })
                .OrderBy(x => x.Rubro)
                .ToList();

            // Deductions are grouped by their exact trimmed rubro text, so "Iess" and "IESS" stay
            // as separate lines. Each group takes its account and name from its first row.
            // Example: two IESS rows of 45.50 and 30.25 give one credit of 75.75. Groups are
            // written in rubro order.
            foreach (var d in descuentosAsiento)
            {
                // Item1 is the account and Item2 the name, chosen by the keyword rules in
                // ResolverCuentaDescuento.
                var cuentaD = ResolverCuentaDescuento(d.Rubro, d.Cuenta, d.NombreCuenta);

                InsertAsientoEmpresa(
                    cn,
                    empresaId,
                    p,
                    fecha,
                    "ROL",
                    cuentaD.Item1,
                    cuentaD.Item2,
                    0,
                    d.Monto,
                    "DESCUENTO " + d.Rubro + " DEL MES " + p
                );
            }

            // The employer contribution is read by its own SUM query over RolDetalles, because the
            // item list leaves out those rubros. It is rounded here to two decimals.
            decimal aporte = Math.Round(
                GetValorAportePatronalRol(cn, p, empresaId, rolDetallesTieneEmpresa),
                2
            );

            // The contribution is posted as an equal debit and credit, so it adds the same amount
            // to both sides of the balance check.
            if (aporte > 0)
            {
                string cuentaGastoAp = string.IsNullOrWhiteSpace(cfg.CuentaGastoAportePatronal)
                    ? "510000"
                    : cfg.CuentaGastoAportePatronal.Trim();

                string nombreGastoAp = string.IsNullOrWhiteSpace(cfg.NombreGastoAportePatronal)
                    ? "GASTO APORTE PATRONAL"
                    : cfg.NombreGastoAportePatronal.Trim();

                string cuentaAportePorPagar = string.IsNullOrWhiteSpace(cfg.CuentaAportePatronalPorPagar)
                    ? "210000"
                    : cfg.CuentaAportePatronalPorPagar.Trim();

                string nombreAportePorPagar = string.IsNullOrWhiteSpace(cfg.NombreAportePatronalPorPagar)
                    ? "APORTE PATRONAL POR PAGAR"
                    : cfg.NombreAportePatronalPorPagar.Trim();

                // The expense account comes from the config when set, else 510000. The wage
                // expense line above always uses 510000 and never reads the config.
                InsertAsientoEmpresa(
                    cn,
                    empresaId,
                    p,
                    fecha,
                    "ROL",
                    cuentaGastoAp,
                    nombreGastoAp,
                    aporte,
                    0,
                    "APORTE PATRONAL DEL MES " + p
                );

                InsertAsientoEmpresa(
                    cn,
                    empresaId,
                    p,
                    fecha,
                    "ROL",
                    cuentaAportePorPagar,
                    nombreAportePorPagar,
                    0,
                    aporte,
                    "APORTE PATRONAL POR PAGAR DEL MES " + p
                );
            }

            // Because liquido is income minus total deductions, the difference works out to the
            // deduction total minus the sum of the grouped deduction credits.
            decimal totalDebe = Math.Round(totalIngresos + aporte, 2);

            decimal totalHaber = Math.Round(
                liquido + descuentosAsiento.Sum(x => x.Monto) + aporte,
                2
            );

            // Any difference left comes from rounding each group separately against the rounded
            // overall deduction total. When this check throws, the rows are rolled back.
            decimal dif = Math.Round(totalDebe - totalHaber, 2);

            if (dif != 0)
            {
                throw new Exception(
                    $"El asiento ROL no cuadra. Debe: {totalDebe:N2} | Haber: {totalHaber:N2} | Diferencia: {dif:N2}"
                );
            }

            // The change notification fires only after a successful commit; every throw above
            // leaves the stored lines as they were.
            tx.Commit();
            RaiseAsientosChanged();
        }

        /// <summary>
        /// Returns one item per payroll detail row of the period that has a positive rounded value,
        /// a non-blank rubro and no employer-contribution name. Each item carries its resolved
        /// account and its income or deduction side. It runs on the caller's connection, so it
        /// reads inside GenerarAsientosRol's transaction.
        /// </summary>
        private static List<RolItemAsiento> GetRolItemsParaAsiento(
            SqliteConnection cn,
            string periodo,
            int empresaId,
            bool rolDetallesTieneEmpresa,
            bool rolDetallesTieneTipo)
        {
            List<RolItemAsiento> items = new List<RolItemAsiento>();

            using var cmd = cn.CreateCommand();

            // A detail row is joined to Rubros by name, ignoring spaces and case, so "Fondo
            // Reserva" matches "FONDORESERVA". The company's RubroCuentas account and name take
            // priority over the ones stored on Rubros.
            cmd.CommandText = @"
SELECT
    IFNULL(d.Rubro,'') AS Rubro,
    IFNULL(d.Valor,0) AS Valor,
    " + (rolDetallesTieneTipo ? "IFNULL(d.Tipo,'')" : "''") + @" AS TipoDetalle,
    IFNULL(r.Tipo,'') AS TipoRubro,
    IFNULL(rc.CuentaContable, IFNULL(r.CuentaContable,'')) AS Cuenta,
    IFNULL(rc.NombreCuenta, IFNULL(r.NombreCuenta,'')) AS NombreCuenta
FROM RolDetalles d
LEFT JOIN Rubros r
  ON UPPER(REPLACE(TRIM(r.Nombre),' ','')) =
     UPPER(REPLACE(TRIM(d.Rubro),' ','')) 
LEFT JOIN RubroCuentas rc
  ON rc.RubroId = IFNULL(r.Id,0) AND rc.EmpresaId = $emp
WHERE d.Periodo = $p
" + (rolDetallesTieneEmpresa
      ? "  AND (IFNULL(d.EmpresaId, 0) = $emp OR IFNULL(d.EmpresaId, 0) = 0)\n"
      : "") + @";
";

            cmd.Parameters.AddWithValue("$p", periodo);
            // $emp is always bound because the RubroCuentas join uses it, even when RolDetalles
            // has no EmpresaId column.
            cmd.Parameters.AddWithValue("$emp", empresaId);

            using var r = cmd.ExecuteReader();

            while (r.Read())
            {
                string rubro = r.IsDBNull(0) ? "" : (r.GetString(0) ?? "").Trim();
                decimal valor = r.IsDBNull(1) ? 0 : Convert.ToDecimal(r.GetValue(1));
                string tipoDetalle = r.IsDBNull(2) ? "" : (r.GetString(2) ?? "").Trim();
                string tipoRubro = r.IsDBNull(3) ? "" : (r.GetString(3) ?? "").Trim();
                string cuenta = r.IsDBNull(4) ? "" : (r.GetString(4) ?? "").Trim();
                string nombreCuenta = r.IsDBNull(5) ? "" : (r.GetString(5) ?? "").Trim();

                // Rounding happens before the zero test. Example: 0.004 rounds to 0.00 and is
                // skipped. A negative value such as -5 is also skipped rather than moved to the
                // other side.
                valor = Math.Round(valor, 2);

                if (valor <= 0) continue;
                if (string.IsNullOrWhiteSpace(rubro)) continue;

                // Aporte patronal se contabiliza aparte.
                if (EsAportePatronal(rubro)) continue;

                // The side is decided by the rubro name, the detail type and the rubro type, in
                // that order; see EsIngresoRol.
                bool esIngreso = EsIngresoRol(rubro, tipoDetalle, tipoRubro);

                items.Add(new RolItemAsiento
                {
                    Rubro = rubro,
                    Cuenta = cuenta,
                    NombreCuenta = nombreCuenta,
                    Monto = valor,
                    EsIngreso = esIngreso
                });
            }

            return items;
        }

        /// <summary>
        /// A known deduction name wins over both type columns. After that, any type word meaning a
        /// deduction in either column makes the row a deduction. Everything else counts as income,
        /// including rows where both types are blank. Example: rubro "Préstamo quirografario" with
        /// detail type INGRESO becomes a deduction.
        /// </summary>
        private static bool EsIngresoRol(string rubro, string tipoDetalle, string tipoRubro)
        {
            string r = (rubro ?? "").Trim().ToUpperInvariant();
            string td = (tipoDetalle ?? "").Trim().ToUpperInvariant();
            string tr = (tipoRubro ?? "").Trim().ToUpperInvariant();

            // CLAVE DEL ASIENTO:
            // aunque RolDetalles.Tipo venga mal como INGRESO, si el nombre del rubro
            // es un descuento conocido, se clasifica como descuento para cuadrar.
            if (EsRubroDescuentoPorNombre(r))
                return false;

            if (td == "DESCUENTO" || td == "EGRESO" || td == "DEDUCCION" || td == "DEDUCCIÓN" || td == "RETENCION" || td == "RETENCIÓN" || td == "DESCUENTOS")
                return false;

            if (tr == "DESCUENTO" || tr == "EGRESO" || tr == "DEDUCCION" || tr == "DEDUCCIÓN" || tr == "RETENCION" || tr == "RETENCIÓN" || tr == "DESCUENTOS")
                return false;

            return true;
        }

        /// <summary>
        /// These are substring tests on the upper-cased name, so a keyword anywhere in the name
        /// counts. For income tax, both IMP and RENTA must appear, in any order, as in "IMP.
        /// RENTA".
        /// </summary>
        private static bool EsRubroDescuentoPorNombre(string rubro)
        {
            string r = (rubro ?? "").Trim().ToUpperInvariant();

            if (r.Contains("SEGURO SOCIAL") || r.Contains("IESS") || r.Contains("APORTE IESS")) return true;
            if (r.Contains("IMP") && r.Contains("RENTA")) return true;
            if (r.Contains("PRESTAMO") || r.Contains("PRÉSTAMO") || r.Contains("PENSION") || r.Contains("PENSIÓN") || r.Contains("ANTICIPO") || r.Contains("COMISARIATO")) return true;

            return false;
        }

        /// <summary>
        /// Both words may appear anywhere and in any order. This is the test that removes these
        /// rubros from the item list.
        /// </summary>
        private static bool EsAportePatronal(string rubro)
        {
            string r = (rubro ?? "").Trim().ToUpperInvariant();
            return r.Contains("APORTE") && r.Contains("PATRONAL");
        }

        /// <summary>
        /// A plain insert without the duplicate guard that InsertAsiento uses. The ROL generator
        /// deletes the period's ROL lines first, so regenerating does not stack copies. Type is
        /// trimmed but not upper-cased, and no change notification is raised.
        /// </summary>
        private static void InsertAsientoEmpresa(
            SqliteConnection cn,
            int empresaId,
            string periodo,
            string fecha,
            string tipo,
            string cuenta,
            string nombreCuenta,
            decimal debe,
            decimal haber,
            string referencia)
        {
            // A blank account becomes 210000. A blank or generic name becomes DESCUENTOS POR PAGAR
            // through LimpiarNombreCuenta.
            cuenta = string.IsNullOrWhiteSpace(cuenta) ? "210000" : cuenta.Trim();
            nombreCuenta = LimpiarNombreCuenta(nombreCuenta, referencia);

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO AsientosContables
(Periodo, Fecha, Tipo, Cuenta, NombreCuenta, Debe, Haber, Referencia, EmpresaId)
VALUES
($p, $f, $t, $c, $n, $d, $h, $r, $emp);
";

            cmd.Parameters.AddWithValue("$p", (periodo ?? "").Trim());
            cmd.Parameters.AddWithValue("$f", (fecha ?? "").Trim());
            cmd.Parameters.AddWithValue("$t", (tipo ?? "").Trim());
            cmd.Parameters.AddWithValue("$c", cuenta);
            cmd.Parameters.AddWithValue("$n", nombreCuenta);
            cmd.Parameters.AddWithValue("$d", Math.Round(debe, 2));
            cmd.Parameters.AddWithValue("$h", Math.Round(haber, 2));
            cmd.Parameters.AddWithValue("$r", (referencia ?? "").Trim());
            cmd.Parameters.AddWithValue("$emp", empresaId);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A real configured name keeps the given account, or 210000 when the account is blank,
        /// together with that name. A blank or generic name is replaced by a keyword-based name.
        /// When the account is still 210000, it is also replaced by the matching sub-account; any
        /// other account is kept. The first matching keyword wins. Example: rubro "APORTE IESS"
        /// with a blank account and name gives ("210001", "IESS POR PAGAR"). A rubro with no known
        /// keyword keeps its account and gets DESCUENTOS POR PAGAR.
        /// </summary>
        private static Tuple<string, string> ResolverCuentaDescuento(string rubro, string cuentaActual, string nombreActual)
        {
            string r = (rubro ?? "").Trim().ToUpperInvariant();

            string cuenta = string.IsNullOrWhiteSpace(cuentaActual) ? "210000" : cuentaActual.Trim();
            string nombre = (nombreActual ?? "").Trim();

            if (!EsNombreGenerico(nombre))
            {
                return Tuple.Create(cuenta, nombre);
            }

            if (r.Contains("SEGURO SOCIAL") || r.Contains("IESS") || r.Contains("APORTE IESS"))
            {
                return Tuple.Create(cuenta == "210000" ? "210001" : cuenta, "IESS POR PAGAR");
            }

            if (r.Contains("IMP") && r.Contains("RENTA"))
            {
                return Tuple.Create(cuenta == "210000" ? "210002" : cuenta, "IMPUESTO A LA RENTA POR PAGAR");
            }

            if (r.Contains("PRESTAMO") || r.Contains("PRÉSTAMO"))
            {
                return Tuple.Create(cuenta == "210000" ? "210003" : cuenta, "PRÉSTAMOS POR DESCONTAR");
            }

            if (r.Contains("PENSION") || r.Contains("PENSIÓN"))
            {
                return Tuple.Create(cuenta == "210000" ? "210004" : cuenta, "PENSIÓN ALIMENTICIA POR PAGAR");
            }

            if (r.Contains("COMISARIATO"))
            {
                return Tuple.Create(cuenta == "210000" ? "210005" : cuenta, "COMISARIATO POR DESCONTAR");
            }

            if (r.Contains("ANTICIPO"))
            {
                return Tuple.Create(cuenta == "210000" ? "210006" : cuenta, "ANTICIPOS POR DESCONTAR");
            }

            return Tuple.Create(cuenta, "DESCUENTOS POR PAGAR");
        }

        /// <summary>
        /// Any line with a blank or placeholder name is stored as DESCUENTOS POR PAGAR, whatever
        /// side it is on. The referencia argument does not affect the result.
        /// </summary>
        private static string LimpiarNombreCuenta(string nombreCuenta, string referencia)
        {
            string n = (nombreCuenta ?? "").Trim();

            if (EsNombreGenerico(n))
                return "DESCUENTOS POR PAGAR";

            return n;
        }

        /// <summary>
        /// Blank text or any name that contains NO CONFIGURADA, compared after upper-casing, counts
        /// as generic.
        /// </summary>
        private static bool EsNombreGenerico(string nombreCuenta)
        {
            string n = (nombreCuenta ?? "").Trim().ToUpperInvariant();

            return string.IsNullOrWhiteSpace(n) ||
                   n == "CUENTA NO CONFIGURADA" ||
                   n == "CONFIGURAR CUENTA" ||
                   n.Contains("NO CONFIGURADA");
        }

        /// <summary>
        /// Creates ConfigContableEmpresa (the columns of ConfigContableEmpresaRow) and gives the
        /// company a row with blank accounts when it has none.
        /// </summary>
        private static void EnsureConfigContableEmpresa(SqliteConnection cn, int empresaId)
        {
            // One command runs both statements. INSERT OR IGNORE keeps an existing row for the
            // company unchanged, so running this again never resets configured accounts.
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ConfigContableEmpresa (
  EmpresaId INTEGER PRIMARY KEY,
  CuentaSueldosPorPagar TEXT NOT NULL DEFAULT '',
  NombreSueldosPorPagar TEXT NOT NULL DEFAULT '',
  CuentaGastoAportePatronal TEXT NOT NULL DEFAULT '',
  NombreGastoAportePatronal TEXT NOT NULL DEFAULT '',
  CuentaAportePatronalPorPagar TEXT NOT NULL DEFAULT '',
  NombreAportePatronalPorPagar TEXT NOT NULL DEFAULT ''
);
INSERT OR IGNORE INTO ConfigContableEmpresa (EmpresaId) VALUES ($emp);
";
            cmd.Parameters.AddWithValue("$emp", empresaId);
            cmd.ExecuteNonQuery();
        }

        private static ConfigContableEmpresaRow GetConfigContableEmpresa(SqliteConnection cn, int empresaId)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT
  EmpresaId,
  IFNULL(CuentaSueldosPorPagar,''),
  IFNULL(NombreSueldosPorPagar,''),
  IFNULL(CuentaGastoAportePatronal,''),
  IFNULL(NombreGastoAportePatronal,''),
  IFNULL(CuentaAportePatronalPorPagar,''),
  IFNULL(NombreAportePatronalPorPagar,'')
FROM ConfigContableEmpresa
WHERE EmpresaId = $emp
LIMIT 1;
";

            cmd.Parameters.AddWithValue("$emp", empresaId);

            using var r = cmd.ExecuteReader();
            // Returns null when the company has no config row.
            if (!r.Read()) return null;

            // Each text column is wrapped in IFNULL in the SELECT, so GetString never sees a null.
            return new ConfigContableEmpresaRow
            {
                EmpresaId = Convert.ToInt32(r.GetValue(0)),
                CuentaSueldosPorPagar = r.GetString(1),
                NombreSueldosPorPagar = r.GetString(2),
                CuentaGastoAportePatronal = r.GetString(3),
                NombreGastoAportePatronal = r.GetString(4),
                CuentaAportePatronalPorPagar = r.GetString(5),
                NombreAportePatronalPorPagar = r.GetString(6)
            };
        }

        /// <summary>
        /// Adds up every employer-contribution detail row in the period without dropping zero or
        /// negative values, unlike the item list. The SQL match requires APORTE before PATRONAL. It
        /// runs on the caller's connection and transaction.
        /// </summary>
        private static decimal GetValorAportePatronalRol(
            SqliteConnection cn,
            string periodo,
            int empresaId,
            bool rolDetallesTieneEmpresa)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT SUM(IFNULL(Valor,0))
FROM RolDetalles
WHERE Periodo = $p
" + (rolDetallesTieneEmpresa
      ? "  AND (IFNULL(EmpresaId, 0) = $emp OR IFNULL(EmpresaId, 0) = 0)\n"
      : "") + @"
  AND (
        UPPER(TRIM(Rubro)) LIKE '%APORTE%PATRONAL%'
     OR UPPER(TRIM(Rubro)) LIKE '%GASTO%APORTE%PATRONAL%'
      );
";

            cmd.Parameters.AddWithValue("$p", periodo);
            // $emp is bound only when the company filter is part of the SQL.
            if (rolDetallesTieneEmpresa)
                cmd.Parameters.AddWithValue("$emp", empresaId);

            object v = cmd.ExecuteScalar();
            // SUM over no matching rows returns NULL, which becomes 0, so GenerarAsientosRol then
            // writes no contribution lines.
            if (v == null || v == DBNull.Value) return 0;

            return Convert.ToDecimal(v);
        }
    }
}
