/*
 * Reads and writes the SQLite tables for companies, per-worker yearly personal expenses and daily
 * time records, and turns a month of time records into an overtime amount. Each method opens its
 * own connection from GetConnection and disposes it before returning, so no connection is shared
 * between calls. Company writes raise EmpresasChanged after the change succeeds. Personal expenses
 * are scoped to EmpresaActualId, while daily hours are keyed only by cedula and date.
 * GetValorHorasExtrasMensual reads days through GetHorasDiarias, which rebuilds each day's totals
 * through Recalcular before the amount is worked out.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.Data.Sqlite;
using ROLPAGOS360.Models;
namespace ROLPAGOS360.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Returns every company ordered by Id, creating the table first so that a fresh database
        /// yields an empty list instead of a missing-table error.
        /// </summary>
        public static List<EmpresaModel> GetEmpresas()
        {
            EnsureEmpresasTable();

            var lista = new List<EmpresaModel>();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            // IFNULL turns NULL text columns into empty strings and a NULL Activo into 1, so the
            // non-null GetString and GetInt32 calls below never see DBNull.
            cmd.CommandText = @"
SELECT Id,
       IFNULL(RazonSocial,''),
       IFNULL(NombreComercial,''),
       IFNULL(Ruc,''),
       IFNULL(Direccion,''),
       IFNULL(Activo,1)
FROM Empresas
ORDER BY Id;";

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Activo is true only when the stored value is exactly 1; a stored 0 or any other
                // number reads as inactive.
                lista.Add(new EmpresaModel
                {
                    Id = r.GetInt32(0),
                    RazonSocial = r.GetString(1),
                    NombreComercial = r.GetString(2),
                    Ruc = r.GetString(3),
                    Direccion = r.GetString(4),
                    Activo = r.GetInt32(5) == 1
                });
            }

            return lista;
        }

        /// <summary>
        /// Same column mapping as GetEmpresas, restricted to one Id; returns null when no row
        /// matches.
        /// </summary>
        public static EmpresaModel? GetEmpresaById(int id)
        {
            EnsureEmpresasTable();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT Id,
       IFNULL(RazonSocial,''),
       IFNULL(NombreComercial,''),
       IFNULL(Ruc,''),
       IFNULL(Direccion,''),
       IFNULL(Activo,1)
FROM Empresas
WHERE Id = $id
LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", id);

            using var r = cmd.ExecuteReader();
            // An unknown id, including 0 or a negative one, ends here with null rather than an
            // exception.
            if (!r.Read()) return null;

            return new EmpresaModel
            {
                Id = r.GetInt32(0),
                RazonSocial = r.GetString(1),
                NombreComercial = r.GetString(2),
                Ruc = r.GetString(3),
                Direccion = r.GetString(4),
                Activo = r.GetInt32(5) == 1
            };
        }

        /// <summary>
        /// Resolves the selected company by its id, so it returns null if that company has been
        /// deleted.
        /// </summary>
        public static EmpresaModel? GetEmpresaActual()
        {
            return GetEmpresaById(EmpresaActualId);
        }

        /// <summary>
        /// Inserts when Id is zero or negative and updates otherwise, returning the row id in both
        /// cases. Text fields are trimmed and null becomes an empty string before binding.
        /// </summary>
        public static int SaveEmpresa(EmpresaModel e)
        {
            EnsureEmpresasTable();

            using var cn = GetConnection();
            cn.Open();

            if (e.Id <= 0)
            {
                using var cmd = cn.CreateCommand();
                // Both statements run on the same connection, so last_insert_rowid returns the id
                // of the row this INSERT just created, and ExecuteScalar reads that value.
                cmd.CommandText = @"
INSERT INTO Empresas(RazonSocial,NombreComercial,Ruc,Direccion,Activo)
VALUES($rs,$nc,$ruc,$dir,$act);
SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("$rs", (e.RazonSocial ?? "").Trim());
                cmd.Parameters.AddWithValue("$nc", (e.NombreComercial ?? "").Trim());
                cmd.Parameters.AddWithValue("$ruc", (e.Ruc ?? "").Trim());
                cmd.Parameters.AddWithValue("$dir", (e.Direccion ?? "").Trim());
                cmd.Parameters.AddWithValue("$act", e.Activo ? 1 : 0);

                // A null scalar falls back to 0, which callers can tell apart from a real id
                // because new SQLite rowids here start above zero.
                int id = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                // Listeners are told only after the write has completed, so they reload data that
                // already includes the change.
                EmpresasChanged?.Invoke();
                return id;
            }
            else
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = @"
UPDATE Empresas
SET RazonSocial=$rs,
    NombreComercial=$nc,
    Ruc=$ruc,
    Direccion=$dir,
    Activo=$act
WHERE Id=$id;";
                cmd.Parameters.AddWithValue("$id", e.Id);
                cmd.Parameters.AddWithValue("$rs", (e.RazonSocial ?? "").Trim());
                cmd.Parameters.AddWithValue("$nc", (e.NombreComercial ?? "").Trim());
                cmd.Parameters.AddWithValue("$ruc", (e.Ruc ?? "").Trim());
                cmd.Parameters.AddWithValue("$dir", (e.Direccion ?? "").Trim());
                cmd.Parameters.AddWithValue("$act", e.Activo ? 1 : 0);

                // An update with an Id that matches no row changes nothing, raises no error, and
                // still returns e.Id.
                cmd.ExecuteNonQuery();
                EmpresasChanged?.Invoke();
                return e.Id;
            }
        }

        /// <summary>
        /// Removes only the Empresas row with this id; a missing id is a silent no-op, and
        /// EmpresasChanged is raised either way.
        /// </summary>
        public static void DeleteEmpresa(int id)
        {
            EnsureEmpresasTable();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = "DELETE FROM Empresas WHERE Id=$id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();

            EmpresasChanged?.Invoke();
        }

        /// <summary>
        /// Shortcut that uses one trimmed name as both the legal and the trade name. Id stays at
        /// its default, so SaveEmpresa takes the insert path and returns the new id.
        /// </summary>
        public static int InsertEmpresa(string nombre)
        {
            var e = new EmpresaModel
            {
                RazonSocial = (nombre ?? "").Trim(),
                NombreComercial = (nombre ?? "").Trim(),
                Activo = true
            };
            return SaveEmpresa(e);
        }

        /// <summary>
        /// The selected id is stored before listeners run, so handlers that call GetEmpresaActual
        /// see the new company.
        /// </summary>
        public static void SetEmpresaActual(int id)
        {
            PersistEmpresaActual(id);
            EmpresasChanged?.Invoke();
        }

        /// <summary>
        /// Creates a company and copies the account mapping rows of empresaBaseId to it inside one
        /// transaction. If any step throws, the rollback also removes the inserted company, so no
        /// company is left without its copied accounts.
        /// </summary>
        public static int CrearEmpresaConBase(EmpresaModel nuevaEmpresa, int empresaBaseId = 1)
        {
            if (nuevaEmpresa == null)
                throw new ArgumentNullException(nameof(nuevaEmpresa));

            EnsureEmpresasTable();

            using var cn = GetConnection();
            cn.Open();

            EnsureMultiEmpresa(cn);

            // The transaction is opened after EnsureMultiEmpresa, so that call's work is not part
            // of what a rollback undoes.
            using var tx = cn.BeginTransaction();
            try
            {
                int nuevaEmpresaId;

                using (var cmd = cn.CreateCommand())
                {
                    // SQLite commands on a connection with an open transaction must be enlisted in
                    // it; each command below sets Transaction for that reason.
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
INSERT INTO Empresas(RazonSocial,NombreComercial,Ruc,Direccion,Activo)
VALUES($rs,$nc,$ruc,$dir,$act);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("$rs", (nuevaEmpresa.RazonSocial ?? "").Trim());
                    cmd.Parameters.AddWithValue("$nc", (nuevaEmpresa.NombreComercial ?? "").Trim());
                    cmd.Parameters.AddWithValue("$ruc", (nuevaEmpresa.Ruc ?? "").Trim());
                    cmd.Parameters.AddWithValue("$dir", (nuevaEmpresa.Direccion ?? "").Trim());
                    cmd.Parameters.AddWithValue("$act", nuevaEmpresa.Activo ? 1 : 0);

                    nuevaEmpresaId = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }

                // asegurar tabla de cuentas por empresa (por si aún no se migró)
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The table is created inside the transaction, so the INSERT ... SELECT below
                    // never fails for lack of it, even on a database where it was never created.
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

                // copiar cuentas de la empresa base a la nueva
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // For each base-company row a copy is made with EmpresaId replaced by the new
                    // id. If the base company has no rows, nothing is copied and the new company
                    // starts with no accounts. ON CONFLICT overwrites an existing pair instead of
                    // failing on UNIQUE(RubroId, EmpresaId).
                    cmd.CommandText = @"
INSERT INTO RubroCuentas (RubroId, EmpresaId, CuentaContable, NombreCuenta)
SELECT RubroId, $nuevaEmp, IFNULL(CuentaContable,''), IFNULL(NombreCuenta,'')
FROM RubroCuentas
WHERE EmpresaId = $baseEmp
ON CONFLICT(RubroId, EmpresaId)
DO UPDATE SET
    CuentaContable = excluded.CuentaContable,
    NombreCuenta   = excluded.NombreCuenta;";
                    cmd.Parameters.AddWithValue("$nuevaEmp", nuevaEmpresaId);
                    cmd.Parameters.AddWithValue("$baseEmp", empresaBaseId);
                    cmd.ExecuteNonQuery();
                }

                // EmpresasChanged fires only after a successful commit, so listeners never see a
                // company that a rollback later removes.
                tx.Commit();
                EmpresasChanged?.Invoke();
                return nuevaEmpresaId;
            }
            catch
            {
                // Rethrowing after the rollback gives the caller the original exception with its
                // stack trace intact.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Brings GastosPersonales to its company-scoped shape. It creates the original table, adds
        /// columns older tables lack, rebuilds the table with the three-part key, then ensures a
        /// unique index. The order matters because the rebuild definition includes Turismo and
        /// EmpresaId.
        /// </summary>
        public static void EnsureGastosPersonalesTable()
        {
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS GastosPersonales(
    Anio INTEGER NOT NULL,
    CodigoTrabajador TEXT NOT NULL,
    Vivienda REAL NOT NULL DEFAULT 0,
    Salud REAL NOT NULL DEFAULT 0,
    Educacion REAL NOT NULL DEFAULT 0,
    Alimentacion REAL NOT NULL DEFAULT 0,
    Vestimenta REAL NOT NULL DEFAULT 0,
    Turismo REAL NOT NULL DEFAULT 0,
    EsCatastrofica INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (Anio, CodigoTrabajador)
);
";
            cmd.ExecuteNonQuery();

            // CREATE TABLE IF NOT EXISTS leaves an older table untouched, so columns added later
            // must be added separately; EmpresaId defaults to 0 for existing rows.
            AddColumnIfNotExists(cn, "GastosPersonales", "Turismo", "REAL", "0");
            AddColumnIfNotExists(cn, "GastosPersonales", "EmpresaId", "INTEGER", "0");
            // The key (Anio, CodigoTrabajador) would let one company's worker block the same code
            // in every other company.
            RehacerConPkEmpresa(cn, "GastosPersonales", @"
    EmpresaId INTEGER NOT NULL DEFAULT 0,
    Anio INTEGER NOT NULL,
    CodigoTrabajador TEXT NOT NULL,
    Vivienda REAL NOT NULL DEFAULT 0,
    Salud REAL NOT NULL DEFAULT 0,
    Educacion REAL NOT NULL DEFAULT 0,
    Alimentacion REAL NOT NULL DEFAULT 0,
    Vestimenta REAL NOT NULL DEFAULT 0,
    Turismo REAL NOT NULL DEFAULT 0,
    EsCatastrofica INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (EmpresaId, Anio, CodigoTrabajador)");

            // SaveGastosPersonales' ON CONFLICT(EmpresaId, Anio, CodigoTrabajador) needs a unique
            // constraint on exactly these columns, and this index provides one.
            cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS UX_GP_Emp_Anio_Cod ON GastosPersonales(EmpresaId, Anio, CodigoTrabajador);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks up one worker's yearly expenses for the current company. When no row exists, the
        /// returned model carries only Anio and the trimmed code, and every other field keeps the
        /// model's own defaults.
        /// </summary>
        public static GastosPersonalesModel GetGastosPersonales(int anio, string codigoTrabajador)
        {
            // The company is read once at the start, so the lookup uses the company that was
            // current when the call began.
            int empId = EmpresaActualId;

            var gp = new GastosPersonalesModel { Anio = anio, CodigoTrabajador = (codigoTrabajador ?? "").Trim() };

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT Vivienda, Salud, Educacion, Alimentacion, Vestimenta, Turismo, EsCatastrofica
FROM GastosPersonales
WHERE EmpresaId = $emp AND Anio = $anio AND CodigoTrabajador = $cod;
";
            cmd.Parameters.AddWithValue("$emp", empId);
            cmd.Parameters.AddWithValue("$anio", anio);
            // The trimmed code is both stored on the result and used in the query, matching how
            // SaveGastosPersonales trims before writing.
            cmd.Parameters.AddWithValue("$cod", gp.CodigoTrabajador);

            using var r = cmd.ExecuteReader();
            if (!r.Read()) return gp;

            // REAL columns come back as double and are cast to decimal, so fractional cents carry
            // the usual binary rounding of a double. NULL reads as 0.
            gp.Vivienda = r.IsDBNull(0) ? 0m : (decimal)r.GetDouble(0);
            gp.Salud = r.IsDBNull(1) ? 0m : (decimal)r.GetDouble(1);
            gp.Educacion = r.IsDBNull(2) ? 0m : (decimal)r.GetDouble(2);
            gp.Alimentacion = r.IsDBNull(3) ? 0m : (decimal)r.GetDouble(3);
            gp.Vestimenta = r.IsDBNull(4) ? 0m : (decimal)r.GetDouble(4);
            gp.Turismo = r.IsDBNull(5) ? 0m : (decimal)r.GetDouble(5);
            // Only a stored 1 means catastrophic; NULL, 0 and any other number read as false.
            gp.EsCatastrofica = !r.IsDBNull(6) && r.GetInt32(6) == 1;

            return gp;
        }

        /// <summary>
        /// Upserts one worker's yearly expenses under the current company: a new key is inserted,
        /// and an existing one has all six amounts and the flag overwritten.
        /// </summary>
        public static void SaveGastosPersonales(GastosPersonalesModel gp)
        {
            int empId = EmpresaActualId;

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO GastosPersonales(
    EmpresaId,
    Anio, CodigoTrabajador,
    Vivienda, Salud, Educacion, Alimentacion, Vestimenta, Turismo,
    EsCatastrofica
)
VALUES(
    $emp,
    $anio, $cod,
    $viv, $sal, $edu, $ali, $ves, $tur,
    $cat
)
ON CONFLICT(EmpresaId, Anio, CodigoTrabajador) DO UPDATE SET
    Vivienda = excluded.Vivienda,
    Salud = excluded.Salud,
    Educacion = excluded.Educacion,
    Alimentacion = excluded.Alimentacion,
    Vestimenta = excluded.Vestimenta,
    Turismo = excluded.Turismo,
    EsCatastrofica = excluded.EsCatastrofica;
";
            cmd.Parameters.AddWithValue("$emp", empId);
            cmd.Parameters.AddWithValue("$anio", gp.Anio);
            // The code is trimmed the same way GetGastosPersonales trims it, so a code with stray
            // spaces still finds the row it saved.
            cmd.Parameters.AddWithValue("$cod", (gp.CodigoTrabajador ?? "").Trim());
            cmd.Parameters.AddWithValue("$viv", gp.Vivienda);
            cmd.Parameters.AddWithValue("$sal", gp.Salud);
            cmd.Parameters.AddWithValue("$edu", gp.Educacion);
            cmd.Parameters.AddWithValue("$ali", gp.Alimentacion);
            cmd.Parameters.AddWithValue("$ves", gp.Vestimenta);
            cmd.Parameters.AddWithValue("$tur", gp.Turismo);
            cmd.Parameters.AddWithValue("$cat", gp.EsCatastrofica ? 1 : 0);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds the six expense categories for the worker under the current company; the
        /// catastrophic flag is not part of the sum. For example 1000 + 500 + 0 + 300 + 0 + 0 gives
        /// 1800.
        /// </summary>
        public static decimal GetGastosPersonalesTotal(int anio, EmpleadoModel emp)
        {
            var gp = GetGastosPersonales(anio, emp.CodigoTrabajador);
            return gp.Vivienda + gp.Salud + gp.Educacion + gp.Alimentacion + gp.Vestimenta + gp.Turismo;
        }

        /// <summary>
        /// Performs its own database read, separate from GetGastosPersonalesTotal, so callers
        /// needing both values query twice.
        /// </summary>
        public static bool GetGastosPersonalesCatastrofica(int anio, EmpleadoModel emp)
        {
            var gp = GetGastosPersonales(anio, emp.CodigoTrabajador);
            return gp.EsCatastrofica;
        }

        /// <summary>
        /// Values one month of overtime for a worker. Blank cedula or period, a non-positive
        /// salary, an unparsable period or a month with no records all return 0. Otherwise hours
        /// are summed for the category picked from the rubro name and priced at salary / 240 times
        /// the factor. For example, salary 480 gives 2 per hour, and 10 supplementary hours at 50%
        /// give 10 × 2 × 1.5 = 30.
        /// </summary>
        public static decimal GetValorHorasExtrasMensual(string cedula,
                                                         string periodo,
                                                         decimal sueldoMensual,
                                                         string rubroNombre)
        {
            if (string.IsNullOrWhiteSpace(cedula)) return 0m;
            if (string.IsNullOrWhiteSpace(periodo)) return 0m;
            if (sueldoMensual <= 0m) return 0m;

            // periodo must be in yyyy-MM form; adding "-01" and parsing exactly rejects anything
            // else, such as a full date or a slash-separated month.
            if (!DateTime.TryParseExact(periodo + "-01", "yyyy-MM-dd",
                                        CultureInfo.InvariantCulture,
                                        DateTimeStyles.None,
                                        out var first))
            {
                return 0m;
            }

            // DaysInMonth gives the true last day, for example 29 for February in a leap year, so
            // the whole month is included.
            var last = new DateTime(first.Year, first.Month, DateTime.DaysInMonth(first.Year, first.Month));

            var lista = GetHorasDiarias(cedula.Trim(), first, last);
            if (lista == null || lista.Count == 0)
                return 0m;

            // valor por hora: sueldoMensual / 240
            decimal valorHora = sueldoMensual / 240m;

            // porcentaje a partir del nombre del rubro
            int pct = DetectarPorcentajeHoras(rubroNombre);

            // Only one hour category is summed for each call, chosen by pct, so a month with both
            // 50% and 100% hours needs one call per rubro.
            decimal horasTotales = 0m;
            if (pct == 50)
            {
                foreach (var h in lista)
                    horasTotales += h.HorasSuplementarias;
            }
            else if (pct == 100)
            {
                foreach (var h in lista)
                    horasTotales += h.HorasExtraordinarias;
            }
            else if (pct == 25)
            {
                // The stored day keeps no night hours, so the Control de horas row works them out
                // (19:00 to 06:00) from the day's own times, as the screen shows them.
                foreach (var h in lista)
                    horasTotales += new ViewModels.DiaSemanaRow(CultureInfo.InvariantCulture)
                    {
                        Fecha = h.Fecha, Entrada = h.Entrada ?? "", Salida = h.Salida ?? "",
                        AlmuerzoSalida = h.AlmuerzoSalida ?? "", AlmuerzoIngreso = h.AlmuerzoIngreso ?? ""
                    }.HorasNocturnas;
            }

            // DetectarPorcentajeHoras returns only 25, 100 or 50, so the factor is 1.25, 2.0 or
            // 1.5.
            decimal factor = pct switch
            {
                50 => 1.5m,
                25 => 1.25m,
                100 => 2.0m,
                _ => 2.0m
            };

            // Rounding to two decimals is applied once to the monthly total, not to each day.
            decimal total = horasTotales * valorHora * factor;
            return Math.Round(total, 2);
        }

        /// <summary>
        /// The rate is chosen by substring, and "25" is tested before "100". A name such as "Horas
        /// extras 100%" gives 100, and any name containing "25" gives 25. Null, empty or other
        /// names fall to 50.
        /// </summary>
        public static int DetectarPorcentajeHoras(string rubroNombre)
        {
            var n = (rubroNombre ?? "").ToUpperInvariant();

            if (n.Contains("25")) return 25;
            if (n.Contains("100")) return 100;

            return 50; // por defecto 50 %
        }

        /// <summary>
        /// Creates the table first and then patches the columns, because an existing older table is
        /// skipped by CREATE TABLE IF NOT EXISTS and may lack the later columns.
        /// </summary>
        public static void EnsureHorasDiarias()
        {
            EnsureHorasDiariasTable();
            EnsureHorasDiariasColumns();
        }

        private static void EnsureHorasDiariasTable()
        {
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            // The unique index on (Cedula, Fecha) allows one record per worker per day and is what
            // UpsertHoraDiaria's ON CONFLICT target relies on.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS HorasDiarias(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Cedula TEXT NOT NULL,
    Fecha TEXT NOT NULL,

    Jornada INTEGER NOT NULL DEFAULT 0,

    Entrada TEXT,
    Salida TEXT,

    AlmuerzoSalida TEXT,
    AlmuerzoIngreso TEXT,

    Horas REAL NOT NULL DEFAULT 0,
    Observacion TEXT
);

CREATE UNIQUE INDEX IF NOT EXISTS UX_HorasDiarias_Cedula_Fecha
ON HorasDiarias(Cedula, Fecha);
";
            cmd.ExecuteNonQuery();
        }

        private static void EnsureHorasDiariasColumns()
        {
            var cn = GetConnection();

            bool HasCol(string col)
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "PRAGMA table_info(HorasDiarias);";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var name = r.GetString(1);
                    if (string.Equals(name, col, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }

            void AddCol(string sql)
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }

            try
            {
                cn.Open();

                // Each missing column is added on its own. An added NOT NULL column needs a
                // DEFAULT so that SQLite can fill rows that already exist.
                if (!HasCol("Jornada"))
                    AddCol("ALTER TABLE HorasDiarias ADD COLUMN Jornada INTEGER NOT NULL DEFAULT 0;");

                if (!HasCol("AlmuerzoSalida"))
                    AddCol("ALTER TABLE HorasDiarias ADD COLUMN AlmuerzoSalida TEXT;");

                if (!HasCol("AlmuerzoIngreso"))
                    AddCol("ALTER TABLE HorasDiarias ADD COLUMN AlmuerzoIngreso TEXT;");

                if (!HasCol("Horas"))
                    AddCol("ALTER TABLE HorasDiarias ADD COLUMN Horas REAL NOT NULL DEFAULT 0;");

                if (!HasCol("Observacion"))
                    AddCol("ALTER TABLE HorasDiarias ADD COLUMN Observacion TEXT;");
            }
            finally
            {
                cn?.Dispose();
            }
        }

        /// <summary>
        /// Returns the worker's records between desde and hasta inclusive, in date order. Dates are
        /// stored as yyyy-MM-dd text, so text comparison orders them like dates.
        /// </summary>
        public static List<HoraDiariaModel> GetHorasDiarias(string cedula, DateTime desde, DateTime hasta)
        {
            var lista = new List<HoraDiariaModel>();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT Id, Cedula, Fecha, Jornada, Entrada, Salida, AlmuerzoSalida, AlmuerzoIngreso, Horas, Observacion
FROM HorasDiarias
WHERE Cedula = $cedula
  AND Fecha >= $desde
  AND Fecha <= $hasta
ORDER BY Fecha ASC;
";
            cmd.Parameters.AddWithValue("$cedula", (cedula ?? "").Trim());
            // Only the date part is bound, so any time of day on desde or hasta is ignored and
            // both end days are fully included.
            cmd.Parameters.AddWithValue("$desde", desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$hasta", hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // ParseExact throws on any stored Fecha not written as yyyy-MM-dd, which ends the
                // whole read.
                var fechaStr = r.GetString(2);

                // The stored Horas column is selected but not mapped; totals come from Recalcular,
                // which rebuilds them from the jornada and the times.
                var h = new HoraDiariaModel
                {
                    Id = r.GetInt64(0),
                    Cedula = r.GetString(1),
                    Fecha = DateTime.ParseExact(fechaStr, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Jornada = r.IsDBNull(3) ? default : (TipoJornada)r.GetInt32(3),
                    Entrada = r.IsDBNull(4) ? "" : r.GetString(4),
                    Salida = r.IsDBNull(5) ? "" : r.GetString(5),
                    AlmuerzoSalida = r.IsDBNull(6) ? "" : r.GetString(6),
                    AlmuerzoIngreso = r.IsDBNull(7) ? "" : r.GetString(7),
                    Observacion = r.IsDBNull(9) ? null : r.GetString(9)
                };

                // Recalcular según jornada + tiempos
                h.Recalcular();

                lista.Add(h);
            }

            return lista;
        }

        /// <summary>
        /// Saves one day's record, inserting or replacing by (Cedula, Fecha), and returns its row
        /// id. Recalcular runs first so that the stored Horas matches the times being written.
        /// </summary>
        public static long UpsertHoraDiaria(HoraDiariaModel h)
        {
            h.Recalcular();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            // The trailing SELECT supplies the row's Id whether the row was inserted or updated;
            // last_insert_rowid would not give it after an update.
            cmd.CommandText = @"
INSERT INTO HorasDiarias
    (Cedula, Fecha, Jornada, Entrada, Salida, AlmuerzoSalida, AlmuerzoIngreso, Horas, Observacion)
VALUES
    ($cedula, $fecha, $jor, $entrada, $salida, $almS, $almI, $horas, $obs)
ON CONFLICT(Cedula, Fecha) DO UPDATE SET
    Jornada = excluded.Jornada,
    Entrada = excluded.Entrada,
    Salida = excluded.Salida,
    AlmuerzoSalida = excluded.AlmuerzoSalida,
    AlmuerzoIngreso = excluded.AlmuerzoIngreso,
    Horas = excluded.Horas,
    Observacion = excluded.Observacion;

SELECT Id
FROM HorasDiarias
WHERE Cedula = $cedula AND Fecha = $fecha;
";
            cmd.Parameters.AddWithValue("$cedula", (h.Cedula ?? "").Trim());
            cmd.Parameters.AddWithValue("$fecha", h.Fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$jor", (int)h.Jornada);
            cmd.Parameters.AddWithValue("$entrada", h.Entrada ?? "");
            cmd.Parameters.AddWithValue("$salida", h.Salida ?? "");
            cmd.Parameters.AddWithValue("$almS", h.AlmuerzoSalida ?? "");
            cmd.Parameters.AddWithValue("$almI", h.AlmuerzoIngreso ?? "");
            // The decimal total is stored as double to match the REAL column.
            cmd.Parameters.AddWithValue("$horas", (double)h.HorasTotales);
            // A null observation is stored as SQL NULL, while null times are stored as empty
            // strings; GetHorasDiarias reads both back the same way.
            cmd.Parameters.AddWithValue("$obs", (object?)h.Observacion ?? DBNull.Value);

            var idObj = cmd.ExecuteScalar();
            return (long)idObj;
        }

        /// <summary>
        /// Deletes the single record for this worker and date; a date with no record is a no-op.
        /// Only the date part of fecha is used.
        /// </summary>
        public static void DeleteHoraDiaria(string cedula, DateTime fecha)
        {
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = "DELETE FROM HorasDiarias WHERE Cedula = $cedula AND Fecha = $fecha;";
            cmd.Parameters.AddWithValue("$cedula", (cedula ?? "").Trim());
            cmd.Parameters.AddWithValue("$fecha", fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }
}
