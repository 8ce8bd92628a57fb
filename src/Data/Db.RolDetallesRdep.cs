/*
 * Extends the Db partial class with SQLite reads and writes for payroll data, each scoped to the
 * current company through EmpresaActualId. It computes one employee's monthly provisions, stores
 * and reads yearly manual overrides per worker in RdepManuales, reads payroll detail rows from
 * RolDetalles and prunes them, and sums daily hours per employee for a month. The public methods
 * each open and dispose their own connection from GetConnection; EnsureRolDetallesInfra instead
 * works on an already open connection passed in by its caller. RdepManuales must exist, through
 * EnsureRdepManualTables, before GetRdepManual or SaveRdepManual query it.
 */
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using ROLPAGOS360.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ClosedXmlColor = ClosedXML.Excel.XLColor;

namespace ROLPAGOS360.Data
{
    public static partial class Db
    {
        // =========================================================
        // ACUMULADOS / PROVISIONES (Cards de Acumulados)
        // Reglas:
        //  - SBU dinámico (base 460 si llega vacío/0)
        //  - Fecha corte: último día del mes seleccionado
        //  - Cálculos:
        //      DecimoTercero = Sueldo/12
        //      DecimoCuarto  = SBU/12
        //      FondosReserva = Sueldo/12
        //      Vacaciones    = Sueldo/24
        //  - Mensualiza: si checkbox activado y el empleado cumple 1 año
        //    a la fecha de corte -> NO provisiona ese rubro
        // =========================================================
        public static ProvisionDetalleModel GetProvisionEmpleado(string periodo, string cedula, decimal sbu)
        {
            // A zero or negative SBU falls back to 460, so DecimoCuarto becomes 460/12 = 38.33
            // after rounding.
            if (sbu <= 0) sbu = 460m;

            // Periodo puede venir "YYYY-MM"
            int anio = DateTime.Today.Year;
            // Today's year and month are the defaults that stand when periodo is too short to
            // parse.
            int mes = DateTime.Today.Month;
            try
            {
                var per = (periodo ?? "").Trim();
                // Only strings of seven or more characters are parsed: characters 0-3 give the
                // year and 5-6 the month, and the separator at index 4 is never checked, so
                // "2024-03" and "2024/03" both give March 2024.
                if (per.Length >= 7)
                {
                    _ = int.TryParse(per.Substring(0, 4), out anio);
                    // A failed TryParse writes 0 into its out variable, and a month of 0 is caught
                    // by the range check below.
                    _ = int.TryParse(per.Substring(5, 2), out mes);
                }
            }
            catch { }

            if (mes < 1 || mes > 12) mes = DateTime.Today.Month;

            // The cut-off is the month's last day, leap years included: "2024-02" gives
            // 2024-02-29.
            var fechaCorte = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes));

            // Trimmed here because the SQL compares against TRIM(Cedula), and the same trimmed
            // value is echoed back when no employee is found.
            cedula = (cedula ?? "").Trim();

            using (var cn = GetConnection())
            {
                cn.Open();

                using (var cmd = cn.CreateCommand())
                {
                    // Rows with a null EmpresaId count as company 1, and LIMIT 1 keeps only the
                    // first match when a cedula repeats.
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
WHERE TRIM(IFNULL(Cedula,'')) = TRIM(@Cedula)
  AND IFNULL(EmpresaId, 1) = @EmpresaId
LIMIT 1;
";
                    cmd.Parameters.AddWithValue("@Cedula", cedula);
                    cmd.Parameters.AddWithValue("@EmpresaId", EmpresaActualId);

                    using (var rd = cmd.ExecuteReader())
                    {
                        // An unknown cedula yields a zeroed model instead of null, so callers can
                        // bind it directly; FechaIngreso is left at the model's default.
                        if (!rd.Read())
                        {
                            return new ProvisionDetalleModel
                            {
                                Cedula = cedula,
                                EmpleadoNombre = "",
                                Cargo = "",
                                Sueldo = 0m,
                                DecimoTercero = 0m,
                                DecimoCuarto = 0m,
                                FondosReserva = 0m,
                                Vacaciones = 0m
                            };
                        }

                        var cedOut = rd.GetString(0);
                        var nombres = rd.GetString(1);
                        var apellidos = rd.GetString(2);
                        var cargo = rd.GetString(3);
                        // Convert.ToDecimal accepts whichever numeric type SQLite returns for
                        // Sueldo, integer or real.
                        var sueldo = Convert.ToDecimal(rd.GetValue(4));
                        var fechaIngStr = rd.GetString(5);

                        int mensDT = Convert.ToInt32(rd.GetValue(6));
                        int mensDC = Convert.ToInt32(rd.GetValue(7));
                        int mensFR = Convert.ToInt32(rd.GetValue(8));
                        // The legacy MensualizaDecimos flag switches off both DecimoTercero and
                        // DecimoCuarto, but not FondosReserva.
                        int mensLegacyDec = Convert.ToInt32(rd.GetValue(9)); // compat antigua

                        // FechaIngreso viene como yyyy-MM-dd (según Models.cs)
                        DateTime fIng;
                        // An unparseable FechaIngreso becomes today, so the one-year test below
                        // fails unless the cut-off lies a year or more ahead, and every rubro is
                        // then provisioned.
                        if (!DateTime.TryParseExact(fechaIngStr, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                DateTimeStyles.None, out fIng))
                        {
                            fIng = DateTime.Today;
                        }

                        // Antigüedad: al menos 1 año cumplido a la fecha de corte
                        bool cumpleAntiguedad =
                            fIng.AddYears(1) <= fechaCorte;

                        // A rubro is zeroed only when seniority is met and its flag is 1. With
                        // Sueldo 1000 and no flags: DT 83.33, DC 38.33 (SBU 460), FR 83.33, and
                        // Vacaciones 41.67, which is never zeroed.
                        decimal dt = (cumpleAntiguedad && (mensDT == 1 || mensLegacyDec == 1)) ? 0m : Math.Round(sueldo / 12m, 2);
                        decimal dc = (cumpleAntiguedad && (mensDC == 1 || mensLegacyDec == 1)) ? 0m : Math.Round(sbu / 12m, 2);       // SBU/12
                        decimal fr = (cumpleAntiguedad && mensFR == 1) ? 0m : Math.Round(sueldo / 12m, 2);
                        decimal vac = Math.Round(sueldo / 24m, 2);

                        return new ProvisionDetalleModel
                        {
                            Cedula = cedOut,
                            EmpleadoNombre = (apellidos + " " + nombres).Trim(),
                            Cargo = cargo,
                            Sueldo = Math.Round(sueldo, 2),
                            FechaIngreso = fIng,

                            DecimoTercero = dt,
                            DecimoCuarto = dc,
                            FondosReserva = fr,
                            Vacaciones = vac
                        };
                    }
                }
            }
        }
        // =========================================================
        // RDEP MANUALES (override editable por trabajador y año)
        // =========================================================
        internal static void EnsureRdepManualTables()
        {
            // The table is created, EmpresaId is added for older databases, ownerless rows are
            // assigned to the current company, and then the indexes are built; the CREATE
            // statements use IF NOT EXISTS and the update touches only rows with EmpresaId 0 or
            // null.
            using (var cn = GetConnection())
            {
                cn.Open();

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS RdepManuales(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId INTEGER DEFAULT 0,
    Anio INTEGER NOT NULL,
    CodigoTrabajador TEXT NOT NULL,
    SistemaSalarioNeto INTEGER DEFAULT 1,
    IngresosOtrosEmpleadores REAL DEFAULT 0,
    AporteIessOtrosEmpleadores REAL DEFAULT 0,
    ImpuestoRetenidoAsumidoOtrosEmpleadores REAL DEFAULT 0,
    ExoneracionDiscapacidad REAL DEFAULT 0,
    ExoneracionTerceraEdad REAL DEFAULT 0
);";
                    cmd.ExecuteNonQuery();

                    // Asegurar columnas en instalaciones ya existentes
                    AddColumnIfNotExists(cn, "RdepManuales", "EmpresaId", "INTEGER", "0");

                    // Whichever company is current when this runs takes over rows with EmpresaId 0
                    // or null. Because this happens before the indexes are created, they cover the
                    // reassigned rows.
                    using (var up = cn.CreateCommand())
                    {
                        up.CommandText = @"
UPDATE RdepManuales
SET EmpresaId = $emp
WHERE IFNULL(EmpresaId,0) = 0;";
                        up.Parameters.AddWithValue("$emp", EmpresaActualId);
                        up.ExecuteNonQuery();
                    }

                    cmd.CommandText = @"CREATE INDEX IF NOT EXISTS IX_RDEP_Man_Emp_Anio ON RdepManuales(EmpresaId, Anio);";
                    cmd.ExecuteNonQuery();

                    // One override per company, year and worker code; SaveRdepManual's
                    // update-then-insert pair relies on this key.
                    cmd.CommandText = @"CREATE UNIQUE INDEX IF NOT EXISTS UX_RDEP_Man_Emp_Anio_Cod ON RdepManuales(EmpresaId, Anio, CodigoTrabajador);";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static RdepManualModel GetRdepManual(int anio, string codigoTrabajador)
        {
            // A blank code returns a model with an empty code without querying the database.
            codigoTrabajador = (codigoTrabajador ?? "").Trim();
            if (string.IsNullOrWhiteSpace(codigoTrabajador))
                return new RdepManualModel { Anio = anio, CodigoTrabajador = "" };

            using (var cn = GetConnection())
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {
                    // The IFNULL fallbacks match the column defaults, so null columns read as
                    // SistemaSalarioNeto 1 and zero amounts.
                    cmd.CommandText = @"
SELECT
  IFNULL(SistemaSalarioNeto,1),
  IFNULL(IngresosOtrosEmpleadores,0),
  IFNULL(AporteIessOtrosEmpleadores,0),
  IFNULL(ImpuestoRetenidoAsumidoOtrosEmpleadores,0),
  IFNULL(ExoneracionDiscapacidad,0),
  IFNULL(ExoneracionTerceraEdad,0)
FROM RdepManuales
WHERE EmpresaId=$emp AND Anio=$anio AND CodigoTrabajador=$cod
LIMIT 1;";
                    cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
                    cmd.Parameters.AddWithValue("$anio", anio);
                    cmd.Parameters.AddWithValue("$cod", codigoTrabajador);

                    using (var rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            // The REAL columns are read as double and converted to decimal for the
                            // model.
                            return new RdepManualModel
                            {
                                Anio = anio,
                                CodigoTrabajador = codigoTrabajador,
                                SistemaSalarioNeto = rd.GetInt32(0),
                                IngresosOtrosEmpleadores = Convert.ToDecimal(rd.GetDouble(1)),
                                AporteIessOtrosEmpleadores = Convert.ToDecimal(rd.GetDouble(2)),
                                ImpuestoRetenidoAsumidoOtrosEmpleadores = Convert.ToDecimal(rd.GetDouble(3)),
                                ExoneracionDiscapacidad = Convert.ToDecimal(rd.GetDouble(4)),
                                ExoneracionTerceraEdad = Convert.ToDecimal(rd.GetDouble(5))
                            };
                        }

                        // Si no existe, defaults (sin romper UI)
                        return new RdepManualModel
                        {
                            Anio = anio,
                            CodigoTrabajador = codigoTrabajador,
                            SistemaSalarioNeto = 1,
                            IngresosOtrosEmpleadores = 0,
                            AporteIessOtrosEmpleadores = 0,
                            ImpuestoRetenidoAsumidoOtrosEmpleadores = 0,
                            ExoneracionDiscapacidad = 0,
                            ExoneracionTerceraEdad = 0
                        };
                    }
                }
            }
        }

        public static void SaveRdepManual(RdepManualModel m)
        {
            // A null model or a blank worker code is ignored silently.
            if (m == null) return;
            var cod = (m.CodigoTrabajador ?? "").Trim();
            if (string.IsNullOrWhiteSpace(cod)) return;

            using (var cn = GetConnection())
            {
                cn.Open();

                // upsert idempotente SQLite
                using (var cmd0 = cn.CreateCommand())
                {
                    // The UPDATE runs first on the company, year and trimmed code key; the INSERT
                    // below runs only when no row matched.
                    cmd0.CommandText = @"
UPDATE RdepManuales
SET
  SistemaSalarioNeto=$sis,
  IngresosOtrosEmpleadores=$ing,
  AporteIessOtrosEmpleadores=$iess,
  ImpuestoRetenidoAsumidoOtrosEmpleadores=$ir,
  ExoneracionDiscapacidad=$disc,
  ExoneracionTerceraEdad=$ter
WHERE EmpresaId=$emp AND Anio=$anio AND CodigoTrabajador=$cod;";
                    cmd0.Parameters.AddWithValue("$emp", EmpresaActualId);
                    cmd0.Parameters.AddWithValue("$anio", m.Anio);
                    cmd0.Parameters.AddWithValue("$cod", cod);
                    cmd0.Parameters.AddWithValue("$sis", m.SistemaSalarioNeto);
                    // Decimal amounts are cast to double because the columns are REAL.
                    cmd0.Parameters.AddWithValue("$ing", (double)m.IngresosOtrosEmpleadores);
                    cmd0.Parameters.AddWithValue("$iess", (double)m.AporteIessOtrosEmpleadores);
                    cmd0.Parameters.AddWithValue("$ir", (double)m.ImpuestoRetenidoAsumidoOtrosEmpleadores);
                    cmd0.Parameters.AddWithValue("$disc", (double)m.ExoneracionDiscapacidad);
                    cmd0.Parameters.AddWithValue("$ter", (double)m.ExoneracionTerceraEdad);

                    var n = cmd0.ExecuteNonQuery();
                    // A positive affected-row count means the row already existed and now holds
                    // the new values.
                    if (n > 0) return;
                }

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO RdepManuales(
  EmpresaId, Anio, CodigoTrabajador,
  SistemaSalarioNeto,
  IngresosOtrosEmpleadores,
  AporteIessOtrosEmpleadores,
  ImpuestoRetenidoAsumidoOtrosEmpleadores,
  ExoneracionDiscapacidad,
  ExoneracionTerceraEdad
) VALUES(
  $emp, $anio, $cod,
  $sis, $ing, $iess, $ir, $disc, $ter
);";
                    cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
                    cmd.Parameters.AddWithValue("$anio", m.Anio);
                    cmd.Parameters.AddWithValue("$cod", cod);
                    cmd.Parameters.AddWithValue("$sis", m.SistemaSalarioNeto);
                    cmd.Parameters.AddWithValue("$ing", (double)m.IngresosOtrosEmpleadores);
                    cmd.Parameters.AddWithValue("$iess", (double)m.AporteIessOtrosEmpleadores);
                    cmd.Parameters.AddWithValue("$ir", (double)m.ImpuestoRetenidoAsumidoOtrosEmpleadores);
                    cmd.Parameters.AddWithValue("$disc", (double)m.ExoneracionDiscapacidad);
                    cmd.Parameters.AddWithValue("$ter", (double)m.ExoneracionTerceraEdad);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static List<RolDetalleModel> GetRolDetallesAnio(string cedula, int anio)
        {
            var lista = new List<RolDetalleModel>();
            using (var cn = GetConnection())
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {
                    // The year is matched as text against the first four characters of Periodo, so
                    // anio is padded to four digits: 2024 becomes "2024" and matches "2024-01"
                    // through "2024-12". Rows come back in period order, then by Id.
                    cmd.CommandText = @"
SELECT Id, Cedula, Periodo, Rubro, Valor
FROM RolDetalles
WHERE EmpresaId = $emp
  AND Cedula = $cedula
  AND substr(Periodo,1,4) = $anio
ORDER BY Periodo ASC, Id ASC;
";
                    cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
                    // A null cedula becomes an empty string, which matches only rows whose Cedula
                    // is empty.
                    cmd.Parameters.AddWithValue("$cedula", cedula ?? "");
                    cmd.Parameters.AddWithValue("$anio", anio.ToString("0000"));

                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Valor is read as double and cast to decimal; a null Valor becomes 0.
                            lista.Add(new RolDetalleModel
                            {
                                Id = rd.GetInt32(0),
                                Cedula = rd.IsDBNull(1) ? "" : rd.GetString(1),
                                Periodo = rd.IsDBNull(2) ? "" : rd.GetString(2),
                                Rubro = rd.IsDBNull(3) ? "" : rd.GetString(3),
                                Valor = rd.IsDBNull(4) ? 0m : (decimal)rd.GetDouble(4)
                            });
                        }
                    }
                }
            }
            return lista;
        }

        public static void CleanupRolDetallesNotInRubros(string cedula, string periodo, HashSet<string> allowedKeys)
        {
            // Elimina de RolDetalles los rubros cuya clave normalizada NO exista en allowedKeys
            // Nota: evita "toques" manuales sobre el RolPagos; se recalcula/limpia directo en la tabla detalle.

            static string NormalizeKey(string s)
            {
                // Trims, upper-cases invariantly, strips the acute accents and Ñ, drops periods
                // and commas, and collapses double spaces: " Déc. tercero  sueldo" becomes "DEC
                // TERCERO SUELDO". The caller's allowedKeys must be normalized the same way, since
                // they are compared as-is.
                s = (s ?? "").Trim().ToUpperInvariant();
                s = s.Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U").Replace("Ñ", "N");
                s = s.Replace(".", "").Replace(",", "");
                while (s.Contains("  ")) s = s.Replace("  ", " ");
                return s;
            }

            // Nothing is deleted without both a cedula and a period.
            if (string.IsNullOrWhiteSpace(cedula)) return;
            if (string.IsNullOrWhiteSpace(periodo)) return;
            // An empty or null set would match nothing and so delete every rubro; returning early
            // avoids that.
            if (allowedKeys == null || allowedKeys.Count == 0) return; // seguridad: si no hay rubros, no borramos nada

            using (var cn = GetConnection())
            {
                cn.Open();

                // 1) Obtener rubros distintos en detalle
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT DISTINCT Rubro
FROM RolDetalles
WHERE EmpresaId = $emp AND Cedula = $cedula AND Periodo = $periodo;
";
                    cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
                    cmd.Parameters.AddWithValue("$cedula", cedula.Trim());
                    cmd.Parameters.AddWithValue("$periodo", periodo.Trim());

                    // Names are collected first and deleted only after the reader is closed, so no
                    // delete runs while the SELECT is still reading.
                    var toDelete = new List<string>();
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var rubro = rd.IsDBNull(0) ? "" : rd.GetString(0);
                            var key = NormalizeKey(rubro);
                            // Each distinct raw spelling is tested on its own, so two spellings
                            // that normalize to the same key are either both kept or both removed.
                            if (!allowedKeys.Contains(key))
                                toDelete.Add(rubro);
                        }
                    }

                    if (toDelete.Count == 0) return;

                    foreach (var rubro in toDelete)
                    {
                        using (var del = cn.CreateCommand())
                        {
                            // The delete matches the stored Rubro text exactly, so every row with
                            // that spelling for this employee and period goes.
                            del.CommandText = @"
DELETE FROM RolDetalles
WHERE EmpresaId = $emp AND Cedula = $cedula AND Periodo = $periodo AND Rubro = $rubro;
";
                            del.Parameters.AddWithValue("$emp", EmpresaActualId);
                            del.Parameters.AddWithValue("$cedula", cedula.Trim());
                            del.Parameters.AddWithValue("$periodo", periodo.Trim());
                            del.Parameters.AddWithValue("$rubro", rubro);
                            del.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        public static ObservableCollection<RolDetalleModel> GetRolDetalles(string periodo)
        {
            // En la pantalla "Procesos (Procesar Rol)" se requiere 1 fila por CÉDULA + RUBRO.
            // Para evitar inflación por duplicados, se AGRUPA por Cedula+Periodo+Rubro.
            var lista = new ObservableCollection<RolDetalleModel>();

            using (var cn = GetConnection())
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {
                    // Duplicates collapse into one row whose Valor is the sum and whose Id is the
                    // smallest: rows of 50 and 25 for one cedula and rubro give a single row of
                    // 75. Grouping uses the raw Rubro text, so spellings that differ by case or
                    // accents stay separate.
                    cmd.CommandText = @"
SELECT 
    MIN(Id) AS Id,
    Cedula,
    Periodo,
    Rubro,
    SUM(IFNULL(Valor,0)) AS Valor
FROM RolDetalles
WHERE EmpresaId = $emp AND Periodo = $periodo
GROUP BY Cedula, Periodo, Rubro
ORDER BY Cedula ASC, Rubro ASC;
";
                    cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
                    // A null periodo becomes an empty string and matches only rows with an empty
                    // Periodo.
                    cmd.Parameters.AddWithValue("$periodo", periodo?.Trim() ?? "");

                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            lista.Add(new RolDetalleModel
                            {
                                Id = rd.IsDBNull(0) ? 0 : rd.GetInt32(0),
                                Cedula = rd.IsDBNull(1) ? "" : rd.GetString(1),
                                Periodo = rd.IsDBNull(2) ? "" : rd.GetString(2),
                                Rubro = rd.IsDBNull(3) ? "" : rd.GetString(3),
                                Valor = rd.IsDBNull(4) ? 0m : (decimal)rd.GetDouble(4)
                            });
                        }
                    }
                }
            }

            return lista;
        }

        public static Dictionary<string, (decimal Horas, decimal Min, decimal Rec, decimal Supl)> GetResumenHorasMes(string periodo)
        {
            // Retorna: Cedula -> (Horas, Min, Rec, Supl)
            var dict = new Dictionary<string, (decimal Horas, decimal Min, decimal Rec, decimal Supl)>();

            // periodo esperado: "YYYY-MM"
            if (string.IsNullOrWhiteSpace(periodo) || periodo.Length < 7)
                return dict;

            // Non-numeric year or month text makes int.Parse throw, and a month outside 1-12 makes
            // the DateTime constructor below throw.
            int anio = int.Parse(periodo.Substring(0, 4), CultureInfo.InvariantCulture);
            int mes = int.Parse(periodo.Substring(5, 2), CultureInfo.InvariantCulture);

            // Both bounds are inclusive and are compared as yyyy-MM-dd text, which sorts the same
            // way as the dates do.
            DateTime desde = new DateTime(anio, mes, 1);
            DateTime hasta = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes));

            using (var cn = GetConnection())
            {
                cn.Open();

                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT Cedula, Fecha, Jornada, Entrada, Salida, AlmuerzoSalida, AlmuerzoIngreso
FROM HorasDiarias
WHERE EmpresaId = $emp
  AND Fecha >= $desde AND Fecha <= $hasta
ORDER BY Cedula ASC, Fecha ASC;
";
                    cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
                    cmd.Parameters.AddWithValue("$desde", desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("$hasta", hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var ced = rd.IsDBNull(0) ? "" : rd.GetString(0);
                            if (string.IsNullOrWhiteSpace(ced)) continue;

                            // ParseExact throws if a stored Fecha is not yyyy-MM-dd, and a null
                            // Jornada becomes enum value 0.
                            var h = new HoraDiariaModel
                            {
                                Cedula = ced,
                                Fecha = DateTime.ParseExact(rd.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                                Jornada = (TipoJornada)(rd.IsDBNull(2) ? 0 : rd.GetInt32(2)),
                                Entrada = rd.IsDBNull(3) ? "" : rd.GetString(3),
                                Salida = rd.IsDBNull(4) ? "" : rd.GetString(4),
                                AlmuerzoSalida = rd.IsDBNull(5) ? "" : rd.GetString(5),
                                AlmuerzoIngreso = rd.IsDBNull(6) ? "" : rd.GetString(6),
                            };

                            // Asegurar recálculo por día para horas ANTES de sumar al mes.
                            // Evita casos donde valores viejos/persistidos existen o donde el calculado varía
                            // (p. ej. 8.0 vs 7.8166...) y luego el RP sale inflado.
                            h.Recalcular();

                            // The tuple is a value type, so the sums are made on a copy and
                            // written back below; a cedula's first day starts from zeros.
                            if (!dict.TryGetValue(ced, out var acc))
                                acc = (0m, 0m, 0m, 0m);

                            // Min takes ordinary hours, Rec takes extraordinary hours and Supl
                            // takes supplementary hours, which differs from the order in the
                            // tuple.
                            acc.Horas += h.HorasTotales;
                            acc.Min += h.HorasOrdinarias;
                            acc.Supl += h.HorasSuplementarias;
                            acc.Rec += h.HorasExtraordinarias;

                            // Without this write-back the additions to the copy would be lost.
                            dict[ced] = acc;
                        }

                        // redondeo final
                        foreach (var k in dict.Keys.ToList())
                        {
                            var v = dict[k];
                            // Rounding happens once per month, not per day: three days of 7.8166…
                            // sum to 23.45, whereas rounding each day to 7.82 would give 23.46.
                            dict[k] = (Math.Round(v.Horas, 2), Math.Round(v.Min, 2), Math.Round(v.Rec, 2), Math.Round(v.Supl, 2));
                        }

                        return dict;
                    }
                }
            }
        }

        private static void EnsureRolDetallesInfra(SqliteConnection cn)
        {
            // The order is create table, add columns, backfill RubroKey, drop old unique indexes,
            // delete duplicates, then create the new unique index. The keys must be filled before
            // the duplicate check and the index, since both use RubroKey.
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS RolDetalles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId INTEGER NOT NULL DEFAULT 0,
    Cedula TEXT NOT NULL,
    Periodo TEXT NOT NULL,
    Rubro TEXT NOT NULL,
    RubroKey TEXT NOT NULL DEFAULT '',
    Valor REAL NOT NULL DEFAULT 0
);";
                cmd.ExecuteNonQuery();

                // Asegurar columnas para instalaciones existentes
                AddColumnIfNotExists(cn, "RolDetalles", "EmpresaId", "INTEGER", "0");
                AddColumnIfNotExists(cn, "RolDetalles", "RubroKey", "TEXT", "''");

                // Backfill RubroKey
                using (var sel = cn.CreateCommand())
                {
                    // Every row with an empty RubroKey gets NormalizeRubroKey of its Rubro; one
                    // UPDATE command is reused, with its parameters cleared for each row.
                    sel.CommandText = @"SELECT Id, Rubro FROM RolDetalles WHERE IFNULL(RubroKey,'') = '';";
                    using (var up = cn.CreateCommand())
                    {
                        up.CommandText = @"UPDATE RolDetalles SET RubroKey=$k WHERE Id=$id;";
                        using (var rd = sel.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                int id = rd.GetInt32(0);
                                string name = rd.IsDBNull(1) ? "" : rd.GetString(1);
                                string key = NormalizeRubroKey(name);

                                up.Parameters.Clear();
                                up.Parameters.AddWithValue("$id", id);
                                up.Parameters.AddWithValue("$k", key);
                                up.ExecuteNonQuery();
                            }
                        }
                    }
                }

                // Dropear índices UNIQUE viejos (instalaciones legacy) que no incluyen EmpresaId/RubroKey
                using (var idx = cn.CreateCommand())
                {
                    // Indexes with no stored SQL are the ones SQLite creates by itself, and they
                    // are skipped.
                    idx.CommandText = @"
SELECT name, IFNULL(sql,'') 
FROM sqlite_master 
WHERE type='index' AND tbl_name='RolDetalles' AND IFNULL(sql,'') <> '';";

                    // SQLite drops no index while a statement is reading, so the names are
                    // collected first and dropped once the reader is closed.
                    var legacy = new List<string>();
                    using (var rd = idx.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            string name = rd.GetString(0);
                            string sql = (rd.IsDBNull(1) ? "" : rd.GetString(1)).ToUpperInvariant();

                            // The index SQL is matched on upper-cased text. Any index that names
                            // RubroKey is excluded by the last test, even though "RUBRO" alone
                            // also matches inside "RUBROKEY".
                            bool looksLegacy =
                                sql.Contains("CEDULA") &&
                                sql.Contains("PERIODO") &&
                                sql.Contains("RUBRO") &&
                                !sql.Contains("EMPRESAID") &&
                                !sql.Contains("RUBROKEY");

                            if (looksLegacy)
                                legacy.Add(name);
                        }
                    }

                    foreach (var name in legacy)
                    {
                        using (var drop = cn.CreateCommand())
                        {
                            // The name is double-quoted with embedded quotes doubled, so unusual
                            // index names still form a valid statement.
                            drop.CommandText = "DROP INDEX IF EXISTS \"" + name.Replace("\"", "\"\"") + "\";";
                            drop.ExecuteNonQuery();
                        }
                    }
                }

                // Cleanup defensivo para evitar el error histórico por duplicados humanos antes del UNIQUE
                cmd.CommandText = @"
DELETE FROM RolDetalles
WHERE Id IN (
  SELECT a.Id
  FROM RolDetalles a
  JOIN RolDetalles b
    ON a.EmpresaId = b.EmpresaId
   AND a.Cedula = b.Cedula
   AND a.Periodo = b.Periodo
   AND IFNULL(a.RubroKey,'') = IFNULL(b.RubroKey,'')
   AND a.Id < b.Id
);";
                // For each company, cedula, period and key, every row that has a later row with a
                // higher Id is deleted, leaving only the newest: Ids 5, 9 and 12 sharing a key
                // leave only 12.
                cmd.ExecuteNonQuery();

                // Built after the duplicate removal so creating it does not fail on existing rows;
                // from then on a second row with the same company, cedula, period and key is
                // rejected.
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS
IX_RolDetalles_Emp_Cedula_Periodo_RubroKey
ON RolDetalles(EmpresaId, Cedula, Periodo, RubroKey);";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
