/*
 * Checks provisions, loans and yearly payroll queries on the shared database of the "Db"
 * collection, with company 1 as current. Employees go in through InsertarEmpleado, which allows
 * for the WPF failure on Linux. Loans are inserted and then read back through the per-company and
 * per-period queries, which turn them into payroll discount lines.
 */
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Tests;

[Collection("Db")]
public class ProvisionesPrestamosConsultasTests
{
    private static void InsertarEmpleado(EmpleadoModel e)
    {
        try
        {
            // The catch only matches a missing PresentationFramework file. Any other failure still
            // fails the test.
            Db.InsertEmpleado(e);
        }
        catch (FileNotFoundException ex) when (ex.FileName?.StartsWith("PresentationFramework") == true)
        {
            // InsertEmpleado writes the row, then Db.RefreshEmpleados names MessageBox and fails
            // to load WPF on Linux.
        }
    }

    [Fact]
    public void GetProvisionesDelMesSigueCadaRegla()
    {
        Db.SetEmpresaActual(1);
        // Hired this month: under a year, so every provision is made despite the monthly flags.
        InsertarEmpleado(new EmpleadoModel
        {
            Cedula = "5500000001", Nombres = "ANA", Apellidos = "NUEVA", Cargo = "AUX",
            Sueldo = 1200m, FechaIngreso = new DateTime(2024, 3, 1),
            MensualizaDecimos = 1, MensualizaFondosReserva = 1
        });
        // Over a year, reserve funds paid monthly: those are not provisioned, the décimos are.
        InsertarEmpleado(new EmpleadoModel
        {
            Cedula = "5500000002", Nombres = "LUIS", Apellidos = "ANTIGUO", Cargo = "JEFE",
            Sueldo = 1000m, FechaIngreso = new DateTime(2020, 1, 15), MensualizaFondosReserva = 1
        });

        // The arguments are the month as "03", the year, and the minimum wage as a string.
        var filas = Db.GetProvisiones("03", 2024, "482.00");
        var nueva = filas.Single(p => p.Cedula == "5500000001");
        var antiguo = filas.Single(p => p.Cedula == "5500000002");

        // Worked numbers for the 1200 salary: 13th-month 1200 / 12 = 100; 14th-month 482 / 12 =
        // 40.17; reserve funds 100; holidays 1200 / 24 = 50. Total 290.17.
        Assert.Equal(100m, nueva.DecimoTercero);
        Assert.Equal(40.17m, nueva.DecimoCuarto);
        Assert.Equal(100m, nueva.FondosReserva);
        Assert.Equal(50m, nueva.Vacaciones);
        Assert.Equal(290.17m, nueva.Total);

        // Worked numbers for the 1000 salary: 13th-month 1000 / 12 = 83.33; 14th-month 40.17;
        // reserve funds 0; holidays 1000 / 24 = 41.67. Total 165.17.
        Assert.Equal(83.33m, antiguo.DecimoTercero);
        Assert.Equal(40.17m, antiguo.DecimoCuarto);
        Assert.Equal(0m, antiguo.FondosReserva);
        Assert.Equal(41.67m, antiguo.Vacaciones);
        Assert.Equal(165.17m, antiguo.Total);

        // An unparsable minimum wage falls back to 460.
        Assert.Equal(38.33m, Db.GetProvisiones("03", 2024, "abc").Single(p => p.Cedula == "5500000001").DecimoCuarto);
    }

    [Fact]
    public void InsertPrestamoSoloLoDevuelveEnSuEmpresa()
    {
        Db.SetEmpresaActual(1);
        Db.InsertPrestamo(new PrestamoModel
        {
            Cedula = "5500000010", Tipo = "HIPOTECARIO", Inicio = new DateTime(2024, 1, 1),
            MontoTotal = 1200m, NumCuotas = 12, CuotaMensual = 100m, Saldo = 1200m
        });

        // Assert.Single also fails if an earlier run left a second loan under this cedula in
        // company 1.
        var p = Assert.Single(Db.GetPrestamosPorCedula("5500000010"));
        Assert.Equal("HIPOTECARIO", p.Tipo);
        Assert.Equal(100m, p.CuotaMensual);

        try
        {
            // Company 987 has no loans for this cedula. The finally block brings back company 1
            // even if the assertion fails.
            Db.SetEmpresaActual(987);
            Assert.Empty(Db.GetPrestamosPorCedula("5500000010"));
        }
        finally
        {
            Db.SetEmpresaActual(1);
        }
    }

    [Fact]
    public void DescuentoMensualExcluyePrestamosCerradosYLosQueEmpiezanDespues()
    {
        Db.SetEmpresaActual(1);
        Db.InsertPrestamo(new PrestamoModel
        {
            Cedula = "5500000020", Tipo = "QUIROGRAFARIO", Inicio = new DateTime(2024, 5, 20),
            MontoTotal = 600m, NumCuotas = 12, CuotaMensual = 50m, Saldo = 600m
        });
        int id = Db.GetPrestamosPorCedula("5500000020").Single().Id;

        // The loan starts on 20 May. April gives nothing, and May already gives the full 50 quota
        // under the key "QUIROGRAFARIO", so the comparison is by month and not by day.
        Assert.Empty(Db.GetDescuentoPrestamosMensualPorTipo("5500000020", "2024-04"));
        Assert.Equal(50m, Db.GetDescuentoPrestamosMensualPorTipo("5500000020", "2024-05")["QUIROGRAFARIO"]);

        Db.UpdatePrestamoEstado(id, "CERRADO");

        // Once the state is CERRADO, the loan gives no discount, even for a month in which it is
        // running.
        Assert.Empty(Db.GetDescuentoPrestamosMensualPorTipo("5500000020", "2024-05"));
    }

    [Fact]
    public void AplicarPrestamosAlRolQuitaLaLineaDeUnPrestamoCerrado()
    {
        Db.SetEmpresaActual(1);
        var prestamo = new PrestamoModel { Cedula = "5500000040", Tipo = "QUIROGRAFARIO", Inicio = new DateTime(2024, 1, 10) };
        // A chained assignment: both MontoTotal and Saldo get 600.
        prestamo.MontoTotal = prestamo.Saldo = 600m;
        prestamo.NumCuotas = 12;
        prestamo.CuotaMensual = 50m;
        Db.InsertPrestamo(prestamo);
        // Reads only this cedula's lines for the period, so other tests' rows in 2024-06 are
        // ignored.
        List<RolDetalleModel> Filas() => Db.GetRolDetalles("2024-06").Where(d => d.Cedula == "5500000040").ToList();

        Db.AplicarPrestamosARolDetalles("5500000040", "2024-06");
        Assert.Equal(50m, Assert.Single(Filas()).Valor);

        Db.UpdatePrestamoEstado(Db.GetPrestamosPorCedula("5500000040").Single().Id, "CERRADO");
        // Running the apply step again after closing the loan must remove the line it made before,
        // not just skip adding a new one.
        Db.AplicarPrestamosARolDetalles("5500000040", "2024-06");

        Assert.Empty(Filas());
    }

    [Fact]
    public void GetRolDetallesAnioDevuelveSoloLasFilasDelEmpleadoEnEseAnio()
    {
        Db.SetEmpresaActual(1);
        Db.UpsertRolDetalle("5500000030", "2023-12", "SUELDO BASE", 500m);
        Db.UpsertRolDetalle("5500000030", "2024-02", "SUELDO BASE", 520m);
        // InsertRolDetalle adds a separate row, while UpsertRolDetalle replaces the row with the
        // same cedula, period and rubro.
        Db.InsertRolDetalle("5500000030", "2024-01", "BONO", 30m);
        Db.UpsertRolDetalle("5500000031", "2024-01", "SUELDO BASE", 900m);

        var filas = Db.GetRolDetallesAnio("5500000030", 2024);

        // The 2023-12 row and the other cedula's row are left out, and the rows come back in
        // period order. Sum: 30 + 520 = 550.
        Assert.Equal(new[] { "2024-01", "2024-02" }, filas.Select(f => f.Periodo));
        Assert.Equal(new[] { "BONO", "SUELDO BASE" }, filas.Select(f => f.RubroNombre));
        Assert.Equal(550m, filas.Sum(f => f.Valor));
    }
}
