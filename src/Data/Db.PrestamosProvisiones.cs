/*
 * Reads and writes employee loans in the Prestamos table, turns them into payroll detail lines,
 * and computes monthly provisions for active employees. Loan queries are scoped to the current
 * company, where an EmpresaActualId of zero or less is treated as company 1. Loans reach payroll
 * in one of two ways: SyncPrestamosToRolDetalle writes a single combined line, and
 * AplicarPrestamosARolDetalles clears every loan-related line for the period and rewrites one line
 * per loan type. Each method that touches Prestamos opens its own connection and calls
 * EnsurePrestamosTable first.
 */
using Microsoft.Data.Sqlite;
using ROLPAGOS360.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace ROLPAGOS360.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Returns open loans' monthly installments summed per normalized category, in a
        /// case-insensitive dictionary. A blank input or a period that is not exactly "yyyy-MM"
        /// gives an empty dictionary.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, decimal> GetDescuentoPrestamosMensualPorTipo(string cedula, string periodo)
        {
            var resultado = new System.Collections.Generic.Dictionary<string, decimal>(System.StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(cedula) || string.IsNullOrWhiteSpace(periodo))
                return resultado;

            if (!System.DateTime.TryParseExact(
                    periodo.Trim(),
                    "yyyy-MM",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var periodoDt))
                return resultado;

            // First day of the period month. A loan counts when its start month is not after this,
            // so a loan starting on the 20th of the period month is included and one starting the
            // next month is skipped.
            var fin = new System.DateTime(periodoDt.Year, periodoDt.Month, 1);

            var prestamos = GetPrestamosPorCedula(cedula);

            foreach (var p in prestamos)
            {
                // State is compared after trimming and uppercasing, so only "abierto" in any case
                // counts. Loans with a zero or negative installment add nothing.
                var estado = (p.Estado ?? "").Trim().ToUpperInvariant();
                if (estado != "ABIERTO") continue;
                if (p.CuotaMensual <= 0) continue;

                // A default start date is treated as the current month. GetPrestamosPorCedula
                // already replaces unreadable dates with today, so this branch only fires for
                // models built elsewhere.
                var inicioPeriodo = p.FechaInicio == default(System.DateTime)
                    ? new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1)
                    : new System.DateTime(p.FechaInicio.Year, p.FechaInicio.Month, 1);

                if (inicioPeriodo > fin)
                    continue;

                // A null Tipo becomes "OTROS"; an empty one ends up in OTROS through the final
                // else.
                string tipoNorm = (p.Tipo ?? "OTROS").Trim().ToUpperInvariant();

                // Substring tests run in order, so the first match wins. For example, "PRESTAMO
                // HIPOTECARIO" contains HIPO and becomes HIPOTECARIO. "COMPANIA" is caught by the
                // COMPA test, and anything unmatched falls to OTROS.
                if (tipoNorm.Contains("QUIRO"))
                    tipoNorm = "QUIROGRAFARIO";
                else if (tipoNorm.Contains("HIPO"))
                    tipoNorm = "HIPOTECARIO";
                else if (tipoNorm.Contains("COMPANIA") || tipoNorm.Contains("COMPA") || tipoNorm.Contains("EMPRESA"))
                    tipoNorm = "EMPRESA";
                else if (tipoNorm.Contains("OTRO"))
                    tipoNorm = "OTROS";
                else
                    tipoNorm = "OTROS";

                if (!resultado.ContainsKey(tipoNorm))
                    resultado[tipoNorm] = 0m;

                // Each installment is rounded before it is added. Math.Round uses banker's
                // rounding by default, so 100.005 becomes 100.00 and 100.015 becomes 100.02.
                resultado[tipoNorm] += System.Math.Round(p.CuotaMensual, 2);
            }

            return resultado;
        }

        /// <summary>
        /// Adds the per-type amounts and rounds the result; an empty dictionary yields 0.
        /// </summary>
        public static decimal GetDescuentoPrestamosMensualTotal(string cedula, string periodo)
        {
            var porTipo = GetDescuentoPrestamosMensualPorTipo(cedula, periodo);

            decimal total = 0m;
            foreach (var kv in porTipo)
                total += kv.Value;

            return System.Math.Round(total, 2);
        }
        /// <summary>
        /// Keeps a single "PRESTAMOS EMPRESA" detail line in step with the open loans. When the
        /// total is zero, as with no open loans or an unparseable period, the line is deleted so a
        /// stale amount does not stay in the payroll.
        /// </summary>
        public static void SyncPrestamosToRolDetalle(string cedula, string periodo)
        {
            if (string.IsNullOrWhiteSpace(cedula))
                return;

            if (string.IsNullOrWhiteSpace(periodo))
                return;

            var total = GetDescuentoPrestamosMensualTotal(cedula, periodo);

            if (total > 0m)
            {
                UpsertRolDetalle(
                    cedula,
                    periodo,
                    "PRESTAMOS EMPRESA",
                    total
                );
            }
            else
            {
                DeleteRolDetalle(
                    cedula,
                    periodo,
                    "PRESTAMOS EMPRESA"
                );
            }
        }
        /// <summary>
        /// Converts a reader value to decimal. Numeric types are cast directly, and anything else
        /// is parsed as text. Null, DBNull, unparseable text, or a cast that throws (such as a NaN
        /// double) all yield 0.
        /// </summary>
        private static decimal ToDec(object? obj)
        {
            if (obj == null || obj == DBNull.Value) return 0m;

            try
            {
                if (obj is decimal dec) return dec;
                if (obj is double dbl) return (decimal)dbl;
                if (obj is float fl) return (decimal)fl;
                if (obj is long lng) return lng;
                if (obj is int i) return i;

                var str = Convert.ToString(obj, CultureInfo.InvariantCulture);
                // The invariant culture is tried before the current culture, so text that parses
                // under both is read with invariant separators.
                if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var r1)) return r1;
                if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.CurrentCulture, out var r2)) return r2;

                return 0m;
            }
            catch
            {
                return 0m;
            }
        }
        /// <summary>
        /// Returns every loan of the cedula in the current company, in any state, newest Id first.
        /// Rows with a null EmpresaId compare as 0, so they are never returned because $emp is at
        /// least 1.
        /// </summary>
        public static ObservableCollection<PrestamoModel> GetPrestamosPorCedula(string cedula)
        {
            var lista = new ObservableCollection<PrestamoModel>();

            using var cn = GetConnection();
            cn.Open();
            EnsurePrestamosTable();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT 
    Id, Cedula, Tipo, FechaPrestamo, FechaInicio, Monto, CuotaMensual, PlazoMeses, CuotasPagadas, Saldo, Estado, Observacion
FROM Prestamos
WHERE Cedula = $cedula
  AND IFNULL(EmpresaId,0) = $emp
ORDER BY Id DESC;
";
            cmd.Parameters.AddWithValue("$cedula", (cedula ?? "").Trim());
            cmd.Parameters.AddWithValue("$emp", (EmpresaActualId <= 0 ? 1 : EmpresaActualId));

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var fp = rd.IsDBNull(3) ? "" : rd.GetString(3);
                var fi = rd.IsDBNull(4) ? "" : rd.GetString(4);

                // Dates are stored as text and parsed with the current culture. A null, empty or
                // unreadable value leaves the default, which is replaced by today below.
                DateTime.TryParse(fp, out var d1);
                DateTime.TryParse(fi, out var d2);

                lista.Add(new PrestamoModel
                {
                    Id = rd.GetInt32(0),
                    Cedula = rd.IsDBNull(1) ? "" : rd.GetString(1),
                    Tipo = rd.IsDBNull(2) ? "" : rd.GetString(2),
                    FechaPrestamo = d1 == default ? DateTime.Today : d1,
                    FechaInicio = d2 == default ? DateTime.Today : d2,
                    Monto = rd.IsDBNull(5) ? 0m : ToDec(rd.GetValue(5)),
                    CuotaMensual = rd.IsDBNull(6) ? 0m : ToDec(rd.GetValue(6)),
                    PlazoMeses = rd.IsDBNull(7) ? 0 : rd.GetInt32(7),
                    CuotasPagadas = rd.IsDBNull(8) ? 0 : rd.GetInt32(8),
                    Saldo = rd.IsDBNull(9) ? 0m : ToDec(rd.GetValue(9)),
                    Estado = rd.IsDBNull(10) ? "" : rd.GetString(10),
                    Observacion = rd.IsDBNull(11) ? "" : rd.GetString(11)
                });
            }

            return lista;
        }

        /// <summary>
        /// A null model is ignored. Id is not supplied, so the table assigns it; the row is stamped
        /// with the current company.
        /// </summary>
        public static void InsertPrestamo(PrestamoModel p)
        {
            if (p == null) return;

            using var cn = GetConnection();
            cn.Open();
            EnsurePrestamosTable();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO Prestamos
(EmpresaId, Cedula, Tipo, FechaPrestamo, FechaInicio, Monto, CuotaMensual, PlazoMeses, CuotasPagadas, Saldo, Estado, Observacion)
VALUES
($emp, $cedula, $tipo, $fprest, $fecha, $monto, $cuota, $plazo, $pagadas, $saldo, $estado, $obs);
";
            CargarParametrosPrestamo(cmd, p, incluirId: false);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Requires a positive Id. The company condition means a loan that belongs to another
        /// company is not touched, and a missing row simply changes nothing.
        /// </summary>
        public static void UpdatePrestamo(PrestamoModel p)
        {
            if (p == null || p.Id <= 0) return;

            using var cn = GetConnection();
            cn.Open();
            EnsurePrestamosTable();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
UPDATE Prestamos
SET
    Cedula = $cedula,
    Tipo = $tipo,
    FechaPrestamo = $fprest,
    FechaInicio = $fecha,
    Monto = $monto,
    CuotaMensual = $cuota,
    PlazoMeses = $plazo,
    CuotasPagadas = $pagadas,
    Saldo = $saldo,
    Estado = $estado,
    Observacion = $obs
WHERE Id = $id
  AND IFNULL(EmpresaId,0) = $emp;
";
            CargarParametrosPrestamo(cmd, p, incluirId: true);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Fills the named parameters shared by the insert and update statements. $id is added only
        /// for updates, because the insert text has no $id.
        /// </summary>
        private static void CargarParametrosPrestamo(SqliteCommand cmd, PrestamoModel p, bool incluirId)
        {
            if (incluirId)
                cmd.Parameters.AddWithValue("$id", p.Id);

            cmd.Parameters.AddWithValue("$emp", (EmpresaActualId <= 0 ? 1 : EmpresaActualId));
            cmd.Parameters.AddWithValue("$cedula", (p.Cedula ?? "").Trim());
            // Null Tipo is stored as "OTRO", and null Estado below as "ABIERTO", so a new loan
            // without a state is counted as open.
            cmd.Parameters.AddWithValue("$tipo", (p.Tipo ?? "OTRO").Trim());
            // Default dates become today. Dates are written as yyyy-MM-dd text, which SQLite's
            // date() in GetPrestamosActivosParaPeriodo can compare.
            cmd.Parameters.AddWithValue("$fprest", (p.FechaPrestamo == default ? DateTime.Today : p.FechaPrestamo).ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$fecha", (p.FechaInicio == default ? DateTime.Today : p.FechaInicio).ToString("yyyy-MM-dd"));
            // Money values are sent as double; ToDec turns them back into decimal when read.
            cmd.Parameters.AddWithValue("$monto", (double)p.Monto);
            cmd.Parameters.AddWithValue("$cuota", (double)p.CuotaMensual);
            cmd.Parameters.AddWithValue("$plazo", p.PlazoMeses);
            cmd.Parameters.AddWithValue("$pagadas", p.CuotasPagadas);
            cmd.Parameters.AddWithValue("$saldo", (double)p.Saldo);
            cmd.Parameters.AddWithValue("$estado", (p.Estado ?? "ABIERTO").Trim());
            cmd.Parameters.AddWithValue("$obs", p.Observacion ?? "");
        }

        /// <summary>
        /// Permanently removes the row, limited to the current company.
        /// </summary>
        public static void DeletePrestamo(int id)
        {
            using var cn = GetConnection();
            cn.Open();
            EnsurePrestamosTable();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
DELETE FROM Prestamos 
WHERE Id = $id
  AND IFNULL(EmpresaId,0) = $emp;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$emp", (EmpresaActualId <= 0 ? 1 : EmpresaActualId));
            cmd.ExecuteNonQuery();
        }

        public static void EliminarPrestamo(int id) => DeletePrestamo(id);

        /// <summary>
        /// A null state is written as "CERRADO". Any other value is stored trimmed but not
        /// uppercased; the readers uppercase it when they compare.
        /// </summary>
        public static void UpdatePrestamoEstado(int id, string estado)
        {
            using var cn = GetConnection();
            cn.Open();
            EnsurePrestamosTable();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
UPDATE Prestamos 
SET Estado = $estado 
WHERE Id = $id
  AND IFNULL(EmpresaId,0) = $emp;";
            cmd.Parameters.AddWithValue("$estado", (estado ?? "CERRADO").Trim());
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$emp", (EmpresaActualId <= 0 ? 1 : EmpresaActualId));
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Same columns and date parsing as GetPrestamosPorCedula, but the filtering happens in
        /// SQL. Only trimmed, case-insensitive ABIERTO loans are kept, whose start date is null or
        /// on or before the last day of the period. Unlike the per-type summary, zero installments
        /// are not filtered out here.
        /// </summary>
        public static List<PrestamoModel> GetPrestamosActivosParaPeriodo(string cedula, string periodoYYYYMM)
        {
            var lista = new List<PrestamoModel>();

            if (string.IsNullOrWhiteSpace(cedula) || string.IsNullOrWhiteSpace(periodoYYYYMM))
                return lista;

            if (!DateTime.TryParseExact(
                    periodoYYYYMM.Trim(),
                    "yyyy-MM",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var periodoDt))
                return lista;

            // Last day of the period month: for February of a leap year, DaysInMonth gives the
            // 29th.
            var fin = new DateTime(periodoDt.Year, periodoDt.Month, DateTime.DaysInMonth(periodoDt.Year, periodoDt.Month));
            var finStr = fin.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            using var cn = GetConnection();
            cn.Open();
            EnsurePrestamosTable();

            using var cmd = cn.CreateCommand();
            // The same company scoping applies, so null EmpresaId rows never match.
            cmd.CommandText = @"
SELECT 
    Id, Cedula, Tipo, FechaPrestamo, FechaInicio, Monto, CuotaMensual, PlazoMeses, CuotasPagadas, Saldo, Estado, Observacion
FROM Prestamos
WHERE Cedula = $cedula
  AND IFNULL(EmpresaId,0) = $emp
  AND UPPER(TRIM(Estado)) = 'ABIERTO'
  AND (FechaInicio IS NULL OR date(FechaInicio) <= date($fin))
ORDER BY Id DESC;
";
            cmd.Parameters.AddWithValue("$cedula", cedula.Trim());
            cmd.Parameters.AddWithValue("$emp", (EmpresaActualId <= 0 ? 1 : EmpresaActualId));
            cmd.Parameters.AddWithValue("$fin", finStr);

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var fp = rd.IsDBNull(3) ? "" : rd.GetString(3);
                var fi = rd.IsDBNull(4) ? "" : rd.GetString(4);

                DateTime.TryParse(fp, out var d1);
                DateTime.TryParse(fi, out var d2);

                lista.Add(new PrestamoModel
                {
                    Id = rd.GetInt32(0),
                    Cedula = rd.IsDBNull(1) ? "" : rd.GetString(1),
                    Tipo = rd.IsDBNull(2) ? "" : rd.GetString(2),
                    FechaPrestamo = d1 == default ? DateTime.Today : d1,
                    FechaInicio = d2 == default ? DateTime.Today : d2,
                    Monto = rd.IsDBNull(5) ? 0m : ToDec(rd.GetValue(5)),
                    CuotaMensual = rd.IsDBNull(6) ? 0m : ToDec(rd.GetValue(6)),
                    PlazoMeses = rd.IsDBNull(7) ? 0 : rd.GetInt32(7),
                    CuotasPagadas = rd.IsDBNull(8) ? 0 : rd.GetInt32(8),
                    Saldo = rd.IsDBNull(9) ? 0m : ToDec(rd.GetValue(9)),
                    Estado = rd.IsDBNull(10) ? "" : rd.GetString(10),
                    Observacion = rd.IsDBNull(11) ? "" : rd.GetString(11)
                });
            }

            return lista;
        }
        /// <summary>
        /// Rebuilds the loan lines of one employee and period. It first deletes every concept that
        /// could hold a loan amount, then writes one line per raw loan Tipo. Types are not
        /// normalized as in GetDescuentoPrestamosMensualPorTipo; the line name is the Tipo as
        /// stored, trimmed.
        /// </summary>
        public static void AplicarPrestamosARolDetalles(string cedula, string periodoYYYYMM)
        {
            if (string.IsNullOrWhiteSpace(cedula) || string.IsNullOrWhiteSpace(periodoYYYYMM))
                return;

            var cuentasPrestamo = new List<string>();

            // Concept names come from active rubros whose name, after Norm, starts with "PRESTAMOS
            // " or equals "OTROS PRESTAMOS". Any exception is swallowed and leaves the list empty,
            // so the fixed names below are used instead.
            try
            {
                var desdeRubros = Rubros
                    .Where(r => r.Activo)
                    .Select(r => (r.Nombre ?? "").Trim())
                    .Where(n =>
                    {
                        var nn = Norm(n);
                        return nn.StartsWith("PRESTAMOS ") || nn == "OTROS PRESTAMOS";
                    })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                cuentasPrestamo.AddRange(desdeRubros);
            }
            catch
            {
            }

            if (cuentasPrestamo.Count == 0)
            {
                cuentasPrestamo.Add("OTROS PRESTAMOS");
                cuentasPrestamo.Add("PRESTAMOS COMPANIA");
                cuentasPrestamo.Add("PRESTAMOS HIPOTECARIOS");
                cuentasPrestamo.Add("PRESTAMOS QUIROGRAFARIOS");
            }

            // The lines below are written under each loan's own type, so the types of all the
            // employee's loans, closed ones included, are cleared too.
            cuentasPrestamo.AddRange(GetPrestamosPorCedula(cedula)
                .Select(p => (p.Tipo ?? "").Trim())
                .Where(t => t != ""));

            // The list can hold the same name more than once, in which case DeleteRolDetalle is
            // called once per entry.
            foreach (var cuenta in cuentasPrestamo)
            {
                DeleteRolDetalle(
                    cedula,
                    periodoYYYYMM,
                    cuenta
                );
            }

            // Open loans for the period are grouped by trimmed Tipo ignoring case, so
            // "Hipotecario" and "HIPOTECARIO " share one line. Installments are summed without
            // rounding. GroupBy and ToDictionary use the same comparer, so keys cannot collide.
            var porTipo = GetPrestamosActivosParaPeriodo(cedula, periodoYYYYMM)
                .GroupBy(p => (p.Tipo ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.CuotaMensual), StringComparer.OrdinalIgnoreCase);

            foreach (var kv in porTipo)
            {
                string tipo = kv.Key ?? "";
                decimal valor = kv.Value;

                // Loans with a blank Tipo, and groups whose sum is not positive, produce no line.
                // Their old lines were already deleted above.
                if (string.IsNullOrWhiteSpace(tipo))
                    continue;

                if (valor <= 0m)
                    continue;

                UpsertRolDetalle(
                    cedula,
                    periodoYYYYMM,
                    tipo,
                    valor
                );
            }
        }
        /// <summary>
        /// Builds one provision row per active employee of the current company. An unparseable or
        /// non-positive basic wage becomes 460, and a month outside 1..12 becomes the current
        /// month. anio is not checked, so a year outside 1..9999 makes the DateTime constructor
        /// throw.
        /// </summary>
        public static List<ProvisionDetalleModel> GetProvisiones(string mes, int anio, string sbuStr)
        {
            var lista = new List<ProvisionDetalleModel>();

            if (!decimal.TryParse(sbuStr, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal sbu))
                sbu = 460m;

            if (sbu <= 0m)
                sbu = 460m;

            if (!int.TryParse((mes ?? "").Trim(), out int mesNum))
                mesNum = DateTime.Today.Month;

            if (mesNum < 1 || mesNum > 12)
                mesNum = DateTime.Today.Month;

            // Last day of the requested month; the one-year service test is measured against it.
            DateTime finPeriodo = new DateTime(anio, mesNum, DateTime.DaysInMonth(anio, mesNum));

            using (var cn = GetConnection())
            {
                cn.Open();

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT
  IFNULL(Cedula,''),
  IFNULL(Nombres,''),
  IFNULL(Apellidos,''),
  IFNULL(Cargo,''),
  IFNULL(Sueldo,0),
  IFNULL(FechaIngreso,''),
  IFNULL(MensualizaDecimoTercero,0),
  IFNULL(MensualizaDecimoCuarto,0),
  IFNULL(MensualizaFondosReserva,0),
  IFNULL(MensualizaDecimos,0)
FROM Empleados
WHERE IFNULL(Activo,1) = 1
  AND IFNULL(EmpresaId, 1) = @EmpresaId
ORDER BY Apellidos, Nombres;
";
                    // EmpresaActualId is passed as is here, with no zero-to-1 mapping. Rows with a
                    // null EmpresaId count as company 1.
                    cmd.Parameters.AddWithValue("@EmpresaId", EmpresaActualId);

                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string cedula = dr.GetString(0);
                            string nombres = dr.GetString(1);
                            string apellidos = dr.GetString(2);
                            string cargo = dr.GetString(3);
                            decimal sueldo = Convert.ToDecimal(dr.GetValue(4));
                            string fechaIngresoTxt = dr.GetString(5);

                            // An unreadable hire date becomes today, so the employee never reaches
                            // a year of service and no provision is treated as mensualized.
                            if (!DateTime.TryParseExact(fechaIngresoTxt, "yyyy-MM-dd",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaIngreso))
                            {
                                fechaIngreso = DateTime.Today;
                            }

                            int mensualizaDecimoTercero = Convert.ToInt32(dr.GetValue(6));
                            int mensualizaDecimoCuarto = Convert.ToInt32(dr.GetValue(7));
                            int mensualizaFondosReserva = Convert.ToInt32(dr.GetValue(8));
                            int mensualizaDecimos = Convert.ToInt32(dr.GetValue(9));

                            // True once the first anniversary falls on or before the month's last
                            // day. An employee hired on the 15th qualifies in that same month one
                            // year later.
                            bool cumpleUnAno = fechaIngreso.AddYears(1) <= finPeriodo;

                            // A provision is mensualized only after a full year. MensualizaDecimos
                            // covers both décimos, but not the reserve fund, which needs its own
                            // flag.
                            bool mensualizadoDecimoTercero = cumpleUnAno &&
                                (mensualizaDecimoTercero == 1 || mensualizaDecimos == 1);

                            bool mensualizadoDecimoCuarto = cumpleUnAno &&
                                (mensualizaDecimoCuarto == 1 || mensualizaDecimos == 1);

                            bool mensualizadoFondosReserva = cumpleUnAno && mensualizaFondosReserva == 1;

                            // A mensualized provision is shown as 0. Otherwise, with a salary of
                            // 600, the thirteenth and reserve fund are each 50.00, and the
                            // fourteenth with a basic wage of 460 is 38.33. Vacations, always
                            // 600/24 = 25.00, do not depend on the flags.
                            lista.Add(new ProvisionDetalleModel
                            {
                                Cedula = cedula,
                                EmpleadoNombre = $"{apellidos} {nombres}".Trim(),
                                Cargo = cargo,
                                Sueldo = Math.Round(sueldo, 2),
                                FechaIngreso = fechaIngreso,
                                DecimoTercero = mensualizadoDecimoTercero ? 0m : Math.Round(sueldo / 12m, 2),
                                DecimoCuarto = mensualizadoDecimoCuarto ? 0m : Math.Round(sbu / 12m, 2),
                                FondosReserva = mensualizadoFondosReserva ? 0m : Math.Round(sueldo / 12m, 2),
                                Vacaciones = Math.Round(sueldo / 24m, 2)
                            });
                        }
                    }
                }
            }

            return lista;
        }
        /// <summary>
        /// Maps each trimmed cedula of an active employee in the current company to whether
        /// PagaProvisionesMensual is exactly 1. Keys are case-sensitive. Blank cedulas are skipped,
        /// and a repeated cedula keeps the last row read.
        /// </summary>
        public static Dictionary<string, bool> GetPagaProvisionesMensualPorCedulaEmpresaActual()
        {
            var data = new Dictionary<string, bool>();

            using (var cn = GetConnection())
            {
                cn.Open();

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT 
    IFNULL(Cedula,''),
    IFNULL(PagaProvisionesMensual,0)
FROM Empleados
WHERE IFNULL(Activo,1) = 1
  AND IFNULL(EmpresaId, 1) = @EmpresaId;
";
                    cmd.Parameters.AddWithValue("@EmpresaId", EmpresaActualId);

                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string cedula = dr.GetString(0).Trim();
                            bool paga = Convert.ToInt32(dr.GetValue(1)) == 1;

                            if (!string.IsNullOrWhiteSpace(cedula))
                                data[cedula] = paga;
                        }
                    }
                }
            }

            return data;
        }
    }
}
