/*
 * Part of the static Db class that keeps payroll data in a local SQLite file and mirrors it into
 * in-memory lists for the UI. Initialize creates the base tables, upgrades older databases in
 * place by adding missing columns and rebuilding tables, and then loads the Empleados, Rubros and
 * Asientos lists for the company in EmpresaActualId. Each write method opens its own connection,
 * filters rows by that company, and then reloads the affected list. Each reload raises its change
 * event, so subscribed views redraw after every edit. The schema helpers check before they act, so
 * repeated start-ups skip work that is already done.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ROLPAGOS360.Models;
using System.Windows;
using System.Text.Json;

namespace ROLPAGOS360.Data
{
    public static partial class Db
    {

        /// <summary>
        /// Edits only the descriptive fields of one accounting entry; Debe, Haber, Fecha and
        /// Periodo are left as they are.
        /// </summary>
        public static void UpdateAsientoEditable(int id, string cuenta, string nombreCuenta, string referencia)
        {
            using var cn = GetConnection();
            cn.Open();

            // multi empresa: asegurar columna (por si es BD vieja)
            EnsureMultiEmpresa(cn);
            // The WHERE clause below reads EmpresaId, so an older table without that column would
            // fail with "no such column"; the added default 0 turns existing entries into shared
            // rows.
            AddColumnIfNotExists(cn, "AsientosContables", "EmpresaId", "INTEGER", "0");

            // With no company selected, edits fall back to company 1. A shared row (EmpresaId 0
            // or NULL), which GetAsientos lists for every company, matches whichever is in use.
            int emp = (EmpresaActualId <= 0) ? 1 : EmpresaActualId;

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
UPDATE AsientosContables
SET
    Cuenta = $cuenta,
    NombreCuenta = $nombreCuenta,
    Referencia = $referencia
WHERE Id = $id
  AND (IFNULL(EmpresaId, 0) = $emp OR IFNULL(EmpresaId, 0) = 0);
";

            // Null inputs become empty strings and every text is trimmed, e.g. " 1.1.01 " is
            // stored as "1.1.01".
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$cuenta", (cuenta ?? "").Trim());
            cmd.Parameters.AddWithValue("$nombreCuenta", (nombreCuenta ?? "").Trim());
            cmd.Parameters.AddWithValue("$referencia", (referencia ?? "").Trim());
            cmd.Parameters.AddWithValue("$emp", emp);

            // When the id belongs to another company, zero rows change and no error is raised; the
            // reload below still runs.
            cmd.ExecuteNonQuery();

            // refrescar tabla y listo
            RaiseAsientosChanged();
        }


        /// <summary>
        /// Read-only view of the database file path, used in the error dialog of RefreshEmpleados.
        /// </summary>
        public static string DbPath => DB_PATH;

        public static void MostrarRuta()
        {
            MessageBox.Show(DB_PATH);
        }

        // =========================
        // EVENTS
        // =========================
        public static event Action? EmpleadosChanged;
        /// <summary>
        /// Raised at the end of RefreshRubros, even when loading failed and the list is empty.
        /// </summary>
        public static event Action? RubrosChanged;
        /// <summary>
        /// Raised by RefreshAsientos and again by RaiseAsientosChanged, so after an edit through
        /// RaiseAsientosChanged subscribers run twice.
        /// </summary>
        public static event Action? AsientosChanged;

        // =========================
        // NORM
        // =========================
        public static string Norm(string s)
        {
            // Builds a comparison key: trim, invariant upper case, plain vowels and N for accented
            // ones, no dots or commas, single spaces. Example: " José  Peña, S.A. " gives "JOSE
            // PENA SA".
            s = (s ?? "").Trim().ToUpperInvariant();
            s = s.Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U").Replace("Ñ", "N");
            s = s.Replace(".", "").Replace(",", "");
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s;
        }

#nullable enable
        // =========================
        // CONNECTION
        // =========================
        public static SqliteConnection GetConnection()
        {
            // The folder is created on first use so SQLite can create the file in it; the
            // connection is returned closed, and callers open and dispose it.
            var folder = Path.GetDirectoryName(DB_PATH) ?? "";
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return new SqliteConnection("Data Source=" + DB_PATH);
        }

        internal static bool ColumnExists(SqliteConnection cn, string table, string column)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + table + ");";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var name = rd["name"]?.ToString();
                if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        internal static void AddColumnIfNotExists(SqliteConnection cn, string table, string column, string type, string defaultValue)
        {
            // SQLite's ADD COLUMN fails when the column already exists, so this check is what
            // makes the migration calls safe to repeat.
            if (ColumnExists(cn, table, column)) return;

            using var cmd = cn.CreateCommand();
            // A NOT NULL column added to a table with rows needs a non-null default, so
            // defaultValue must be an SQL literal such as "''" or "0"; existing rows take that
            // value.
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type} NOT NULL DEFAULT {defaultValue};";
            cmd.ExecuteNonQuery();
        }
        private static HashSet<string> GetTableColumns(SqliteConnection cn, string table)
        {
            // A case-insensitive set lets later Contains checks match names whatever their casing;
            // blank names are skipped.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + table + ");";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var name = rd["name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(name)) set.Add(name!);
            }
            return set;
        }

        /// <summary>
        /// Rebuilds a table whose primary key was created without EmpresaId, so that each company
        /// keeps its own rows: the new table takes the given columns and key, and every row is
        /// copied across. Once the key holds EmpresaId, later runs do nothing.
        /// </summary>
        private static void RehacerConPkEmpresa(SqliteConnection cn, string tabla, string definicion)
        {
            using var cmd = cn.CreateCommand();
            // pk greater than 0 marks a primary-key column, so a positive count means the rebuild
            // has already happened.
            cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($tabla) WHERE name = 'EmpresaId' AND pk > 0;";
            cmd.Parameters.AddWithValue("$tabla", tabla);
            if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) return;

            // Only columns of the old table are copied, and the same set gives both lists so the
            // INSERT and SELECT columns line up; each one must also exist in the new definition.
            var cols = string.Join(", ", GetTableColumns(cn, tabla));
            cmd.Parameters.Clear();
            cmd.CommandText = $@"
CREATE TABLE {tabla}_new({definicion});
INSERT INTO {tabla}_new({cols}) SELECT {cols} FROM {tabla};
DROP TABLE {tabla};
ALTER TABLE {tabla}_new RENAME TO {tabla};";
            // The four statements run in order within one command; the new table takes the old
            // name, so later calls find EmpresaId in the key and return at once.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rebuilds Empleados with an autoincrement Id when an older table lacks one; the old table
        /// is kept under the name Empleados_old.
        /// </summary>
        private static void EnsureEmpleadosHasId(SqliteConnection cn)
        {
            // Si ya existe Id, no hacemos nada
            if (ColumnExists(cn, "Empleados", "Id")) return;

            // Recrear tabla con Id y copiar datos (migración más robusta)
            // Solo se hace 1 vez (si se vuelve a ejecutar, detecta Id y no entra)
            using (var cmd = cn.CreateCommand())
            {
                // Because of IF NOT EXISTS, an Empleados_new left from an earlier run is reused.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Empleados_new (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  EmpresaId INTEGER NOT NULL DEFAULT 1,
  Cedula TEXT NOT NULL DEFAULT '',
  CodigoTrabajador TEXT NOT NULL DEFAULT '',
  Nombres TEXT NOT NULL DEFAULT '',
  Apellidos TEXT NOT NULL DEFAULT '',
  Departamento TEXT NOT NULL DEFAULT '',
  Cargo TEXT NOT NULL DEFAULT '',
  Correo TEXT NOT NULL DEFAULT '',
  Sueldo REAL NOT NULL DEFAULT 0,
  FechaIngreso TEXT NOT NULL DEFAULT '',
  PagaProvisionesMensual INTEGER NOT NULL DEFAULT 0,
  MensualizaDecimoTercero INTEGER NOT NULL DEFAULT 0,
  MensualizaDecimoCuarto INTEGER NOT NULL DEFAULT 0,
  MensualizaFondosReserva INTEGER NOT NULL DEFAULT 0,
  MensualizaDecimos INTEGER NOT NULL DEFAULT 0,
  CargasFamiliares INTEGER NOT NULL DEFAULT 0,
  Activo INTEGER NOT NULL DEFAULT 1
);";
                cmd.ExecuteNonQuery();
            }

            // Copiar solo columnas que existan en la tabla vieja
            // (si alguna falta, usamos el valor por defecto)
            // Nota: CodigoTrabajador no existía en la tabla anterior, por eso lo metemos con '' si falta.
            // Nota 2: EmpresaId puede venir o no (lo detectamos).
            var oldCols = GetTableColumns(cn, "Empleados");

            // Gives the SELECT expression for one column: a missing CodigoTrabajador yields "''",
            // while an existing Sueldo yields "IFNULL(Sueldo,0)", so NULLs also get the default.
            string Sel(string col, string defaultSql)
            {
                if (!oldCols.Contains(col)) return defaultSql;
                return $"IFNULL({col},{defaultSql})";
            }
            using (var copy = cn.CreateCommand())
            {
                copy.CommandText = $@"
INSERT INTO Empleados_new
(EmpresaId, Cedula, CodigoTrabajador, Nombres, Apellidos, Departamento, Cargo, Correo, Sueldo, FechaIngreso,
 PagaProvisionesMensual, MensualizaDecimoTercero, MensualizaDecimoCuarto, MensualizaFondosReserva, MensualizaDecimos,
 CargasFamiliares, Activo)
SELECT
  {Sel("EmpresaId", "1")},
  {Sel("Cedula", "''")},
  {Sel("CodigoTrabajador", "''")},
  {Sel("Nombres", "''")},
  {Sel("Apellidos", "''")},
  {Sel("Departamento", "''")},
  {Sel("Cargo", "''")},
  {Sel("Correo", "''")},
  {Sel("Sueldo", "0")},
  {Sel("FechaIngreso", "''")},
  {Sel("PagaProvisionesMensual", "0")},
  {Sel("MensualizaDecimoTercero", "0")},
  {Sel("MensualizaDecimoCuarto", "0")},
  {Sel("MensualizaFondosReserva", "0")},
  {Sel("MensualizaDecimos", "0")},
  {Sel("CargasFamiliares", "0")},
  {Sel("Activo", "1")}
FROM Empleados;
";
                // The old table has no Id, so each copied row gets a fresh autoincrement Id.
                copy.ExecuteNonQuery();
            }

            using (var swap = cn.CreateCommand())
            {
                // After the swap, a later run finds Id in Empleados and returns before creating
                // anything.
                swap.CommandText = @"
ALTER TABLE Empleados RENAME TO Empleados_old;
ALTER TABLE Empleados_new RENAME TO Empleados;
";
                swap.ExecuteNonQuery();
            }
        }

        // =========================
        // INIT / MIGRATION
        // =========================
        public static void Initialize()
        {
            // The order matters: the base tables are created, the columns are migrated, and only
            // then are the lists loaded.
            using var cn = GetConnection();
            cn.Open();
            EnsureUsuariosTable();
            // Multi empresa
            EnsureMultiEmpresa(cn);
            // Prestamos / Adelantos / Descuentos (por empleado y por mes)
            try { EnsurePrestamosTable(); } catch { }
            try { EnsurePrestamosPeriodoColumn(); } catch { }

            using var cmd = cn.CreateCommand();

            // These CREATE statements only act on a new database; the short Empleados definition
            // is filled out by the AddColumnIfNotExists calls below. On a new database Id already
            // exists, so EnsureEmpleadosHasId returns at once.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Empleados (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  EmpresaId INTEGER NOT NULL DEFAULT 1,
  Cedula TEXT NOT NULL DEFAULT '',
  Activo INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Rubros (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  Nombre TEXT NOT NULL DEFAULT '',
  Tipo TEXT NOT NULL DEFAULT 'INGRESO',
  Valor REAL NOT NULL DEFAULT 0,
  EsPorcentaje INTEGER NOT NULL DEFAULT 0,
  Variable INTEGER NOT NULL DEFAULT 0,
  Activo INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS AsientosContables (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  Periodo TEXT NOT NULL DEFAULT '',
  Fecha TEXT NOT NULL DEFAULT '',
  Tipo TEXT NOT NULL DEFAULT '',
  Cuenta TEXT NOT NULL DEFAULT '',
  NombreCuenta TEXT NOT NULL DEFAULT '',
  Debe REAL NOT NULL DEFAULT 0,
  Haber REAL NOT NULL DEFAULT 0,
  Referencia TEXT NOT NULL DEFAULT ''
);
";
            cmd.ExecuteNonQuery();

            // Migraciones seguras (en orden)
            try { EnsureEmpleadosHasId(cn); } catch { } // recrea si NO existe Id
            // Each call does nothing when the column exists; otherwise its default fills existing
            // rows, so older employees land in company 1.
            AddColumnIfNotExists(cn, "Empleados", "EmpresaId", "INTEGER", "1");
            AddColumnIfNotExists(cn, "Empleados", "CodigoTrabajador", "TEXT", "''");
            AddColumnIfNotExists(cn, "Empleados", "Nombres", "TEXT", "''");
            AddColumnIfNotExists(cn, "Empleados", "Apellidos", "TEXT", "''");
            AddColumnIfNotExists(cn, "Empleados", "Departamento", "TEXT", "''");
            AddColumnIfNotExists(cn, "Empleados", "Cargo", "TEXT", "''");
            AddColumnIfNotExists(cn, "Empleados", "Correo", "TEXT", "''");
            AddColumnIfNotExists(cn, "Empleados", "Sueldo", "REAL", "0");
            AddColumnIfNotExists(cn, "Empleados", "FechaIngreso", "TEXT", "''");

            // The flags are stored as integers 0 or 1.
            AddColumnIfNotExists(cn, "Empleados", "PagaProvisionesMensual", "INTEGER", "0");
            AddColumnIfNotExists(cn, "Empleados", "MensualizaDecimoTercero", "INTEGER", "0");
            AddColumnIfNotExists(cn, "Empleados", "MensualizaDecimoCuarto", "INTEGER", "0");
            AddColumnIfNotExists(cn, "Empleados", "MensualizaFondosReserva", "INTEGER", "0");
            AddColumnIfNotExists(cn, "Empleados", "MensualizaDecimos", "INTEGER", "0");
            AddColumnIfNotExists(cn, "Empleados", "CargasFamiliares", "INTEGER", "0");

            try
            {
                using var fix = cn.CreateCommand();
                // Employees with EmpresaId NULL or 0 are moved to company 1; for accounting
                // entries, by contrast, the value 0 is kept.
                fix.CommandText = "UPDATE Empleados SET EmpresaId = 1 WHERE IFNULL(EmpresaId,0) = 0;";
                fix.ExecuteNonQuery();
            }
            catch { }

            try
            {
                // Entries default to EmpresaId 0; RefreshAsientos lists only rows equal to
                // EmpresaActualId, so entries with 0 show there only while that id is 0.
                AddColumnIfNotExists(cn, "AsientosContables", "Tipo", "TEXT", "''");
                AddColumnIfNotExists(cn, "AsientosContables", "NombreCuenta", "TEXT", "''");
                AddColumnIfNotExists(cn, "AsientosContables", "Referencia", "TEXT", "''");
                AddColumnIfNotExists(cn, "AsientosContables", "EmpresaId", "INTEGER", "0");
            }
            catch { }

            try { EnsureGastosPersonalesTable(); } catch { }
            try { EnsureImpuestoRentaTables(); } catch { }
            try { EnsureRdepManualTables(); } catch { }
            try { EnsureRolDetallesInfra(cn); } catch { }

            // Carga en memoria
            RefreshEmpleados();
            RefreshRubros();
            RefreshAsientos();
        }

        // =========================
        // REFRESH
        // =========================
        public static void RefreshEmpleados()
        {
            // The list is cleared first, so if the query fails it stays empty or partly filled and
            // the event still fires.
            Empleados.Clear();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT 
  IFNULL(Id,0),
  IFNULL(Cedula,''),
  IFNULL(CodigoTrabajador,''),
  IFNULL(Nombres,''),
  IFNULL(Apellidos,''),
  IFNULL(Departamento,''),
  IFNULL(Cargo,''),
  IFNULL(Correo,''),
  IFNULL(Sueldo,0),
  IFNULL(FechaIngreso,''),
  IFNULL(PagaProvisionesMensual,0),
  IFNULL(MensualizaDecimoTercero,0),
  IFNULL(MensualizaDecimoCuarto,0),
  IFNULL(MensualizaFondosReserva,0),
  IFNULL(MensualizaDecimos,0),
  IFNULL(CargasFamiliares,0),
  IFNULL(Activo,1)
FROM Empleados
WHERE IFNULL(EmpresaId,0) = @emp
ORDER BY Apellidos, Nombres;
";
            // Only rows of the current company are loaded; an employee under another EmpresaId is
            // not visible.
            cmd.Parameters.AddWithValue("@emp", EmpresaActualId);

            try
            {
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    DateTime fi;
                    // Dates are stored as yyyy-MM-dd text; any other text, such as "15/03/2020" or
                    // "", becomes today's date, and UpdateEmpleado would then write that date
                    // back.
                    var fiStr = rd.IsDBNull(9) ? "" : rd.GetString(9);
                    if (!DateTime.TryParseExact(fiStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fi))
                        fi = DateTime.Today;
                    // The reader indexes follow the SELECT order, and IFNULL keeps GetString from
                    // meeting NULL. Only the value 1 maps to true; the Mensualiza fields stay
                    // integers.
                    var e = new EmpleadoModel
                    {
                        Id = Convert.ToInt32(rd.GetValue(0)),
                        Cedula = rd.GetString(1),
                        CodigoTrabajador = rd.GetString(2),
                        Nombres = rd.GetString(3),
                        Apellidos = rd.GetString(4),
                        Departamento = rd.GetString(5),
                        Cargo = rd.GetString(6),
                        Correo = rd.GetString(7),
                        Sueldo = Convert.ToDecimal(rd.GetValue(8)),
                        FechaIngreso = fi,
                        PagaProvisionesMensual = Convert.ToInt32(rd.GetValue(10)) == 1,
                        MensualizaDecimoTercero = Convert.ToInt32(rd.GetValue(11)),
                        MensualizaDecimoCuarto = Convert.ToInt32(rd.GetValue(12)),
                        MensualizaFondosReserva = Convert.ToInt32(rd.GetValue(13)),
                        MensualizaDecimos = Convert.ToInt32(rd.GetValue(14)),
                        CargasFamiliares = Convert.ToInt32(rd.GetValue(15)),
                        Activo = Convert.ToInt32(rd.GetValue(16)) == 1
                    };

                    Empleados.Add(e);
                }
            }
            catch (Exception ex)
            {
                // The dialog names the database path; the event below still fires after an error.
                MessageBox.Show("Error RefreshEmpleados: " + ex.Message + "\n\nDB: " + DbPath,
                    "DB", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            EmpleadosChanged?.Invoke();
        }

        public static void RefreshRubros()
        {
            Rubros.Clear();
            try
            {
                // Any exception is swallowed silently, leaving Rubros empty or partly filled.
                foreach (var r in GetRubros(true))
                    Rubros.Add(r);
            }
            catch { }

            RubrosChanged?.Invoke();
        }

        public static void RefreshAsientos()
        {
            Asientos.Clear();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            // Fecha is sorted as text, and Id breaks ties between rows with the same Fecha.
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
WHERE IFNULL(EmpresaId,0) = @emp
ORDER BY Fecha, Id;
";

            cmd.Parameters.AddWithValue("@emp", EmpresaActualId);

            try
            {
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    Asientos.Add(new AsientoContableModel
                    {
                        Id = Convert.ToInt32(rd.GetValue(0)),
                        Periodo = rd.GetString(1),
                        Fecha = rd.GetString(2),
                        Tipo = rd.GetString(3),
                        Cuenta = rd.GetString(4),
                        NombreCuenta = rd.GetString(5),
                        Debe = Convert.ToDecimal(rd.GetValue(6)),
                        Haber = Convert.ToDecimal(rd.GetValue(7)),
                        Referencia = rd.GetString(8),
                        Descripcion = rd.GetString(8)
                    });
                }
            }
            catch { }

            AsientosChanged?.Invoke();
        }

        public static void RaiseAsientosChanged()
        {
            RefreshAsientos();
            // RefreshAsientos has already raised this event, so it fires a second time here.
            AsientosChanged?.Invoke();
        }
        /// <summary>
        /// Keeps the last request so a view created after the event can still read it.
        /// </summary>
        public static string? LastIndividualCedula { get; private set; }
        public static string? LastIndividualPeriodo { get; private set; }

        public static event Action<string, string>? IndividualRequest;

        public static void RequestIndividual(string cedula, string periodo)
        {
            // Null becomes "" and both values are trimmed before they are stored and passed on.
            LastIndividualCedula = (cedula ?? "").Trim();
            LastIndividualPeriodo = (periodo ?? "").Trim();
            IndividualRequest?.Invoke(LastIndividualCedula, LastIndividualPeriodo);
        }

        /// <summary>
        /// A blank cedula returns false without a query; the lookup is limited to the current
        /// company, so a cedula used only by another company also returns false.
        /// </summary>
        public static bool ExisteEmpleado(string? cedula)
        {
            cedula = (cedula ?? "").Trim();
            if (cedula.Length == 0) return false;

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT 1 
FROM Empleados 
WHERE Cedula = $c 
  AND IFNULL(EmpresaId,0) = $emp
LIMIT 1;";
            cmd.Parameters.AddWithValue("$c", cedula);
            cmd.Parameters.AddWithValue("$emp", EmpresaActualId);

            // The query yields 1 when a row matches and null otherwise.
            var x = cmd.ExecuteScalar();
            return x != null && x != DBNull.Value;
        }

        /// <summary>
        /// Id is not supplied and Activo is not listed, so the table assigns the Id and Activo
        /// takes its default. If EmpresaActualId is 0, the row is stored with 0 until the next
        /// Initialize moves it to company 1.
        /// </summary>
        public static void InsertEmpleado(EmpleadoModel e)
        {
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();

            cmd.CommandText = @"
INSERT INTO Empleados
(
    EmpresaId,
    Cedula, CodigoTrabajador, Nombres, Apellidos, Departamento, Cargo, Correo,
    Sueldo, FechaIngreso, PagaProvisionesMensual,
    MensualizaDecimoTercero, MensualizaDecimoCuarto, MensualizaFondosReserva,
    MensualizaDecimos,
    CargasFamiliares
)
VALUES
(
    $emp,
    $cedula, $codigo, $nombres, $apellidos, $depto, $cargo, $correo,
    $sueldo, $fecha, $pagaProv,
    $m13, $m14, $mfr,
    $mdec,
    $cargas
);";

            cmd.Parameters.AddWithValue("$emp", EmpresaActualId);

            cmd.Parameters.AddWithValue("$cedula", (e.Cedula ?? "").Trim());
            cmd.Parameters.AddWithValue("$codigo", (e.CodigoTrabajador ?? "").Trim());
            cmd.Parameters.AddWithValue("$nombres", (e.Nombres ?? "").Trim());
            cmd.Parameters.AddWithValue("$apellidos", (e.Apellidos ?? "").Trim());
            cmd.Parameters.AddWithValue("$depto", (e.Departamento ?? "").Trim());
            cmd.Parameters.AddWithValue("$cargo", (e.Cargo ?? "").Trim());
            cmd.Parameters.AddWithValue("$correo", (e.Correo ?? "").Trim());

            // Sueldo is rounded to two decimals with .NET's default to-even rule, then stored as
            // REAL; for example 1234.565 becomes 1234.56.
            cmd.Parameters.AddWithValue("$sueldo", (double)Math.Round(e.Sueldo, 2));
            // This is the same format RefreshEmpleados parses when it reads the date back.
            cmd.Parameters.AddWithValue("$fecha", e.FechaIngreso.ToString("yyyy-MM-dd"));

            cmd.Parameters.AddWithValue("$pagaProv", e.PagaProvisionesMensual ? 1 : 0);
            // Only exactly 1 is stored as 1; any other value, such as 2, is stored as 0.
            cmd.Parameters.AddWithValue("$m13", e.MensualizaDecimoTercero == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("$m14", e.MensualizaDecimoCuarto == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("$mfr", e.MensualizaFondosReserva == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("$mdec", e.MensualizaDecimos == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("$cargas", e.CargasFamiliares);

            cmd.ExecuteNonQuery();

            RefreshEmpleados();
        }


        /// <summary>
        /// The new cedula is also used as the lookup key, so changing the cedula through this
        /// overload matches no row.
        /// </summary>
        public static void UpdateEmpleado(EmpleadoModel e)
        {
            // Mantiene compatibilidad: si no te dan "original", actualiza por cedula actual asignada en e.Cedula
            UpdateEmpleado(e, e.Cedula);
        }

        /// <summary>
        /// The row is found by its original cedula so the cedula itself can change. Activo and
        /// EmpresaId are not touched, every matching row in the company is updated, and when
        /// nothing matches nothing changes and no error is raised.
        /// </summary>
        public static void UpdateEmpleado(EmpleadoModel e, string? cedulaOriginal)
        {
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();


            cmd.CommandText = @"
UPDATE Empleados SET
    Cedula = $cedulaNueva,
    CodigoTrabajador = $codigo,
    Nombres = $nombres,
    Apellidos = $apellidos,
    Departamento = $depto,
    Cargo = $cargo,
    Correo = $correo,
    Sueldo = $sueldo,
    FechaIngreso = $fecha,
    PagaProvisionesMensual = $pagaProv,
    MensualizaDecimoTercero = $m13,
    MensualizaDecimoCuarto  = $m14,
    MensualizaFondosReserva = $mfr,
    MensualizaDecimos = $mdec,
    CargasFamiliares = $cargas
WHERE Cedula = $cedulaOriginal
  AND IFNULL(EmpresaId,0) = $emp;";

            cmd.Parameters.AddWithValue("$cedulaNueva", (e.Cedula ?? "").Trim());
            cmd.Parameters.AddWithValue("$cedulaOriginal", (cedulaOriginal ?? "").Trim());
            cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
            cmd.Parameters.AddWithValue("$codigo", (e.CodigoTrabajador ?? "").Trim());
            cmd.Parameters.AddWithValue("$nombres", (e.Nombres ?? "").Trim());
            cmd.Parameters.AddWithValue("$apellidos", (e.Apellidos ?? "").Trim());
            cmd.Parameters.AddWithValue("$depto", (e.Departamento ?? "").Trim());
            cmd.Parameters.AddWithValue("$cargo", (e.Cargo ?? "").Trim());
            cmd.Parameters.AddWithValue("$correo", (e.Correo ?? "").Trim());

            cmd.Parameters.AddWithValue("$sueldo", (double)Math.Round(e.Sueldo, 2));
            cmd.Parameters.AddWithValue("$fecha", e.FechaIngreso.ToString("yyyy-MM-dd"));

            cmd.Parameters.AddWithValue("$pagaProv", e.PagaProvisionesMensual ? 1 : 0);
            cmd.Parameters.AddWithValue("$m13", e.MensualizaDecimoTercero == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("$m14", e.MensualizaDecimoCuarto == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("$mfr", e.MensualizaFondosReserva == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("$mdec", e.MensualizaDecimos == 1 ? 1 : 0);
            cmd.Parameters.AddWithValue("$cargas", e.CargasFamiliares);

            cmd.ExecuteNonQuery();

            RefreshEmpleados();
        }
        /// <summary>
        /// Removes every row of the current company with this cedula; other companies keep theirs,
        /// and a blank cedula does nothing.
        /// </summary>
        public static void DeleteEmpleado(string cedula)
        {
            cedula = (cedula ?? "").Trim();
            if (cedula.Length == 0) return;

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
DELETE FROM Empleados 
WHERE Cedula = $c
  AND IFNULL(EmpresaId,0) = $emp;";
            cmd.Parameters.AddWithValue("$c", cedula);
            cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
            cmd.ExecuteNonQuery();

            RefreshEmpleados();
        }

        public static event Action? EmpresasChanged;
        /// <summary>
        /// Creates the company table and seeds one row when it is empty; on a new table that row
        /// gets Id 1, the company the fallbacks and migrations above use.
        /// </summary>
        internal static void EnsureEmpresasTable()
        {
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();

            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Empresas(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RazonSocial TEXT,
    NombreComercial TEXT,
    Ruc TEXT,
    Direccion TEXT,
    Activo INTEGER DEFAULT 1
);";
            cmd.ExecuteNonQuery();

            // Migración: asegurar columna NombreComercial en DBs viejas
            AddColumnIfNotExists(cn, "Empresas", "NombreComercial", "TEXT", "''");

            // insertar empresa default si no existe
            cmd.CommandText = @"SELECT COUNT(1) FROM Empresas;";
            // COUNT always returns a number; the ?? 0 only guards the conversion.
            var total = Convert.ToInt32((cmd.ExecuteScalar() ?? 0));

            if (total == 0)
            {
                cmd.CommandText = @"
INSERT INTO Empresas(RazonSocial,NombreComercial,Ruc,Direccion,Activo)
VALUES('EMPRESA 1','EMPRESA 1','','',1);";
                cmd.ExecuteNonQuery();
            }
        }

    }
}
