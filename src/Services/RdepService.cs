/*
 * Builds the yearly income and withholding detail, one RdepDetalleModel for each non-null entry in
 * Db.Empleados, sorted by full name. For each employee it reads the year's manual RDEP data and
 * personal expenses by worker code, derives annual salary and the personal IESS contribution, and
 * computes a taxable base. It takes caused and payable tax from the result of
 * Db.CalcularImpuestoRenta. Income fields that are not derived here are set to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Services
{
    public static class RdepService
    {
        public static List<RdepDetalleModel> GenerarDetalleAnual(int anio)
        {
            Db.Initialize();
            Db.RefreshEmpleados();

            var detalles = new List<RdepDetalleModel>();

            foreach (var emp in Db.Empleados)
            {
                if (emp == null)
                    continue;

                // Uses CodigoTrabajador, falling back to Cedula when the code is blank, so both
                // lookups for this employee use the same key.
                string codigo = (emp.CodigoTrabajador ?? "").Trim();

                if (string.IsNullOrWhiteSpace(codigo))
                    codigo = (emp.Cedula ?? "").Trim();

                var rdepManual = Db.GetRdepManual(anio, codigo);
                var gastos = Db.GetGastosPersonales(anio, codigo);

                // Annual salary is the monthly Sueldo times 12, and the personal contribution is
                // 9.45% of that, each rounded to cents. Example: a Sueldo of 500 gives 6000.00 and
                // 567.00.
                decimal sueldoRdep = Math.Round(emp.Sueldo * 12m, 2);
                decimal aporteIessPersonal = Math.Round(sueldoRdep * 0.0945m, 2);

                // When there is no manual record, each adjustment defaults to zero.
                decimal ingresosOtrosEmpleadores = rdepManual?.IngresosOtrosEmpleadores ?? 0;
                decimal aporteIessOtrosEmpleadores = rdepManual?.AporteIessOtrosEmpleadores ?? 0;
                decimal impuestoRetenidoOtrosEmpleadores = rdepManual?.ImpuestoRetenidoAsumidoOtrosEmpleadores ?? 0;

                decimal exoneracionDiscapacidad = rdepManual?.ExoneracionDiscapacidad ?? 0;
                decimal exoneracionTerceraEdad = rdepManual?.ExoneracionTerceraEdad ?? 0;

                // Base equals annual salary plus other employers' income, minus both contributions
                // and both exemptions, clamped at zero. Example: 6000 + 0 - 567 - 0 - 0 - 0 =
                // 5433.00. This value is not passed to Db.CalcularImpuestoRenta.
                decimal baseImponible = sueldoRdep + ingresosOtrosEmpleadores - aporteIessPersonal - aporteIessOtrosEmpleadores - exoneracionDiscapacidad - exoneracionTerceraEdad;

                if (baseImponible < 0)
                    baseImponible = 0;

                var imp = Db.CalcularImpuestoRenta(anio, emp);

                decimal impuestoCausado = imp.ImpuestoCausado;
                decimal impuestoAPagar = imp.ImpuestoAPagar;
                // The rebate is the gap between caused and payable tax, rounded and never
                // negative. Example: 120.00 caused and 80.50 payable gives 39.50.
                decimal rebajaGastosPersonales = Math.Max(0m, Math.Round(impuestoCausado - impuestoAPagar, 2));

                // The withholding equals the payable tax, and the tax assumed by this employer is
                // zero.
                var detalle = new RdepDetalleModel
                {
                    TipoIdentificacion = "05",
                    NumeroIdentificacion = (emp.Cedula ?? "").Trim(),
                    ApellidosNombres = (emp.NombreCompleto ?? "").Trim(),

                    TipoTrabajador = "01",
                    TieneDiscapacidad = false,
                    EsSustituto = false,

                    Sueldo = sueldoRdep,
                    HorasExtras = 0m,
                    DecimoTercero = 0m,
                    DecimoCuarto = 0m,
                    OtrosIngresos = 0m,
                    FondosReserva = 0m,
                    Utilidades = 0m,
                    CompensacionSalarioDigno = 0m,
                    OtrosIngresosNoGravados = 0m,

                    IngresosGravadosOtrosEmpleadores = ingresosOtrosEmpleadores,

                    AporteIessPersonal = aporteIessPersonal,
                    AporteIessOtrosEmpleadores = aporteIessOtrosEmpleadores,

                    SistemaSalarioNeto = rdepManual?.SistemaSalarioNeto ?? 1,

                    GastosVivienda = gastos?.Vivienda ?? 0,
                    GastosSalud = gastos?.Salud ?? 0,
                    GastosEducacion = gastos?.Educacion ?? 0,
                    GastosAlimentacion = gastos?.Alimentacion ?? 0,
                    GastosVestimenta = gastos?.Vestimenta ?? 0,
                    GastosTurismo = gastos?.Turismo ?? 0,

                    ExoneracionDiscapacidad = exoneracionDiscapacidad,
                    ExoneracionTerceraEdad = exoneracionTerceraEdad,

                    BaseImponible = baseImponible,
                    ImpuestoRentaCausado = impuestoCausado,
                    RebajaGastosPersonales = rebajaGastosPersonales,
                    ImpuestoRentaDespuesRebaja = impuestoAPagar,

                    ImpuestoRetenidoAsumidoOtrosEmpleadores = impuestoRetenidoOtrosEmpleadores,
                    ImpuestoAsumidoEsteEmpleador = 0,
                    RetencionRenta = impuestoAPagar
                };

                detalles.Add(detalle);
            }

            // OrderBy compares the trimmed names using the current culture's string comparison.
            return detalles
                .OrderBy(x => x.ApellidosNombres)
                .ToList();
        }
    }
}
