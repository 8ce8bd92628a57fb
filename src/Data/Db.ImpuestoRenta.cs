/*
 * Creates, migrates and reads the yearly income-tax tables and the company and loan tables, and
 * computes one employee's annual and monthly tax from them. Every query and insert is scoped by
 * the static EmpresaActualId, so each company keeps its own parameters, brackets and basket counts
 * per year. CalcularImpuestoRenta reads all three sets for a year, caps personal expenses, picks a
 * bracket, applies the rebates and returns the result that GetRetencionMensualIR divides by
 * twelve. EnsureMultiEmpresa loads EmpresaActualId from AppSettings, and PersistEmpresaActual
 * writes it back. Each method opens and disposes its own connection.
 */
using Microsoft.Data.Sqlite;
using ROLPAGOS360.Models;
using System;

namespace ROLPAGOS360.Data
{
    public static partial class Db
    {
        // ============================================================
        // IMPUESTO RENTA - AÑO COMPLETO (TABLAS + CRUD + CALCULO)
        // ============================================================
        internal static void EnsureImpuestoRentaTables()
        {
            // Safe to run on every start, since each CREATE uses IF NOT EXISTS. The UPDATEs below
            // use EmpresaActualId as it is at the moment of the call, so EnsureMultiEmpresa should
            // already have loaded the current company.
            using var cn = GetConnection();
            cn.Open();

            using (var cmd = cn.CreateCommand())
            {
                // Parameters hold one row per year, with the basket value and the two rebate
                // percentages. Brackets and basket counts are kept as child rows per year.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ImpuestoRentaParametros(
    Anio INTEGER PRIMARY KEY,
    Cfb REAL DEFAULT 0,
    RebajaGeneralPct REAL DEFAULT 0,
    RebajaCatastroPct REAL DEFAULT 0
);";
                cmd.ExecuteNonQuery();

                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ImpuestoRentaTramos(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Anio INTEGER NOT NULL,
    FraccionBasica REAL DEFAULT 0,
    ExcesoHasta REAL DEFAULT 0,
    ImpuestoFraccionBasica REAL DEFAULT 0,
    PorcentajeExcedente REAL DEFAULT 0
);";
                cmd.ExecuteNonQuery();

                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ImpuestoRentaRebajas(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Anio INTEGER NOT NULL,
    CargasFamiliares INTEGER NOT NULL,
    NumeroCanastas INTEGER DEFAULT 0
);";
                cmd.ExecuteNonQuery();

                // ============================================================
                // MULTI-EMPRESA (si por alguna razón no se migró aún)
                // ============================================================
                AddColumnIfNotExists(cn, "ImpuestoRentaParametros", "EmpresaId", "INTEGER", "0");
                AddColumnIfNotExists(cn, "ImpuestoRentaTramos", "EmpresaId", "INTEGER", "0");
                AddColumnIfNotExists(cn, "ImpuestoRentaRebajas", "EmpresaId", "INTEGER", "0");

                // Rows left with a NULL or 0 company, from before EmpresaId existed, are all given
                // to the current company. A later call made under another company does not move
                // them again, because they are no longer 0.
                using (var up = cn.CreateCommand())
                {
                    up.CommandText = @"
UPDATE ImpuestoRentaParametros
SET EmpresaId = $emp
WHERE IFNULL(EmpresaId,0) = 0;";
                    up.Parameters.AddWithValue("$emp", EmpresaActualId);
                    up.ExecuteNonQuery();
                }

                using (var up = cn.CreateCommand())
                {
                    up.CommandText = @"
UPDATE ImpuestoRentaTramos
SET EmpresaId = $emp
WHERE IFNULL(EmpresaId,0) = 0;";
                    up.Parameters.AddWithValue("$emp", EmpresaActualId);
                    up.ExecuteNonQuery();
                }

                using (var up = cn.CreateCommand())
                {
                    up.CommandText = @"
UPDATE ImpuestoRentaRebajas
SET EmpresaId = $emp
WHERE IFNULL(EmpresaId,0) = 0;";
                    up.Parameters.AddWithValue("$emp", EmpresaActualId);
                    up.ExecuteNonQuery();
                }

                // The table was created with Anio alone as its key, which lets one company's year
                // block every other company's.
                RehacerConPkEmpresa(cn, "ImpuestoRentaParametros", @"
    EmpresaId INTEGER NOT NULL DEFAULT 0,
    Anio INTEGER NOT NULL,
    Cfb REAL DEFAULT 0,
    RebajaGeneralPct REAL DEFAULT 0,
    RebajaCatastroPct REAL DEFAULT 0,
    PRIMARY KEY (EmpresaId, Anio)");

                // The plain indexes match the WHERE EmpresaId = $emp AND Anio = $anio filter that
                // every read and replace below uses.
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_IR_Param_Emp_Anio ON ImpuestoRentaParametros(EmpresaId, Anio);";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_IR_Tramos_Emp_Anio ON ImpuestoRentaTramos(EmpresaId, Anio);";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_IR_Rebajas_Emp_Anio ON ImpuestoRentaRebajas(EmpresaId, Anio);";
                cmd.ExecuteNonQuery();

                // Unique lógicos por año (por empresa)
                cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS UX_IR_Param_Emp_Anio ON ImpuestoRentaParametros(EmpresaId, Anio);";
                cmd.ExecuteNonQuery();

                // Allows one basket count per number of dependants per company and year. An insert
                // that repeats a dependant count fails on this index.
                cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS UX_IR_Rebaja_Emp_Anio_Cargas ON ImpuestoRentaRebajas(EmpresaId, Anio, CargasFamiliares);";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the stored row for the current company and year. If there is none it returns an
        /// all-zero model rather than null, so callers never need a null check.
        /// </summary>
        public static ImpuestoRentaParametroModel GetImpuestoRentaParametros(int anio)
        {
            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT Anio, IFNULL(Cfb,0), IFNULL(RebajaGeneralPct,0), IFNULL(RebajaCatastroPct,0)
FROM ImpuestoRentaParametros
WHERE EmpresaId = $emp AND Anio = $anio
LIMIT 1;";
            cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
            cmd.Parameters.AddWithValue("$anio", anio);

            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                return new ImpuestoRentaParametroModel
                {
                    Anio = rd.GetInt32(0),
                    Cfb = (decimal)rd.GetDouble(1),
                    RebajaGeneralPct = (decimal)rd.GetDouble(2),
                    RebajaCatastroPct = (decimal)rd.GetDouble(3)
                };
            }

            // With a zero Cfb, CalcularImpuestoRenta computes a personal-expense limit of 0 and
            // both rebates as 0.
            return new ImpuestoRentaParametroModel
            {
                Anio = anio,
                Cfb = 0m,
                RebajaGeneralPct = 0m,
                RebajaCatastroPct = 0m
            };
        }

        /// <summary>
        /// Upserts by trying an UPDATE first and inserting only when no row matched. Decimals are
        /// written as SQLite REAL (double) and read back as double, then cast to decimal.
        /// </summary>
        public static void SaveImpuestoRentaParametros(ImpuestoRentaParametroModel p)
        {
            using var cn = GetConnection();
            cn.Open();

            // update
            using (var up = cn.CreateCommand())
            {
                up.CommandText = @"
UPDATE ImpuestoRentaParametros
SET Cfb=$cfb, RebajaGeneralPct=$rg, RebajaCatastroPct=$rc
WHERE EmpresaId=$emp AND Anio=$anio;";
                up.Parameters.AddWithValue("$emp", EmpresaActualId);
                up.Parameters.AddWithValue("$anio", p.Anio);
                up.Parameters.AddWithValue("$cfb", (double)p.Cfb);
                up.Parameters.AddWithValue("$rg", (double)p.RebajaGeneralPct);
                up.Parameters.AddWithValue("$rc", (double)p.RebajaCatastroPct);

                // A row count above 0 means the year already existed for this company, so the
                // INSERT is skipped.
                if (up.ExecuteNonQuery() > 0) return;
            }

            // insert
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO ImpuestoRentaParametros(EmpresaId, Anio, Cfb, RebajaGeneralPct, RebajaCatastroPct)
VALUES($emp, $anio, $cfb, $rg, $rc);";
            cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
            cmd.Parameters.AddWithValue("$anio", p.Anio);
            cmd.Parameters.AddWithValue("$cfb", (double)p.Cfb);
            cmd.Parameters.AddWithValue("$rg", (double)p.RebajaGeneralPct);
            cmd.Parameters.AddWithValue("$rc", (double)p.RebajaCatastroPct);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Brackets come back sorted by FraccionBasica ascending, which the bracket search in
        /// CalcularImpuestoRenta relies on. An unknown year gives an empty list.
        /// </summary>
        public static System.Collections.Generic.List<ImpuestoRentaTramoModel> GetImpuestoRentaTramos(int anio)
        {
            var list = new System.Collections.Generic.List<ImpuestoRentaTramoModel>();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT Anio,
       IFNULL(FraccionBasica,0),
       IFNULL(ExcesoHasta,0),
       IFNULL(ImpuestoFraccionBasica,0),
       IFNULL(PorcentajeExcedente,0)
FROM ImpuestoRentaTramos
WHERE EmpresaId = $emp AND Anio = $anio
ORDER BY FraccionBasica ASC;";
            cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
            cmd.Parameters.AddWithValue("$anio", anio);

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                list.Add(new ImpuestoRentaTramoModel
                {
                    Anio = rd.GetInt32(0),
                    FraccionBasica = (decimal)rd.GetDouble(1),
                    ExcesoHasta = (decimal)rd.GetDouble(2),
                    ImpuestoFraccionBasica = (decimal)rd.GetDouble(3),
                    PorcentajeExcedente = (decimal)rd.GetDouble(4)
                });
            }

            return list;
        }

        /// <summary>
        /// Replaces the whole bracket set for a year. An empty list leaves the year with no
        /// brackets, and then no tax is computed.
        /// </summary>
        public static void ReplaceImpuestoRentaTramos(int anio, System.Collections.Generic.List<ImpuestoRentaTramoModel> tramos)
        {
            using var cn = GetConnection();
            cn.Open();

            // Both the delete and the inserts run in one transaction. If any insert throws, the
            // transaction is disposed without Commit and rolled back, so the old brackets stay in
            // place.
            using var tx = cn.BeginTransaction();

            using (var del = cn.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires every command on a connection with an open
                // transaction to be enlisted in it explicitly. Without this line ExecuteNonQuery
                // throws.
                del.Transaction = tx;
                del.CommandText = @"DELETE FROM ImpuestoRentaTramos WHERE EmpresaId = $emp AND Anio = $anio;";
                del.Parameters.AddWithValue("$emp", EmpresaActualId);
                del.Parameters.AddWithValue("$anio", anio);
                del.ExecuteNonQuery();
            }

            foreach (var t in tramos)
            {
                using var ins = cn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = @"
INSERT INTO ImpuestoRentaTramos(EmpresaId, Anio, FraccionBasica, ExcesoHasta, ImpuestoFraccionBasica, PorcentajeExcedente)
VALUES($emp, $anio, $fb, $eh, $ifb, $pe);";
                ins.Parameters.AddWithValue("$emp", EmpresaActualId);
                ins.Parameters.AddWithValue("$anio", anio);
                ins.Parameters.AddWithValue("$fb", (double)t.FraccionBasica);
                ins.Parameters.AddWithValue("$eh", (double)t.ExcesoHasta);
                ins.Parameters.AddWithValue("$ifb", (double)t.ImpuestoFraccionBasica);
                ins.Parameters.AddWithValue("$pe", (double)t.PorcentajeExcedente);
                ins.ExecuteNonQuery();
            }

            tx.Commit();
        }

        /// <summary>
        /// Basket counts come back ordered by dependant count for the current company and year.
        /// CalcularImpuestoRenta looks them up by exact count.
        /// </summary>
        public static System.Collections.Generic.List<ImpuestoRentaRebajaModel> GetImpuestoRentaRebajas(int anio)
        {
            var list = new System.Collections.Generic.List<ImpuestoRentaRebajaModel>();

            using var cn = GetConnection();
            cn.Open();

            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
SELECT Anio, CargasFamiliares, IFNULL(NumeroCanastas,0)
FROM ImpuestoRentaRebajas
WHERE EmpresaId = $emp AND Anio = $anio
ORDER BY CargasFamiliares ASC;";
            cmd.Parameters.AddWithValue("$emp", EmpresaActualId);
            cmd.Parameters.AddWithValue("$anio", anio);

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                list.Add(new ImpuestoRentaRebajaModel
                {
                    Anio = rd.GetInt32(0),
                    CargasFamiliares = rd.GetInt32(1),
                    NumeroCanastas = rd.GetInt32(2)
                });
            }

            return list;
        }

        /// <summary>
        /// Same delete-then-insert transaction pattern as the bracket replace. A failure on any
        /// row, such as a duplicate dependant count, rolls back the whole set.
        /// </summary>
        public static void ReplaceImpuestoRentaRebajas(int anio, System.Collections.Generic.List<ImpuestoRentaRebajaModel> rebajas)
        {
            using var cn = GetConnection();
            cn.Open();

            using var tx = cn.BeginTransaction();

            using (var del = cn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = @"DELETE FROM ImpuestoRentaRebajas WHERE EmpresaId = $emp AND Anio = $anio;";
                del.Parameters.AddWithValue("$emp", EmpresaActualId);
                del.Parameters.AddWithValue("$anio", anio);
                del.ExecuteNonQuery();
            }

            foreach (var r in rebajas)
            {
                // Dependants are clamped to 0..5 before saving. For example, rows for 7 and for 5
                // both become 5 and collide on the unique index, so the whole replace fails.
                int cargas = r.CargasFamiliares;
                if (cargas < 0) cargas = 0;
                if (cargas > 5) cargas = 5;

                int nCanastas = r.NumeroCanastas;
                if (nCanastas < 0) nCanastas = 0;

                using var ins = cn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = @"
INSERT INTO ImpuestoRentaRebajas(EmpresaId, Anio, CargasFamiliares, NumeroCanastas)
VALUES($emp, $anio, $c, $n);";
                ins.Parameters.AddWithValue("$emp", EmpresaActualId);
                ins.Parameters.AddWithValue("$anio", anio);
                ins.Parameters.AddWithValue("$c", cargas);
                ins.Parameters.AddWithValue("$n", nCanastas);
                ins.ExecuteNonQuery();
            }

            tx.Commit();
        }

        /// <summary>
        /// Annual figures come from the monthly salary times 12. Personal expenses are capped at
        /// Cfb times the basket count for the employee's dependants. Tax is computed from the
        /// bracket containing the taxable base, then the rebates are subtracted and the result is
        /// floored at 0.
        /// </summary>
        public static ImpuestoRentaResultado CalcularImpuestoRenta(int anio, EmpleadoModel emp)
        {
            var param = GetImpuestoRentaParametros(anio);
            var tramos = GetImpuestoRentaTramos(anio);
            var rebajas = GetImpuestoRentaRebajas(anio);

            // Orden defensivo
            tramos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(tramos, x => x.FraccionBasica));
            rebajas = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(rebajas, x => x.CargasFamiliares));

            // Only Sueldo is annualised. For example, 1000 a month gives 12000, and the 9.45%
            // contribution below gives 1134.
            decimal totalAnual = emp.Sueldo * 12m;

            // Aporte empleado 9.45%
            decimal aporteIess = System.Math.Round(totalAnual * 0.0945m, 2);

            // Gastos personales
            decimal gastosPersonalesTotal = GetGastosPersonalesTotal(anio, emp);

            // A negative count becomes 0 and is reported as such. Counts above 5 are kept for the
            // result but use the row for 5 when looking up baskets.
            int cargas = emp.CargasFamiliares;
            if (cargas < 0) cargas = 0;
            int cargasParaCanastas = cargas > 5 ? 5 : cargas;

            // If no row exists for that dependant count, nCanastas is 0. That makes the expense
            // limit and both rebates 0.
            var rebajaFila = System.Linq.Enumerable.FirstOrDefault(rebajas, r => r.CargasFamiliares == cargasParaCanastas);
            int nCanastas = rebajaFila != null ? rebajaFila.NumeroCanastas : 0;

            // For example, Cfb 800 and 7 baskets give a limit of 5600.
            decimal limiteGastosPersonales = param.Cfb * nCanastas;

            // Declared expenses above the limit are cut down to it. This capped value is the one
            // returned as GastosPersonalesTotal, not the declared total.
            decimal gastosPersonalesComputado = gastosPersonalesTotal;
            if (gastosPersonalesComputado > limiteGastosPersonales)
                gastosPersonalesComputado = limiteGastosPersonales;

            // If the contribution plus expenses exceed the annual salary, the base is floored at
            // 0. That base then lands in the lowest bracket, or in none if it starts above 0.
            decimal baseImponible = totalAnual - aporteIess - gastosPersonalesComputado;
            if (baseImponible < 0) baseImponible = 0;

            // Brackets are scanned from low to high and the first match wins. A base exactly on a
            // shared boundary, such as 11000 for 0–11000 and 11000–14000, takes the lower bracket
            // because both ends are inclusive.
            ImpuestoRentaTramoModel tramoSel = null;
            foreach (var t in tramos)
            {
                decimal fb = t.FraccionBasica;
                decimal eh = t.ExcesoHasta;

                // An ExcesoHasta of 0 or less marks an open-ended bracket. It is taken as soon as
                // the scan reaches it, since every lower bracket has already been rejected.
                if (eh <= 0)
                {
                    tramoSel = t;
                    break;
                }

                // For example, with brackets 0–11000 and 11000–14000 and a base of 12500, the
                // first fails and the second is chosen.
                if (baseImponible >= fb && baseImponible <= eh)
                {
                    tramoSel = t;
                    break;
                }
            }

            // A base above every bounded bracket, when there is no open-ended one, falls back to
            // the highest bracket.
            if (tramoSel == null && tramos.Count > 0)
                tramoSel = System.Linq.Enumerable.Last(tramos);

            // A base below the lowest FraccionBasica is in no bracket and pays no tax.
            if (tramos.Count > 0 && baseImponible < tramos[0].FraccionBasica)
                tramoSel = null;

            decimal impuestoCausado = 0m;
            string tramoUsado = "";

            if (tramoSel != null)
            {
                decimal fb = tramoSel.FraccionBasica;
                decimal ifb = tramoSel.ImpuestoFraccionBasica;
                decimal pct = tramoSel.PorcentajeExcedente;

                // Rates stored as fractions are turned into percentages, so 0.15 becomes 15.
                // Values of 1 or more are taken as already being percentages.
                if (pct > 0 && pct < 1m) pct = pct * 100m;

                // The excess is measured from the chosen bracket's FraccionBasica. It is floored
                // at 0, which can only matter if the fallback picked a bracket starting above the
                // base.
                decimal excedente = baseImponible - fb;
                if (excedente < 0) excedente = 0;

                // For example, a base of 20000 in a bracket with FB 15000, fixed tax 500 and 10%
                // gives 500 + 5000 × 0.10 = 1000.
                impuestoCausado = ifb + (excedente * (pct / 100m));
                impuestoCausado = System.Math.Round(impuestoCausado, 2);

                // This label is only for display, and the decimals are formatted with the current
                // culture. It stays empty when no bracket applied.
                tramoUsado = $"FB {fb} / % {pct}";
            }

            // The general rebate applies whether or not any tax was caused. For example, with Cfb
            // 800, 7 baskets and 18%, it is 1008.
            decimal rebajaGeneral = param.Cfb * nCanastas * (param.RebajaGeneralPct / 100m);
            decimal rebajaCatastro = 0m;

            // The catastrophic-expense rebate is added only when this flag is true for the
            // employee and year.
            bool esCatastrofica = GetGastosPersonalesCatastrofica(anio, emp);
            if (esCatastrofica)
                rebajaCatastro = param.Cfb * nCanastas * (param.RebajaCatastroPct / 100m);

            decimal rebajaAplicada = rebajaGeneral + rebajaCatastro;
            rebajaAplicada = System.Math.Round(rebajaAplicada, 2);

            // A rebate larger than the tax gives 0, never a negative amount to pay.
            decimal impuestoAPagar = impuestoCausado - rebajaAplicada;
            if (impuestoAPagar < 0) impuestoAPagar = 0;
            impuestoAPagar = System.Math.Round(impuestoAPagar, 2);

            return new ImpuestoRentaResultado
            {
                Anio = anio,
                CodigoTrabajador = emp.CodigoTrabajador,
                SueldoAnual = System.Math.Round(totalAnual, 2),
                GastosPersonalesTotal = System.Math.Round(gastosPersonalesComputado, 2),
                CargasFamiliares = cargas,

                BaseImponible = System.Math.Round(baseImponible, 2),
                ImpuestoCausado = impuestoCausado,

                RebajaAplicada = rebajaAplicada,
                ImpuestoAPagar = impuestoAPagar,

                TramoUsado = tramoUsado
            };
        }

        /// <summary>
        /// Returns the monthly withholding for one employee, found by ID number in the in-memory
        /// Empleados list. A blank ID or no match returns 0 and runs no calculation.
        /// </summary>
        public static decimal GetRetencionMensualIR(string cedula, int anio)
        {
            if (string.IsNullOrWhiteSpace(cedula)) return 0m;

            // Both sides are trimmed and compared ignoring case, and a null Cedula on an employee
            // counts as an empty string. The first match is used if the list has duplicates.
            var emp = System.Linq.Enumerable.FirstOrDefault(Empleados,
                e => (e.Cedula ?? "").Trim().Equals(cedula.Trim(), System.StringComparison.OrdinalIgnoreCase));

            if (emp == null) return 0m;

            var r = CalcularImpuestoRenta(anio, emp);
            // The annual tax payable is spread evenly, so for example 1000 / 12 = 83.33 after
            // rounding.
            decimal mensual = r.ImpuestoAPagar / 12m;
            if (mensual < 0) mensual = 0m;

            return System.Math.Round(mensual, 2);
        }

        // ============================================================
        // MULTI-EMPRESA (CRUD + PERSISTENCIA)
        // ============================================================
        internal static void EnsureMultiEmpresa(SqliteConnection cn)
        {
            // Tabla de empresas (si no existe aún)
            using (var cmd = cn.CreateCommand())
            {
                // Creates the company table without a NombreComercial column. That column is added
                // just below, before the seed insert that writes to it.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Empresas(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RazonSocial TEXT NOT NULL DEFAULT '',
    Ruc TEXT NOT NULL DEFAULT '',
    Direccion TEXT NOT NULL DEFAULT '',
    Activo INTEGER NOT NULL DEFAULT 1
);";
                cmd.ExecuteNonQuery();
            }

            // Por compatibilidad si en alguna DB vieja la tabla no tenía NombreComercial
            try { AddColumnIfNotExists(cn, "Empresas", "NombreComercial", "TEXT", "''"); } catch { }

            // Tabla settings (para recordar empresa actual)
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS AppSettings(
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL DEFAULT ''
);";
                cmd.ExecuteNonQuery();
            }

            // Seed empresa 1 para no romper nada
            using (var cmd = cn.CreateCommand())
            {
                // On an empty table, company 1 is seeded so that the default id 1 used below
                // refers to an existing row.
                cmd.CommandText = "SELECT COUNT(1) FROM Empresas;";
                int c = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);

                if (c == 0)
                {
                    cmd.CommandText = @"
INSERT INTO Empresas(RazonSocial,NombreComercial,Ruc,Direccion,Activo)
VALUES('EMPRESA 1','EMPRESA 1','','',1);";
                    cmd.ExecuteNonQuery();
                }
            }

            // Leer empresa actual
            int emp = ReadIntSetting(cn, "EmpresaActualId", 1);
            // A missing, non-numeric or non-positive setting falls back to company 1. The static
            // EmpresaActualId is then overwritten with the stored value.
            if (emp <= 0) emp = 1;
            EmpresaActualId = emp;
        }

        /// <summary>
        /// Opens its own connection for callers that do not hold one. It has the same effect of
        /// reloading EmpresaActualId from settings.
        /// </summary>
        internal static void EnsureMultiEmpresa()
        {
            using (var cn = GetConnection())
            {
                cn.Open();
                EnsureMultiEmpresa(cn);
            }
        }

        /// <summary>
        /// Sets the current company in memory first and then tries to persist it. Any exception
        /// while saving is swallowed, so the in-memory value holds for this run only.
        /// </summary>
        internal static void PersistEmpresaActual(int id)
        {
            // Ids of 0 or below are replaced with 1, matching the fallback used when reading.
            int val = id <= 0 ? 1 : id;
            EmpresaActualId = val;

            // Guardar en settings (si falla, al menos queda en memoria)
            try
            {
                using var cn = GetConnection();
                cn.Open();
                // Called first so that AppSettings exists before the write. It reads the stored
                // id back into EmpresaActualId, so the new id is set again after it.
                EnsureMultiEmpresa(cn);
                EmpresaActualId = val;
                WriteSetting(cn, "EmpresaActualId", val.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Any exception while reading, for example when AppSettings does not exist yet, returns
        /// the fallback instead of throwing. A value that does not parse as an integer also returns
        /// the fallback.
        /// </summary>
        private static int ReadIntSetting(SqliteConnection cn, string key, int fallback)
        {
            try
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT IFNULL(Value,'') FROM AppSettings WHERE Key=$k LIMIT 1;";
                cmd.Parameters.AddWithValue("$k", key);

                var v = cmd.ExecuteScalar()?.ToString() ?? "";
                v = v.Trim();

                if (int.TryParse(v, out int x))
                    return x;

                return fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Upsert on Key, which works because Key is the primary key. A null value is stored as an
        /// empty string, since Value is NOT NULL.
        /// </summary>
        private static void WriteSetting(SqliteConnection cn, string key, string value)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO AppSettings(Key,Value) VALUES($k,$v)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value ?? "");
            cmd.ExecuteNonQuery();
        }

        // ============================================================
        // CREAR/ASEGURAR TABLA Prestamos + SOFT UPGRADE
        // ============================================================
        public static void EnsurePrestamosTable()
        {
            // Brings the loan table to the current layout without dropping data. Each upgrade step
            // has its own try, so one failing step does not stop the ones after it.
            using var cn = GetConnection();
            cn.Open();

            // 1) Crear tabla (esquema completo) si no existe
            using (var cmd = cn.CreateCommand())
            {
                // New databases get every column here. The ADD COLUMN steps below only matter for
                // tables created with an older layout.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Prestamos(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaId INTEGER NOT NULL DEFAULT 1,

    Cedula TEXT NOT NULL DEFAULT '',
    Tipo TEXT NOT NULL DEFAULT 'OTRO',

    FechaPrestamo TEXT NOT NULL DEFAULT '',
    FechaInicio TEXT NOT NULL DEFAULT '',

    Monto REAL NOT NULL DEFAULT 0,
    CuotaMensual REAL NOT NULL DEFAULT 0,
    PlazoMeses INTEGER NOT NULL DEFAULT 0,
    CuotasPagadas INTEGER NOT NULL DEFAULT 0,
    Saldo REAL NOT NULL DEFAULT 0,

    Estado TEXT NOT NULL DEFAULT 'ABIERTO',
    Observacion TEXT NOT NULL DEFAULT '',

    Periodo TEXT NOT NULL DEFAULT ''
);";
                cmd.ExecuteNonQuery();
            }

            // 2) SOFT UPGRADE: agregar columnas si faltan (NUNCA DROP)
            try { AddColumnIfNotExists(cn, "Prestamos", "EmpresaId", "INTEGER", "1"); } catch { }
            // Each column is checked separately, so a table missing only some of them still gets
            // the rest.
            try { AddColumnIfNotExists(cn, "Prestamos", "Periodo", "TEXT", "''"); } catch { }
            try { AddColumnIfNotExists(cn, "Prestamos", "FechaPrestamo", "TEXT", "''"); } catch { }

            // 3) Asegurar defaults “legacy”
            try
            {
                using var cmd = cn.CreateCommand();
                // Loans without a company go to company 1, not to the current company as the
                // income-tax tables do.
                cmd.CommandText = "UPDATE Prestamos SET EmpresaId = 1 WHERE IFNULL(EmpresaId,0) = 0;";
                cmd.ExecuteNonQuery();
            }
            catch { }

            // 4) Si FechaInicio llegó empty pero FechaPrestamo también, no inventamos nada.
            // Pero si quieres que Fecha Préstamo sea la base del módulo:
            try
            {
                using var cmd = cn.CreateCommand();
                // FechaPrestamo is copied from FechaInicio only when it is blank and FechaInicio
                // is not. Rows where both are blank stay unchanged.
                cmd.CommandText = @"
UPDATE Prestamos
SET FechaPrestamo = FechaInicio
WHERE IFNULL(TRIM(FechaPrestamo),'') = ''
  AND IFNULL(TRIM(FechaInicio),'') <> '';";
                cmd.ExecuteNonQuery();
            }
            catch { }

            // 5) Índices suaves (no falla si ya existen)
            try
            {
                using var cmd = cn.CreateCommand();
                // This index matches lookups by company, employee ID number and period.
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_Prestamos_Empresa_Cedula_Periodo ON Prestamos(EmpresaId, Cedula, Periodo);";
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// Kept as a separate entry point. It runs the full table check, which already adds the
        /// Periodo column.
        /// </summary>
        public static void EnsurePrestamosPeriodoColumn()
        {
            EnsurePrestamosTable();
        }
    }
}
