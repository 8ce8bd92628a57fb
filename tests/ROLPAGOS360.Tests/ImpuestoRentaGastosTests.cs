/*
 * Tests the income-tax tables, the personal expenses and the yearly and monthly tax calculation
 * for company 1. The constructor rewrites one year's table before every test, so each test sees
 * the same parameters whatever the run order. Employees come from a helper that tolerates the
 * Linux WPF failure raised after the row is written. The worked figures take IESS as 9.45% of
 * yearly pay, for example 2268 out of 24000.
 */
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Tests;

[Collection("Db")]
public class ImpuestoRentaGastosTests
{
    // Years and cédulas of this file only, so the shared database holds no other data for them.
    private const int AnioIr = 2196;

    /// <summary>
    /// Saves the year's table for company 1: Cfb 800, rebaja general 18%, canastas 2 (0 cargas) and
    /// 3 (1 carga), and brackets 5000-12000 0%, 12000-20000 10%, 20000+ 800 + 20%.
    /// </summary>
    public ImpuestoRentaGastosTests()
    {
        // Saving again for the same year replaces the earlier parameters, as the next test checks.
        Db.SaveImpuestoRentaParametros(new ImpuestoRentaParametroModel { Anio = AnioIr, Cfb = 800m, RebajaGeneralPct = 18m, RebajaCatastroPct = 20m });
        // ExcesoHasta 0 marks the open top bracket, which the later TramoUsado assertions rely on.
        Db.ReplaceImpuestoRentaTramos(AnioIr, new List<ImpuestoRentaTramoModel>
        {
            new() { FraccionBasica = 5000m, ExcesoHasta = 12000m },
            new() { FraccionBasica = 12000m, ExcesoHasta = 20000m, PorcentajeExcedente = 10m },
            new() { FraccionBasica = 20000m, ExcesoHasta = 0m, ImpuestoFraccionBasica = 800m, PorcentajeExcedente = 20m }
        });
        Db.ReplaceImpuestoRentaRebajas(AnioIr, new List<ImpuestoRentaRebajaModel>
        {
            new() { CargasFamiliares = 0, NumeroCanastas = 2 },
            new() { CargasFamiliares = 1, NumeroCanastas = 3 }
        });
    }

    private static EmpleadoModel Empleado(string cedula, decimal sueldo, int cargas)
    {
        // The worker code is derived from the cédula, so expenses saved under emp.CodigoTrabajador
        // belong to this employee.
        var e = new EmpleadoModel { Cedula = cedula, CodigoTrabajador = "IR" + cedula, Nombres = "Prueba", Apellidos = "IR " + cedula, Sueldo = sueldo, CargasFamiliares = cargas };
        try
        {
            Db.InsertEmpleado(e);
        }
        catch (FileNotFoundException ex) when (ex.FileName?.StartsWith("PresentationFramework") == true)
        {
            // InsertEmpleado writes the row, then reaches RefreshEmpleados, which names MessageBox.
        }
        // The model is returned even when the insert threw, since the row was already written.
        return e;
    }

    [Fact]
    public void ParametrosTramosYRebajasSeGuardanYLeenPorAnio()
    {
        const int anio = 2197;
        Db.SaveImpuestoRentaParametros(new ImpuestoRentaParametroModel { Anio = anio, Cfb = 700m, RebajaGeneralPct = 18m, RebajaCatastroPct = 20m });
        // Replaces the values of the first save for the same year.
        Db.SaveImpuestoRentaParametros(new ImpuestoRentaParametroModel { Anio = anio, Cfb = 810.5m, RebajaGeneralPct = 17m, RebajaCatastroPct = 21m });
        Db.ReplaceImpuestoRentaTramos(anio, new List<ImpuestoRentaTramoModel> { new() { FraccionBasica = 1m }, new() { FraccionBasica = 2m } });
        // The second list replaces the first completely. It is given out of order, and the
        // read-back below comes sorted by FraccionBasica.
        Db.ReplaceImpuestoRentaTramos(anio, new List<ImpuestoRentaTramoModel>
        {
            new() { FraccionBasica = 9000m, ExcesoHasta = 0m, ImpuestoFraccionBasica = 50m, PorcentajeExcedente = 15m },
            new() { FraccionBasica = 0m, ExcesoHasta = 9000m }
        });
        Db.ReplaceImpuestoRentaRebajas(anio, new List<ImpuestoRentaRebajaModel> { new() { CargasFamiliares = 0, NumeroCanastas = 7 }, new() { CargasFamiliares = 1, NumeroCanastas = 9 } });

        var p = Db.GetImpuestoRentaParametros(anio);
        Assert.Equal((810.5m, 17m, 21m), (p.Cfb, p.RebajaGeneralPct, p.RebajaCatastroPct));

        var tramos = Db.GetImpuestoRentaTramos(anio);
        Assert.Equal(new[] { 0m, 9000m }, tramos.Select(t => t.FraccionBasica));
        Assert.Equal((0m, 50m, 15m), (tramos[1].ExcesoHasta, tramos[1].ImpuestoFraccionBasica, tramos[1].PorcentajeExcedente));

        var rebajas = Db.GetImpuestoRentaRebajas(anio);
        Assert.Equal(new[] { (0, 7), (1, 9) }, rebajas.Select(r => (r.CargasFamiliares, r.NumeroCanastas)));
    }

    [Fact]
    public void CalcularDescuentaIessYGastosConTopeEligeTramoYRestaRebaja()
    {
        var emp = Empleado("0996000001", 2000m, 0);
        // Expenses of 5000 exceed the cap of 800 x 2 canastas = 1600 for an employee with 0
        // cargas.
        Db.SaveGastosPersonales(new GastosPersonalesModel { Anio = AnioIr, CodigoTrabajador = emp.CodigoTrabajador, Vivienda = 3000m, Salud = 2000m });

        var r = Db.CalcularImpuestoRenta(AnioIr, emp);

        // 24000 - IESS 2268 - gastos 5000 capped at 800 x 2 canastas = 20132, in the open bracket.
        Assert.Equal(1600m, r.GastosPersonalesTotal);
        Assert.Equal(20132m, r.BaseImponible);
        Assert.Equal("FB 20000 / % 20", r.TramoUsado);
        // (20132 - 20000) x 20% = 26.40, plus the bracket's fixed 800.
        Assert.Equal(826.40m, r.ImpuestoCausado);
        // Cfb 800 x 2 canastas x 18% rebaja general.
        Assert.Equal(288m, r.RebajaAplicada);
        // 826.40 - 288 = 538.40.
        Assert.Equal(538.40m, r.ImpuestoAPagar);
    }

    [Fact]
    public void CalcularConRebajaMayorQueCausadoPagaCero()
    {
        // 16800 - IESS 1587.60 = 15212.40: 10% of 3212.40 = 321.24, less 800 x 3 x 18% = 432.
        var r = Db.CalcularImpuestoRenta(AnioIr, Empleado("0996000002", 1400m, 1));

        // 15212.40 lies in the 12000-20000 bracket, and 1 carga gives 3 canastas.
        Assert.Equal("FB 12000 / % 10", r.TramoUsado);
        Assert.Equal(321.24m, r.ImpuestoCausado);
        Assert.Equal(0m, r.ImpuestoAPagar);
    }

    [Fact]
    public void CalcularConBaseBajoElPrimerTramoPagaCero()
    {
        // 3600 - IESS 340.20 = 3259.80 is below the first bracket's 5000.
        var r = Db.CalcularImpuestoRenta(AnioIr, Empleado("0996000003", 300m, 0));

        Assert.Equal(3259.80m, r.BaseImponible);
        Assert.Equal(0m, r.ImpuestoCausado);
        Assert.Equal(0m, r.ImpuestoAPagar);
    }

    [Fact]
    public void RetencionMensualEsElImpuestoAnualEntreDoceRedondeado()
    {
        var emp = Empleado("0996000004", 2000m, 0);
        // Vivienda 5000 is also capped at 1600, so the yearly tax equals the 538.40 of the earlier
        // test.
        Db.SaveGastosPersonales(new GastosPersonalesModel { Anio = AnioIr, CodigoTrabajador = emp.CodigoTrabajador, Vivienda = 5000m });

        // RefreshEmpleados cannot run here, so the list gets the row it would have loaded.
        Db.Empleados.Add(emp);
        try
        {
            // 538.40 / 12 = 44.8666...
            Assert.Equal(44.87m, Db.GetRetencionMensualIR(" 0996000004 ", AnioIr));
            // An unknown cédula gives 0 instead of an error.
            Assert.Equal(0m, Db.GetRetencionMensualIR("0996999999", AnioIr));
        }
        finally
        {
            Db.Empleados.Remove(emp);
        }
    }

    [Fact]
    public void GastosPersonalesSeGuardanYSumanLasSeisCategorias()
    {
        var gp = new GastosPersonalesModel { Anio = AnioIr, CodigoTrabajador = "IRGP6", Vivienda = 1m, Salud = 2m };
        Db.SaveGastosPersonales(gp);
        gp = new GastosPersonalesModel
        {
            Anio = AnioIr, CodigoTrabajador = "IRGP6", Vivienda = 100.5m, Salud = 200m, Educacion = 300m,
            Alimentacion = 400m, Vestimenta = 500m, Turismo = 600m, EsCatastrofica = true
        };
        // The second save overwrites the first for the same year and code.
        Db.SaveGastosPersonales(gp);

        // The code is read back with surrounding spaces and still matches.
        var leido = Db.GetGastosPersonales(AnioIr, " IRGP6 ");
        Assert.Equivalent(gp, leido);
        // 100.5 + 200 + 300 + 400 + 500 + 600 = 2100.5. This total is not capped, unlike
        // GastosPersonalesTotal in the calculation.
        Assert.Equal(2100.5m, Db.GetGastosPersonalesTotal(AnioIr, new EmpleadoModel { CodigoTrabajador = "IRGP6" }));
    }

    [Fact]
    public void CadaEmpresaGuardaSusParametrosYGastosDelMismoAnioYCodigo()
    {
        const int anio = 2198;
        void Guardar(int empresa, decimal cfb, decimal vivienda)
        {
            // Both saves below go to the company set here, for the same year and the same code.
            Db.SetEmpresaActual(empresa);
            Db.SaveImpuestoRentaParametros(new ImpuestoRentaParametroModel { Anio = anio, Cfb = cfb });
            Db.SaveGastosPersonales(new GastosPersonalesModel { Anio = anio, CodigoTrabajador = "IRGP7", Vivienda = vivienda });
        }
        try
        {
            Guardar(1, 800m, 100m);
            Guardar(912, 900m, 200m);
            // Company 912's values come back while it is current.
            Assert.Equal((900m, 200m), (Db.GetImpuestoRentaParametros(anio).Cfb, Db.GetGastosPersonales(anio, "IRGP7").Vivienda));
            Db.SetEmpresaActual(1);
            Assert.Equal((800m, 100m), (Db.GetImpuestoRentaParametros(anio).Cfb, Db.GetGastosPersonales(anio, "IRGP7").Vivienda));
        }
        finally
        {
            // Restores company 1 for the other tests even if an assertion failed.
            Db.SetEmpresaActual(1);
        }
    }
}
