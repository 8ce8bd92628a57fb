/*
 * Builds one annual withholding-report row per employee with a non-blank cedula, in Db.Empleados
 * order. For each employee it sums that year's payroll lines into income and deduction buckets by
 * matching normalized labels against patterns. When no lines exist it falls back to twelve monthly
 * salaries. It then reads tax figures by reflection from Db.CalcularImpuestoRenta's result and
 * adds personal expenses and manual entries looked up by worker code. Suma and GetDecimal are the
 * helpers for pattern sums and reflection reads, and Normalizar is applied to both sides of every
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Data
{
    public static class RdepService
    {
        public static List<RdepDetalleModel> GenerarDetalleAnual(int anio)
        {
            // Both calls run before the loop reads Db.Empleados.
            Db.Initialize();
            Db.RefreshEmpleados();

            var lista = new List<RdepDetalleModel>();

            foreach (var emp in Db.Empleados)
            {
                // A null cedula becomes empty and is skipped, so the result can hold fewer rows
                // than there are employees.
                string cedula = (emp.Cedula ?? "").Trim();
                if (string.IsNullOrWhiteSpace(cedula)) continue;

                // A null result becomes an empty list, which leads to the fallback below.
                var detalles = Db.GetRolDetallesAnio(cedula, anio) ?? new List<RolDetalleModel>();

                // Each Suma matches by substring, so a line label can count under several totals
                // when it contains more than one pattern. SOBRESUELDO lines are other income, not
                // salary.
                decimal sueldo = Suma(detalles.Where(d => !Normalizar(d.Rubro).Contains("SOBRESUELDO")).ToList(), "SUELDO");
                // Overtime lines count only when their label holds one of these three patterns.
                decimal horasExtras = Suma(detalles, "HORAS EXTRAS", "HORAS_50", "HORAS_100");
                // "13RO" and "14TO" are the short bonus names the rol knows; bare digits would
                // match any label holding them.
                decimal decimoTercero = Suma(detalles, "DECIMO TERCERO", "DÉCIMO TERCERO", "13RO");
                decimal decimoCuarto = Suma(detalles, "DECIMO CUARTO", "DÉCIMO CUARTO", "14TO");
                // SOBRESUELDO lines land here after being kept out of sueldo above.
                decimal otrosIngresos = Suma(detalles, "BONO", "COMISION", "COMISIÓN", "SOBRESUELDO");
                decimal fondosReserva = Suma(detalles, "FONDOS DE RESERVA", "FONDO RESERVA");
                decimal utilidades = Suma(detalles, "UTILIDAD", "UTILIDADES");
                decimal compDigno = Suma(detalles, "SALARIO DIGNO", "COMPENSACION SALARIO DIGNO", "COMPENSACIÓN SALARIO DIGNO");
                // Labels holding "EXENTO" count as non-taxed income.
                decimal noGravado = Suma(detalles, "NO GRAVADO", "EXENTO");
                // "IESS" alone also matches an employer-contribution line, so PATRONAL lines are
                // left out of the personal contribution.
                decimal iessPersonal = Suma(detalles.Where(d => !Normalizar(d.Rubro).Contains("PATRONAL")).ToList(), "IESS PERSONAL", "APORTE PERSONAL", "IESS", "SEGURO SOCIAL");
                // Any label holding "RETENCION" counts, not only income-tax lines.
                decimal retencionRenta = Suma(detalles, "IMP. RENTA", "IMPUESTO RENTA", "RETENCION", "RETENCIÓN");

                // Si no hay detalle, usamos fallback simple
                if (detalles.Count == 0)
                {
                    // With no payroll lines the year is estimated from the monthly salary: Sueldo
                    // 500 gives sueldo 6000.00 and iessPersonal 567.00 at 9.45%.
                    sueldo = Math.Round(emp.Sueldo * 12m, 2);
                    iessPersonal = Math.Round(sueldo * 0.0945m, 2);

                    // Every other bucket is set to zero, so the estimate carries only salary and
                    // the personal contribution.
                    horasExtras = 0;
                    decimoTercero = 0;
                    decimoCuarto = 0;
                    otrosIngresos = 0;
                    fondosReserva = 0;
                    utilidades = 0;
                    compDigno = 0;
                    noGravado = 0;
                    retencionRenta = 0;
                }

                decimal baseImponible = 0;
                decimal impuestoCausado = 0;
                decimal rebaja = 0;
                decimal impuestoNeto = 0;

                try
                {
                    // Each GetDecimal call tries its names in order and takes the first readable
                    // one, so one result type can be read under different property names.
                    var irCalc = Db.CalcularImpuestoRenta(anio, emp);

                    baseImponible = GetDecimal(irCalc, "BaseImponible", "BaseImponibleGravada");
                    impuestoCausado = GetDecimal(irCalc, "ImpuestoCausado", "ImpuestoRentaCausado");
                    rebaja = GetDecimal(irCalc, "RebajaGastosPersonales", "RebajaPorGastosPersonales", "RebajaAplicada");
                    impuestoNeto = GetDecimal(irCalc, "ImpuestoDespuesRebaja", "ImpuestoRentaDespuesRebaja", "ImpuestoAPagar");
                }
                catch (Exception ex)
                {
                    // A failed calculation stops the export instead of reporting a zero tax.
                    throw new InvalidOperationException($"No se pudo calcular el impuesto a la renta de {cedula}: {ex.Message}", ex);
                }

                // Both lookups use the trimmed worker code, not the cedula; a null code is looked
                // up as an empty string.
                var gp = Db.GetGastosPersonales(anio, (emp.CodigoTrabajador ?? "").Trim());
                var manual = Db.GetRdepManual(anio, (emp.CodigoTrabajador ?? "").Trim());

                int sistemaSalarioNeto = manual.SistemaSalarioNeto;
                decimal ingresosOtros = manual.IngresosOtrosEmpleadores;
                decimal aporteIessOtros = manual.AporteIessOtrosEmpleadores;
                decimal impuestoAsumidoOtros = manual.ImpuestoRetenidoAsumidoOtrosEmpleadores;
                decimal exoDis = manual.ExoneracionDiscapacidad;
                decimal exoTer = manual.ExoneracionTerceraEdad;
                // This zero is written to both employer-assumed tax fields of the row.
                decimal impuestoAsumidoEsteEmpleador = 0m;

                // A null gp gives zero for every personal expense field.
                lista.Add(new RdepDetalleModel
                {
                    TipoIdentificacion = "05",
                    NumeroIdentificacion = cedula,
                    ApellidosNombres = (emp.Apellidos + " " + emp.Nombres).Trim(),
                    TipoTrabajador = "01",
                    TieneDiscapacidad = false,
                    EsSustituto = false,

                    Sueldo = sueldo,
                    HorasExtras = horasExtras,
                    DecimoTercero = decimoTercero,
                    DecimoCuarto = decimoCuarto,
                    OtrosIngresos = otrosIngresos,
                    FondosReserva = fondosReserva,
                    Utilidades = utilidades,
                    CompensacionSalarioDigno = compDigno,
                    OtrosIngresosNoGravados = noGravado,

                    SistemaSalarioNeto = sistemaSalarioNeto,
                    AporteIessPersonal = iessPersonal,
                    AporteIessOtrosEmpleadores = aporteIessOtros,
                    IngresosGravadosOtrosEmpleadores = ingresosOtros,
                    ImpuestoRentaAsumidoPorEsteEmpleador = impuestoAsumidoEsteEmpleador,

                    GastosVivienda = gp?.Vivienda ?? 0m,
                    GastosSalud = gp?.Salud ?? 0m,
                    GastosEducacion = gp?.Educacion ?? 0m,
                    GastosAlimentacion = gp?.Alimentacion ?? 0m,
                    GastosVestimenta = gp?.Vestimenta ?? 0m,
                    GastosTurismo = gp?.Turismo ?? 0m,

                    ExoneracionDiscapacidad = exoDis,
                    ExoneracionTerceraEdad = exoTer,

                    BaseImponible = baseImponible,
                    ImpuestoRentaCausado = impuestoCausado,
                    RebajaGastosPersonales = rebaja,
                    ImpuestoRentaDespuesRebaja = impuestoNeto,
                    ImpuestoRetenidoAsumidoOtrosEmpleadores = impuestoAsumidoOtros,
                    ImpuestoAsumidoEsteEmpleador = impuestoAsumidoEsteEmpleador,

                    RetencionRenta = retencionRenta
                });
            }

            return lista;
        }

        /// <summary>
        /// Walks the names in order and returns the first public instance property, matched
        /// ignoring case, whose value is non-null and convertible. For example, if BaseImponible is
        /// null and BaseImponibleGravada holds 4200.50m, the result is 4200.50. A double NaN or
        /// infinity throws on the cast, is swallowed, and the next name is tried. Strings go
        /// through TryParse with the current culture. A null object, no matching property or no
        /// convertible value all give 0.
        /// </summary>
        private static decimal GetDecimal(object obj, params string[] names)
        {
            if (obj == null) return 0m;

            var type = obj.GetType();

            foreach (var name in names)
            {
                var prop = type.GetProperty(
                    name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

                if (prop == null) continue;

                object? val = prop.GetValue(obj);
                if (val == null) continue;

                try
                {
                    if (val is decimal d) return d;
                    if (val is double db) return (decimal)db;
                    if (val is float f) return (decimal)f;
                    if (val is int i) return i;
                    if (val is long l) return l;

                    if (decimal.TryParse(val.ToString(), out decimal parsed))
                        return parsed;
                }
                catch
                {
                }
            }

            return 0m;
        }

        /// <summary>
        /// Null becomes empty, then trimming and invariant upper-casing make " Sueldo " and
        /// "SUELDO" compare equal.
        /// </summary>
        internal static string Normalizar(string s) => (s ?? "").Trim().ToUpperInvariant();

        /// <summary>
        /// Adds Valor of every line whose normalized label contains any normalized pattern; each
        /// line counts at most once per call even when several patterns hit. "Sueldo básico"
        /// normalizes to "SUELDO BÁSICO", contains "SUELDO" and counts. An empty list sums to 0.
        /// </summary>
        private static decimal Suma(List<RolDetalleModel> detalles, params string[] patrones)
        {
            return detalles
                .Where(d => patrones.Any(p => Normalizar(d.Rubro).Contains(Normalizar(p))))
                .Sum(d => d.Valor);
        }
    }
}
