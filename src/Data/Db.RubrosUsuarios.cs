/*
 * Static data access over a local SQLite database for three concerns: payroll detail rows per
 * employee in RolDetalles, the catalog of pay items in Rubros with a per-company accounting
 * account kept in RubroCuentas, and login users whose passwords are stored as PBKDF2 hashes.
 * Methods that touch the database each open their own connection, most run schema guards first,
 * then issue parameterized SQL; several call others that open a second connection while the first
 * is still open. Company scoping comes from the shared EmpresaActualId. Detail rows match pay
 * items through NormalizeRubroKey, while loan item names get a separate canonical form, and daily
 * hours can be rolled up into overtime rows behind a flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Data
{
    public static partial class Db
    {
        // ==========================================
        // CONFIG / PATH + EMPRESA ACTIVA
        // ==========================================
        private static readonly string DB_PATH =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Nomina360",
                "nomina360.db"
            );

        /// <summary>
        /// Static observable collections shared across the program; the properties have only
        /// getters, so each collection is created once with the class and never replaced.
        /// </summary>
        public static ObservableCollection<EmpleadoModel> Empleados { get; } = new ObservableCollection<EmpleadoModel>();
        public static ObservableCollection<RubroModel> Rubros { get; } = new ObservableCollection<RubroModel>();
        public static ObservableCollection<AsientoContableModel> Asientos { get; } = new ObservableCollection<AsientoContableModel>();


        /// <summary>
        /// Company id that scopes RolDetalles rows and RubroCuentas lookups; it starts at 1 and can
        /// only be set inside Db. GetRubros and UpsertRubroCuenta substitute 1 when it is zero or
        /// negative, but the RolDetalles helpers pass it as it is.
        /// </summary>
        public static int EmpresaActualId { get; private set; } = 1;

        /// <summary>
        /// While this flag is false, SyncHorasToRolDetalles returns at once without reading or
        /// writing anything.
        /// </summary>
        private static bool ENABLE_SYNC_HORAS_A_ROL = false;

        // =====================================================
        // ROL detalle - helpers centralizados (ver, editar, eliminar)
        // =====================================================
        public static void InsertRolDetalle(string cedula, string periodo, string rubro, decimal valor)
        {
            // Appends one detail row; null cedula, periodo and rubro become empty strings, and all
            // three are trimmed. Unlike UpsertRolDetalle it has no conflict clause, so it never
            // merges with an existing row for the same key.
            using var cn = GetConnection();
            cn.Open();
            EnsureRolDetallesInfra(cn);

            var rub = (rubro ?? "").Trim();
            // RubroKey, not the display name, identifies the pay item in a row, so spelling
            // variants such as a missing accent or a trailing period land on the same key.
            var key = NormalizeRubroKey(rub);

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO RolDetalles (EmpresaId, Cedula, Periodo, Rubro, RubroKey, Valor)
VALUES ($e, $c, $p, $r, $k, $v);";
            cmd.Parameters.AddWithValue("$e", EmpresaActualId);
            cmd.Parameters.AddWithValue("$c", (cedula ?? "").Trim());
            cmd.Parameters.AddWithValue("$p", (periodo ?? "").Trim());
            cmd.Parameters.AddWithValue("$r", rub);
            cmd.Parameters.AddWithValue("$k", key);
            // The decimal is sent as a double, so the stored value is a binary floating-point
            // approximation of it.
            cmd.Parameters.AddWithValue("$v", (double)valor);
            cmd.ExecuteNonQuery();
        }

        public static void UpsertRolDetalle(string cedula, string periodo, string rubro, decimal valor)
        {
            using var cn = GetConnection();
            cn.Open();
            EnsureRolDetallesInfra(cn);

            var rub = (rubro ?? "").Trim();
            var key = NormalizeRubroKey(rub);

            using var cmd = cn.CreateCommand();
            // The conflict target needs a unique constraint or index over exactly these four
            // columns, or SQLite rejects ON CONFLICT. On a match the row keeps its key and takes
            // the new display name and value, so two calls with the same cedula, period and
            // normalized item leave one row holding the last value.
            cmd.CommandText = @"
INSERT INTO RolDetalles (EmpresaId, Cedula, Periodo, Rubro, RubroKey, Valor)
VALUES ($e, $c, $p, $r, $k, $v)
ON CONFLICT(EmpresaId, Cedula, Periodo, RubroKey)
DO UPDATE SET
  Rubro = excluded.Rubro,
  Valor = excluded.Valor;";
            cmd.Parameters.AddWithValue("$e", EmpresaActualId);
            cmd.Parameters.AddWithValue("$c", (cedula ?? "").Trim());
            cmd.Parameters.AddWithValue("$p", (periodo ?? "").Trim());
            cmd.Parameters.AddWithValue("$r", rub);
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", (double)valor);
            cmd.ExecuteNonQuery();
        }

        public static void DeleteRolDetalle(string cedula, string periodo, string rubro)
        {
            using var cn = GetConnection();
            cn.Open();
            EnsureRolDetallesInfra(cn);
            // The row is found by normalized key, so 'Horas extras 50%' deletes a row stored as
            // 'HORAS EXTRAS 50%'. Nothing happens if no row matches.
            var key = NormalizeRubroKey((rubro ?? "").Trim());

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
DELETE FROM RolDetalles
WHERE EmpresaId=$e AND Cedula=$c AND Periodo=$p AND RubroKey=$k;";
            cmd.Parameters.AddWithValue("$e", EmpresaActualId);
            cmd.Parameters.AddWithValue("$c", (cedula ?? "").Trim());
            cmd.Parameters.AddWithValue("$p", (periodo ?? "").Trim());
            cmd.Parameters.AddWithValue("$k", key);
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Builds the match key for a pay-item name: upper-cased, the listed accented vowels and Ñ
        /// folded, the listed punctuation dropped, hyphens and underscores turned into spaces, then
        /// all spaces removed. Example: 'Aporte Patronal 9,45%' becomes 'APORTE PATRONAL 945%' and
        /// then 'APORTEPATRONAL945%'. The percent sign is kept, so '50%' and '50' give different
        /// keys; null or blank input gives an empty key.
        /// </summary>
        private static string NormalizeRubroKey(string s)
        {
            // Upper-casing first means lower-case á or ñ are also caught by the replacements that
            // follow.
            s = (s ?? "").Trim().ToUpperInvariant();
            // Quitar tildes básicas (por seguridad)
            s = s.Replace("Á","A").Replace("É","E").Replace("Í","I").Replace("Ó","O").Replace("Ú","U").Replace("Ñ","N");
            // Quitar puntuación típica en nombres de rubros ("APORTE PATRONAL 9,45%", "REFRIGERIOS.", etc.)
            // y normalizar separadores para que CUALQUIER carga (motor, UI, BD) use la misma llave.
            s = s.Replace(".", "").Replace(",", "").Replace(":", "").Replace(";", "");
            s = s.Replace("-", " ").Replace("_", " ");
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            s = s.Replace(" ", "");
            return s;
        }


        /// <summary>
        /// Adds CuentaContable and NombreCuenta to an existing Rubros table when they are absent.
        /// Each column has its own try block, so a failure on the first does not stop the second,
        /// and any error is discarded without being reported.
        /// </summary>
        private static void EnsureRubrosCuentaColumns(SqliteConnection cn)
        {
            // Soporta DB antiguas agregando las columnas si faltan.
            try
            {
                // Nota: SQLite no permite IF NOT EXISTS en ADD COLUMN, por eso chequeamos sqlite_master/pragma.
                if (!ColumnExists(cn, "Rubros", "CuentaContable"))
                {
                    using var cmd = cn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE Rubros ADD COLUMN CuentaContable TEXT NOT NULL DEFAULT '';";
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }

            try
            {
                if (!ColumnExists(cn, "Rubros", "NombreCuenta"))
                {
                    using var cmd = cn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE Rubros ADD COLUMN NombreCuenta TEXT NOT NULL DEFAULT '';";
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Per-company account for a pay item; the UNIQUE pair (RubroId, EmpresaId) is the conflict
        /// target used by UpsertRubroCuenta, so each item has at most one account row per company.
        /// </summary>
        private static void EnsureRubroCuentasTable(SqliteConnection cn)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS RubroCuentas(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RubroId INTEGER NOT NULL,
    EmpresaId INTEGER NOT NULL,
    CuentaContable TEXT NOT NULL DEFAULT '',
    NombreCuenta TEXT NOT NULL DEFAULT '',
    UNIQUE(RubroId, EmpresaId)
);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Saves the account code and name of one pay item for the current company, replacing any
        /// earlier pair for that company; Ids of zero or less are ignored. Nulls are stored as
        /// empty strings, so blank fields in the model overwrite a saved account with blanks. It
        /// opens its own connection even when the caller already holds one.
        /// </summary>
        private static void UpsertRubroCuenta(int rubroId, string cuenta, string nombreCuenta)
        {
            if (rubroId <= 0) return;
            var cta = (cuenta ?? "").Trim();
            var nom = (nombreCuenta ?? "").Trim();

            // asegura que empresa no sea 0
            int empresaId = EmpresaActualId;
            if (empresaId <= 0) empresaId = 1;

            using var cn = GetConnection();
            cn.Open();
            EnsureMultiEmpresa(cn);
            EnsureRubroCuentasTable(cn);

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO RubroCuentas (RubroId, EmpresaId, CuentaContable, NombreCuenta)
VALUES ($rid, $emp, $cta, $nom)
ON CONFLICT(RubroId, EmpresaId)
DO UPDATE SET
    CuentaContable = excluded.CuentaContable,
    NombreCuenta   = excluded.NombreCuenta;
";
            cmd.Parameters.AddWithValue("$rid", rubroId);
            cmd.Parameters.AddWithValue("$emp", empresaId);
            cmd.Parameters.AddWithValue("$cta", cta);
            cmd.Parameters.AddWithValue("$nom", nom);
            cmd.ExecuteNonQuery();
        }

        // ==========================================
        // RUBROS  (USADOS POR RubrosView)
        // ==========================================
        public static List<RubroModel> GetRubros(bool incluirInactivos = true)
        {
            // Reads the whole catalog, or only active items, ordered by name without regard to
            // case. Account code and name come from the current company's RubroCuentas row when
            // there is one, else from the older columns on Rubros, else empty, so switching
            // company changes only these two fields.
            var lista = new List<RubroModel>();

            using var cn = GetConnection();
            cn.Open();
            EnsureMultiEmpresa(cn);
            // Both guards run before the SELECT because it references r.CuentaContable and the
            // RubroCuentas table, and would fail on an older database lacking either.
            EnsureRubrosCuentaColumns(cn);
            EnsureRubroCuentasTable(cn);

            using var cmd = cn.CreateCommand();
            // A NULL Activo counts as active both in the filter and in the result, because IFNULL
            // maps it to 1.
            cmd.CommandText = incluirInactivos
                ? @"
SELECT 
  r.Id,
  r.Nombre,
  r.Tipo,
  IFNULL(r.Valor,0),
  IFNULL(r.EsPorcentaje,0),
  IFNULL(r.Variable,0),
  IFNULL(r.Activo,1),
    IFNULL(rc.CuentaContable, IFNULL(r.CuentaContable,''))  AS CuentaContable,
    IFNULL(rc.NombreCuenta,   IFNULL(r.NombreCuenta,''))   AS NombreCuenta
FROM Rubros r
LEFT JOIN RubroCuentas rc ON rc.RubroId = r.Id AND rc.EmpresaId = $emp
ORDER BY r.Nombre COLLATE NOCASE;"
                : @"
SELECT 
  r.Id,
  r.Nombre,
  r.Tipo,
  IFNULL(r.Valor,0),
  IFNULL(r.EsPorcentaje,0),
  IFNULL(r.Variable,0),
  IFNULL(r.Activo,1),
    IFNULL(rc.CuentaContable, IFNULL(r.CuentaContable,''))  AS CuentaContable,
    IFNULL(rc.NombreCuenta,   IFNULL(r.NombreCuenta,''))   AS NombreCuenta
FROM Rubros r
LEFT JOIN RubroCuentas rc ON rc.RubroId = r.Id AND rc.EmpresaId = $emp
WHERE IFNULL(r.Activo,1) = 1
ORDER BY r.Nombre COLLATE NOCASE;";
            cmd.Parameters.AddWithValue("$emp", EmpresaActualId <= 0 ? 1 : EmpresaActualId);

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // EsPorcentaje, EsVariable and Activo are true only for a stored value of exactly
                // 1; any other number, such as 2, reads as false. A missing Tipo reads as INGRESO.
                lista.Add(new RubroModel
                {
                    Id = Convert.ToInt32(rd.GetValue(0)),
                    Nombre = rd.IsDBNull(1) ? "" : rd.GetString(1),
                    Tipo = rd.IsDBNull(2) ? "INGRESO" : rd.GetString(2),
                    Valor = rd.IsDBNull(3) ? 0m : Convert.ToDecimal(rd.GetValue(3)),
                    EsPorcentaje = !rd.IsDBNull(4) && Convert.ToInt32(rd.GetValue(4)) == 1,
                    EsVariable   = !rd.IsDBNull(5) && Convert.ToInt32(rd.GetValue(5)) == 1,
                    Activo       = !rd.IsDBNull(6) && Convert.ToInt32(rd.GetValue(6)) == 1,

                    // Extras que tu VM puede esperar
                    CuentaContable = rd.IsDBNull(7) ? "" : rd.GetString(7),
                    NombreCuenta   = rd.IsDBNull(8) ? "" : rd.GetString(8)
                });
            }

            return lista;
        }

        public static int InsertRubro(RubroModel rubro)
        {
            // Returns 0 for a null model without touching the database; otherwise returns the new
            // Id.
            if (rubro == null) return 0;

            using var cn = GetConnection();
            cn.Open();
            EnsureMultiEmpresa(cn);
            EnsureRubrosCuentaColumns(cn);
            EnsureRubroCuentasTable(cn);

            using var cmd = cn.CreateCommand();
            // Two statements run in one command; the scalar returned is the Id from
            // last_insert_rowid() on this same connection. The account fields are not written to
            // Rubros here: they go to RubroCuentas for the current company through
            // UpsertRubroCuenta.
            cmd.CommandText = @"
INSERT INTO Rubros (Nombre, Tipo, Valor, EsPorcentaje, Variable, Activo)
VALUES ($nombre, $tipo, $valor, $porc, $var, $activo);
SELECT last_insert_rowid();
";
            cmd.Parameters.AddWithValue("$nombre", rubro.Nombre ?? "");
            // Tipo is stored upper-cased, with INGRESO when null.
            cmd.Parameters.AddWithValue("$tipo", (rubro.Tipo ?? "INGRESO").ToUpperInvariant());
            // Valor is rounded to two places with the default to-even rule, so 9.445 is stored as
            // 9.44 and 9.455 as 9.46.
            cmd.Parameters.AddWithValue("$valor", (double)Math.Round(rubro.Valor, 2));
            cmd.Parameters.AddWithValue("$porc",  rubro.EsPorcentaje ? 1 : 0);
            cmd.Parameters.AddWithValue("$var",   rubro.EsVariable   ? 1 : 0);
            cmd.Parameters.AddWithValue("$activo", rubro.Activo ? 1 : 0);

            var id = Convert.ToInt32(cmd.ExecuteScalar());

            // Guardar cuenta/nombre por EMPRESA (evita que reporten vacío tras cambiar empresa)
            UpsertRubroCuenta(id, rubro.CuentaContable, rubro.NombreCuenta);

            RefreshRubros();
            return id;
        }

        public static void UpdateRubro(RubroModel rubro)
        {
            // Null models and Ids of zero or less are ignored without any message.
            if (rubro == null || rubro.Id <= 0) return;

            using var cn = GetConnection();
            cn.Open();
            EnsureMultiEmpresa(cn);
            EnsureRubrosCuentaColumns(cn);
            EnsureRubroCuentasTable(cn);

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
UPDATE Rubros
SET Nombre = $nombre,
    Tipo = $tipo,
    Valor = $valor,
    EsPorcentaje = $porc,
    Variable = $var,
    Activo = $activo
WHERE Id = $id;
";
            cmd.Parameters.AddWithValue("$nombre", rubro.Nombre ?? "");
            cmd.Parameters.AddWithValue("$tipo", (rubro.Tipo ?? "INGRESO").ToUpperInvariant());
            cmd.Parameters.AddWithValue("$valor", (double)Math.Round(rubro.Valor, 2));
            cmd.Parameters.AddWithValue("$porc",  rubro.EsPorcentaje ? 1 : 0);
            cmd.Parameters.AddWithValue("$var",   rubro.EsVariable   ? 1 : 0);
            cmd.Parameters.AddWithValue("$activo", rubro.Activo ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", rubro.Id);

            cmd.ExecuteNonQuery();

            // Guardar cuenta/nombre por EMPRESA
            UpsertRubroCuenta(rubro.Id, rubro.CuentaContable, rubro.NombreCuenta);
            RefreshRubros();
        }

        public static void SetRubroActivo(int id, bool activo)
        {
            // Changes only the Activo flag; account rows and RolDetalles are left as they are.
            // Unlike the other catalog writers it runs no schema guards, so it expects the Rubros
            // table to exist already.
            if (id <= 0) return;

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE Rubros SET Activo = $activo WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$activo", activo ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", id);

            cmd.ExecuteNonQuery();
            RefreshRubros();
        }

        // ==========================================
        // ELIMINAR RUBRO PERMANENTE
        // Solo borra si ese rubro NO está usado en RolDetalles
        // ==========================================
        public static void DeleteRubro(int id)
        {
            // Removes a catalog item permanently only when no detail row uses its name; otherwise
            // it only deactivates it. An unknown Id or a blank name returns without changes.
            if (id <= 0) return;

            using var cn = GetConnection();
            cn.Open();
            EnsureMultiEmpresa(cn);
            EnsureRubroCuentasTable(cn);

            // 1) obtener nombre del rubro
            string nombreRubro = "";
            using (var cmdGet = cn.CreateCommand())
            {
                cmdGet.CommandText = "SELECT Nombre FROM Rubros WHERE Id = $id LIMIT 1;";
                cmdGet.Parameters.AddWithValue("$id", id);
                nombreRubro = cmdGet.ExecuteScalar()?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(nombreRubro))
                return;

            // 2) revisar si está usado en RolDetalles
            bool estaUsado = false;

            using (var cmdUsado = cn.CreateCommand())
            {
                // The usage test compares names upper-cased, trimmed and with spaces removed,
                // across all companies since there is no EmpresaId filter: 'Horas Extras' matches
                // a stored 'HORAS EXTRAS' or 'HorasExtras'. Punctuation and accents still count
                // here, unlike in NormalizeRubroKey.
                cmdUsado.CommandText = @"
SELECT 1
FROM RolDetalles
WHERE UPPER(REPLACE(TRIM(IFNULL(Rubro,'')),' ','')) = UPPER(REPLACE(TRIM($n),' ','')) 
LIMIT 1;";
                cmdUsado.Parameters.AddWithValue("$n", nombreRubro);

                estaUsado = cmdUsado.ExecuteScalar() != null;
            }

            // 3) si está usado, NO se borra: solo se desactiva
            if (estaUsado)
            {
                // SetRubroActivo opens its own connection while this one is still open, and
                // refreshes the catalog itself.
                SetRubroActivo(id, false);
                return;
            }

			// 4) si no está usado, primero se eliminan cuentas por empresa
			using (var cmdCuentas = cn.CreateCommand())
			{
				// Account rows for every company are removed before the catalog row, so no
				// RubroCuentas row is left pointing at a missing RubroId.
				cmdCuentas.CommandText = "DELETE FROM RubroCuentas WHERE RubroId = $id;";
				cmdCuentas.Parameters.AddWithValue("$id", id);
				cmdCuentas.ExecuteNonQuery();
			}

			// 5) ya es seguro borrarlo del catálogo
			using (var cmdDelete = cn.CreateCommand())
			{
				cmdDelete.CommandText = "DELETE FROM Rubros WHERE Id = $id;";
				cmdDelete.Parameters.AddWithValue("$id", id);
				cmdDelete.ExecuteNonQuery();
			}

            RefreshRubros();
        }

        // Sincroniza horas por asistencia (HorasDiarias) → RolDetalles
        // Genera en RolDetalles los rubros: HORAS EXTRAS 25%, HORAS EXTRAS 50%, HORAS EXTRAS 100%
        // según la jornada fija diaria de 8 horas (Jornada: 8 + 25% + 50% + 100%).
        //
        // Si alguna tabla no existe, solo se omite.
        public static void SyncHorasToRolDetalles(string periodo)
        {
            // Turns the daily hours of one month into overtime amounts per employee and writes
            // them as RolDetalles rows. The period must be exactly seven characters in yyyy-MM
            // form; anything else, or text that fails to parse as a date, returns without work.
            if (!ENABLE_SYNC_HORAS_A_ROL) return;
            periodo = (periodo ?? "").Trim();
            if (periodo.Length != 7) return;

            // Calculamos rango del mes: yyyy-MM-01 .. yyyy-MM-{ultimo}
            if (!DateTime.TryParseExact(periodo + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var mesInicio))
                return;

            // One month after the first day, minus one day, is the month's last day, so months of
            // 28 to 31 days all work.
            var mesFin = mesInicio.AddMonths(1).AddDays(-1);

           

            using var cn = GetConnection();
            cn.Open();

            // If any of the three tables is missing the method returns quietly instead of failing.
            if (!TableExistsLocal(cn, "HorasDiarias")) return;
            if (!TableExistsLocal(cn, "RolDetalles")) return;
            if (!TableExistsLocal(cn, "Empleados")) return;

            // Traer Sueldo del empleado + horas diarias
            // Recorremos por empleado y día ordenado.
            using var cmd = cn.CreateCommand();
            // Sorting by cedula keeps each employee's days together, which the loop relies on to
            // know where one employee ends. The bounds are sent as yyyy-MM-dd text, so the range
            // selects Fecha values stored in that same form. Employees with no match in Empleados
            // get a salary of 0.
            cmd.CommandText = @"
SELECT 
    h.Cedula,
    IFNULL(e.Sueldo,0) AS Sueldo,
    IFNULL(h.Horas,0)  AS HorasDia
FROM HorasDiarias h
LEFT JOIN Empleados e ON TRIM(e.Cedula)=TRIM(h.Cedula)
WHERE h.Fecha >= $d1 AND h.Fecha <= $d2
ORDER BY h.Cedula, h.Fecha;
";
            cmd.Parameters.AddWithValue("$d1", mesInicio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$d2", mesFin.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            // Helper local: al cambiar de empleado, persistimos el acumulado de ese empleado.
            string currentCedula = "";
            decimal currentSueldo = 0m;
            decimal sumSupl = 0m;
            decimal sumExt = 0m;
            decimal sumNoct = 0m;

            // Converts the running totals of the current employee into amounts and upserts them.
            // The hourly rate is the salary divided by 240, kept to six places: a salary of 480
            // gives 2, and with 4 supplementary and 1.5 extraordinary hours the 50% item gets 8.00
            // and the 100% item 3.00. Each item is written only if a catalog row with that name
            // exists, through UpsertRolDetalle with its own connection and EmpresaActualId.
            void FlushEmpleado()
            {
                if (string.IsNullOrWhiteSpace(currentCedula)) return;

                decimal valorHora = 0m;
                // With no salary the rate stays 0, so catalogued items are still written, but as
                // 0.00.
                if (currentSueldo > 0m)
                    valorHora = Math.Round(currentSueldo / 240m, 6);

                var c25 = Math.Round(sumNoct * valorHora * 0.25m, 2);
                var c50 = Math.Round(sumSupl * valorHora * 1.00m, 2);
                var c100 = Math.Round(sumExt * valorHora * 1.00m, 2);

                if (RubroExisteEnCatalogo(cn, "HORAS EXTRAS 25%")) UpsertRolDetalle(currentCedula, periodo, "HORAS EXTRAS 25%", c25);
                if (RubroExisteEnCatalogo(cn, "HORAS EXTRAS 50%")) UpsertRolDetalle(currentCedula, periodo, "HORAS EXTRAS 50%", c50);
                if (RubroExisteEnCatalogo(cn, "HORAS EXTRAS 100%")) UpsertRolDetalle(currentCedula, periodo, "HORAS EXTRAS 100%", c100);
            }
using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var cedula = rd.IsDBNull(0) ? "" : (rd.GetString(0) ?? "").Trim();
                if (cedula == "") continue;

                decimal sueldo = 0m;
                // A value that cannot be read as a double, such as text, is taken as 0 instead of
                // stopping the loop.
                try { sueldo = rd.IsDBNull(1) ? 0m : (decimal)rd.GetDouble(1); } catch { sueldo = 0m; }

                decimal horasDia = 0m;
                try { horasDia = rd.IsDBNull(2) ? 0m : (decimal)rd.GetDouble(2); } catch { horasDia = 0m; }
                horasDia = Math.Round(horasDia, 2);

                // Nuevo empleado (orden por cedula,fecha)
                if (currentCedula != "" && !string.Equals(currentCedula, cedula, StringComparison.OrdinalIgnoreCase))
                {
                    FlushEmpleado();
                    sumSupl = 0m; sumExt = 0m; sumNoct = 0m;
                }

                currentCedula = cedula;
                // The salary kept is the one from the employee's latest row.
                currentSueldo = sueldo;

                // Extras comienzan después de la jornada (8h).
                var jornada = 8m;
                // Worked example: a 13.5-hour day gives 5.5 hours beyond the 8-hour day, split
                // into 4 supplementary and 1.5 extraordinary; a 7-hour day adds nothing.
                var extras = Math.Max(horasDia - jornada, 0m);

                // Primeras 4 horas extra como suplementarias, el resto como extraordinarias
                var suplementarias = Math.Min(extras, 4m);
                var resto = Math.Max(extras - 4m, 0m);

                sumSupl += suplementarias;
                sumExt += resto;
            }

            // Último empleado
            FlushEmpleado();
            }

        // Alias para no romper llamadas en la UI (nombre antiguo)
        public static void SyncHorasRolDetalles(string periodo)
            => SyncHorasToRolDetalles(periodo);

        // ============================
        // Helpers locales (no dependen de helpers más abajo)
        // ============================
        private static bool TableExistsLocal(SqliteConnection cn, string table)
        {
            // Looks the exact name up in sqlite_master; any error counts as the table being
            // absent.
            try
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t LIMIT 1;";
                cmd.Parameters.AddWithValue("$t", table);
                var obj = cmd.ExecuteScalar();
                return obj != null && obj != DBNull.Value;
            }
            catch { return false; }
        }

        private static bool RubroExisteEnCatalogo(SqliteConnection cn, string nombre)
		{
			// Matches catalog names after upper-casing and trimming both sides; SQLite's built-in
			// UPPER folds only ASCII letters, so accented letters must match as written. Inactive
			// items count as found, and any error, including a missing Rubros table, counts as not
			// found.
			try
			{
				using var cmd = cn.CreateCommand();
				cmd.CommandText = "SELECT 1 FROM Rubros WHERE TRIM(UPPER(Nombre)) = TRIM(UPPER($n)) LIMIT 1;";
				cmd.Parameters.AddWithValue("$n", nombre ?? "");
				var obj = cmd.ExecuteScalar();
				return obj != null && obj != DBNull.Value;
			}
			catch { return false; }
		}

        public static void EnsureUsuariosTable()
        {
            // Creates the users table if needed and seeds three accounts, one with the superadmin
            // role and no EmpresaId, then replaces every password not yet in PBKDF2 form with its
            // hash. INSERT OR IGNORE relies on the UNIQUE Usuario column, so later calls skip the
            // seed rows and leave their stored passwords alone; rows already carrying the prefix
            // are not selected again, so repeated calls change nothing already converted.
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Usuarios (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Usuario TEXT NOT NULL UNIQUE,
    Contrasena TEXT NOT NULL,
    Rol TEXT NOT NULL DEFAULT 'admin',
    EmpresaId INTEGER NULL,
    Activo INTEGER NOT NULL DEFAULT 1
);

INSERT OR IGNORE INTO Usuarios (Usuario, Contrasena, Rol, EmpresaId, Activo)
VALUES ('demo', '<DEMO_PASSWORD>', 'admin', 1, 1);

INSERT OR IGNORE INTO Usuarios (Usuario, Contrasena, Rol, EmpresaId, Activo)
VALUES ('admin', '<ADMIN_PASSWORD>', 'admin', 1, 1);

INSERT OR IGNORE INTO Usuarios (Usuario, Contrasena, Rol, EmpresaId, Activo)
VALUES ('quanotro.admin', '<SUPERADMIN_PASSWORD>', 'superadmin', NULL, 1);
";
            cmd.ExecuteNonQuery();

            // The built-in rows above and those of older databases are in plain text: each one is
            // stored as its hash, read first so that no reader is open while they are updated.
            var planas = new List<(long Id, string Contrasena)>();
            cmd.CommandText = "SELECT Id, Contrasena FROM Usuarios WHERE Contrasena NOT LIKE 'PBKDF2$%';";
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) planas.Add((rd.GetInt64(0), rd.GetString(1)));

            cmd.CommandText = "UPDATE Usuarios SET Contrasena = $h WHERE Id = $id;";
            foreach (var (id, plana) in planas)
            {
                // Parameters are cleared because the same command object is reused for each row.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("$h", HashContrasena(plana));
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }
        }

        // Contrasena holds "PBKDF2$iterations$salt$hash" (PBKDF2-SHA256, Base64), never the password.
        private static string HashContrasena(string contrasena)
        {
            // A fresh 16-byte random salt per call means the same password never yields the same
            // string twice, so stored values can only be compared through ContrasenaValida. Base64
            // text never contains '$', which keeps the four fields separable.
            byte[] sal = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(contrasena, sal, 100_000, HashAlgorithmName.SHA256, 32);
            return "PBKDF2$100000$" + Convert.ToBase64String(sal) + "$" + Convert.ToBase64String(hash);
        }

        private static bool ContrasenaValida(string guardada, string contrasena)
        {
            // Anything not splitting into exactly four '$' fields with the PBKDF2 tag and a
            // numeric iteration count is rejected, including a leftover plain-text password. The
            // iteration count and hash length are read from the stored value, so hashes made with
            // other settings still verify.
            var partes = (guardada ?? "").Split('$');
            if (partes.Length != 4 || partes[0] != "PBKDF2" || !int.TryParse(partes[1], out int iteraciones))
                return false;

            byte[] hash = Convert.FromBase64String(partes[3]);
            // FixedTimeEquals compares every byte no matter where the first difference lies.
            return CryptographicOperations.FixedTimeEquals(hash, Rfc2898DeriveBytes.Pbkdf2(
                contrasena, Convert.FromBase64String(partes[2]), iteraciones, HashAlgorithmName.SHA256, hash.Length));
        }

        public static UsuarioSistema? ValidarUsuario(string usuario, string contrasena)
        {
            // Returns the active user whose name matches, ignoring case and outer blanks, and
            // whose password verifies; a missing, inactive or wrong-password user all give null.
            // The password is trimmed before checking, so leading or trailing spaces typed by the
            // user are ignored.
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT Id, Usuario, Contrasena, Rol, EmpresaId, Activo
FROM Usuarios
WHERE LOWER(Usuario) = LOWER(@usuario)
  AND Activo = 1
LIMIT 1;
";
            cmd.Parameters.AddWithValue("@usuario", (usuario ?? "").Trim());

            using var rd = cmd.ExecuteReader();
            if (!rd.Read() || !ContrasenaValida(rd["Contrasena"]?.ToString() ?? "", (contrasena ?? "").Trim()))
                return null;

            // The returned Contrasena is the stored hash string, not the typed password. EmpresaId
            // is null for users bound to no company.
            return new UsuarioSistema
            {
                Id = Convert.ToInt32(rd["Id"]),
                Usuario = rd["Usuario"]?.ToString() ?? "",
                Contrasena = rd["Contrasena"]?.ToString() ?? "",
                Rol = rd["Rol"]?.ToString() ?? "",
                EmpresaId = rd["EmpresaId"] == DBNull.Value ? null : Convert.ToInt32(rd["EmpresaId"]),
                Activo = Convert.ToInt32(rd["Activo"]) == 1
            };
        }

        private partial class RolItemAsiento
        {
            public decimal Monto { get; set; }
        }

        // ==========================================
        // NORMALIZAR NOMBRE DE PRÉSTAMO
        // PRESTAMO/PRÉSTAMO etc => PRESTAMOS
        // COMPAÑÍA => EMPRESA
        // ==========================================
        public static string CanonPrestamoRubro(string? nombre)
        {
            // Gives a canonical loan item name: upper-cased, accents and Ñ folded, spaces
            // collapsed, 'PRESTAMO X' turned into 'PRESTAMOS X', and a plural suffix made
            // singular. Example: 'Préstamos  Hipotecarios' becomes 'PRESTAMOS HIPOTECARIO'. Names
            // starting with neither prefix come back only upper-cased, folded and collapsed; null
            // or blank gives an empty string.
            var n = (nombre ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(n)) return "";

            // quitar tildes comunes
            n = n.Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U").Replace("Ñ", "N");

            // colapsar espacios
            while (n.Contains("  ")) n = n.Replace("  ", " ");

            // compañía => empresa
            if (n == "PRESTAMOS COMPAÑIA" || n == "PRESTAMOS COMPANIA") return "PRESTAMOS EMPRESA";
            // The singular 'PRESTAMO COMPANIA' maps to the same 'PRESTAMOS EMPRESA' as the plural
            // form checked just above.
            if (n == "PRESTAMO COMPAÑIA" || n == "PRESTAMO COMPANIA") return "PRESTAMOS EMPRESA";
            
            // singular => plural
            if (n.StartsWith("PRESTAMO "))
                n = "PRESTAMOS " + n.Substring("PRESTAMO ".Length).Trim();

            // Example: 'PRESTAMO QUIROGRAFARIO' was turned into 'PRESTAMOS QUIROGRAFARIO' above
            // and keeps its suffix here, since it has no final S.
            if (n.StartsWith("PRESTAMOS "))
            {
                var suf = n.Substring("PRESTAMOS ".Length).Trim();

                // aliases frecuentes
                if (suf == "COMPANIA" || suf == "COMPAÑIA") suf = "EMPRESA";

                // normalizar a singular en sufijo: only the last S goes
                if (suf != "OTROS" && suf.EndsWith("S") && suf.Length > 1)
                    suf = suf.Substring(0, suf.Length - 1);

                if (string.IsNullOrWhiteSpace(suf))
                    suf = "OTROS";

                // 'PRESTAMOS OTROS' keeps its S because OTROS is exempt, and 'PRESTAMOS S' stays
                // as it is because one-letter suffixes are not shortened.
                return "PRESTAMOS " + suf;
            }

            return n;
        }
    }
}
