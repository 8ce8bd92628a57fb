/*
 * Checks the RDEP annual XML and the supporting hour data. GenerarXmlRdep is tested in memory,
 * with no database. The manual RDEP figures are saved and read per company, year and worker code.
 * The time-tracking screen row and the stored daily hours split each day into ordinary,
 * supplementary and extraordinary hours, and those stored hours are priced per month.
 */
using System.Globalization;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Tests;

public class RdepXmlTests
{
    [Fact]
    public void GenerarXmlRdepEscribeCabeceraYUnDetallePorEmpleadoConMontosInvariantes()
    {
        var previa = CultureInfo.CurrentCulture;
        // es-EC writes decimals with a comma. The amounts asserted below use a dot, so the XML has
        // to format numbers without the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("es-EC");
        try
        {
            var filas = new List<RdepDetalleModel>
            {
                new() { NumeroIdentificacion = "0912345678", ApellidosNombres = "PÉREZ ANA", Sueldo = 1234.5m, HorasExtras = 12m },
                new() { NumeroIdentificacion = "0987654321", ApellidosNombres = "MORA LUIS", Sueldo = 6000m }
            };

            var root = RdepXmlService.GenerarXmlRdep(2031, " 1790011223001 ", "ACME S.A.", filas).Root!;

            Assert.Equal("2031", root.Element("anio")!.Value);
            Assert.Equal("1790011223001", root.Element("ruc")!.Value);
            Assert.Equal("ACME S.A.", root.Element("razonSocial")!.Value);
            var detalles = root.Element("detalles")!.Elements("detalle").ToList();
            Assert.Equal(new[] { "0912345678", "0987654321" }, detalles.Select(d => d.Element("id")!.Value));
            // 1234.5 is written with two decimals as "1234.50", and 12 hours as "12.00".
            Assert.Equal("1234.50", detalles[0].Element("sueldo")!.Value);
            Assert.Equal("12.00", detalles[0].Element("horasExtras")!.Value);
            Assert.Equal("6000.00", detalles[1].Element("sueldo")!.Value);
        }
        finally
        {
            CultureInfo.CurrentCulture = previa;
        }
    }
}

[Collection("Db")]
public class RdepManualTests
{
    [Fact]
    public void RdepManualSeGuardaYLeePorEmpresaAnioYCodigo()
    {
        var m = new RdepManualModel
        {
            Anio = 2031, CodigoTrabajador = "T7-RDEP", SistemaSalarioNeto = 2,
            IngresosOtrosEmpleadores = 100m, AporteIessOtrosEmpleadores = 141.77m,
            ImpuestoRetenidoAsumidoOtrosEmpleadores = 12.5m, ExoneracionDiscapacidad = 30m, ExoneracionTerceraEdad = 40m
        };
        Db.SaveRdepManual(m);
        m.IngresosOtrosEmpleadores = 1500.25m;
        Db.SaveRdepManual(m); // second save takes the UPDATE path

        // The worker code is looked up trimmed, so " T7-RDEP " finds the row saved as "T7-RDEP".
        var a = Db.GetRdepManual(2031, " T7-RDEP ");
        // The values read back are from the second save, so the update replaced the whole row and
        // did not add a second one.
        Assert.Equal((2, 1500.25m, 141.77m, 12.5m, 30m, 40m),
            (a.SistemaSalarioNeto, a.IngresosOtrosEmpleadores, a.AporteIessOtrosEmpleadores,
             a.ImpuestoRetenidoAsumidoOtrosEmpleadores, a.ExoneracionDiscapacidad, a.ExoneracionTerceraEdad));

        // Another year, another worker and another company each start from the defaults.
        Assert.Equal(1, Db.GetRdepManual(2030, "T7-RDEP").SistemaSalarioNeto);
        var otro = Db.GetRdepManual(2031, "T7-OTRO");
        // With no saved row, the defaults are SistemaSalarioNeto 1 and zero amounts.
        Assert.Equal((1, 0m, 0m), (otro.SistemaSalarioNeto, otro.IngresosOtrosEmpleadores, otro.ExoneracionTerceraEdad));
        try
        {
            // Company 907 has no row for the same year and code. The finally block brings back
            // company 1.
            Db.SetEmpresaActual(907);
            Assert.Equal(0m, Db.GetRdepManual(2031, "T7-RDEP").IngresosOtrosEmpleadores);
        }
        finally
        {
            Db.SetEmpresaActual(1);
        }
    }
}

public class ControlHorasPantallaTests
{
    [Fact]
    public void UnaHoraEscritaMayorA23NoCuentaComoDias()
    {
        // Plain hour numbers such as "8" and "17" are taken as times. With empty lunch fields no
        // break is subtracted: 17 − 8 = 9.
        var dia = new ROLPAGOS360.ViewModels.DiaSemanaRow(new CultureInfo("es-EC"))
        {
            Fecha = new DateTime(2026, 3, 2), Entrada = "8", AlmuerzoSalida = "", AlmuerzoIngreso = "", Salida = "17"
        };
        Assert.Equal(9m, dia.HorasTotales);

        dia.Salida = "24"; // no time of day: the day counts nothing
        Assert.Equal((0m, 0m, 0m), (dia.HorasTotales, dia.HorasSuplementarias, dia.HorasExtraordinarias));
    }
}

[Collection("Db")]
public class HorasDiariasTests
{
    /// <summary>
    /// Each day gets a 12:00–13:00 lunch unless almuerzo is "". In that case both lunch fields are
    /// empty and no break is subtracted.
    /// </summary>
    private static void Dia(string cedula, DateTime fecha, string entrada, string salida,
                            string almuerzo = "12:00", string? obs = null)
        => Db.UpsertHoraDiaria(new HoraDiariaModel
        {
            Cedula = cedula, Fecha = fecha, Entrada = entrada, Salida = salida,
            AlmuerzoSalida = almuerzo, AlmuerzoIngreso = almuerzo == "" ? "" : "13:00", Observacion = obs
        });

    [Fact]
    public void UpsertHoraDiariaYGetHorasDiariasDevuelvenDiasDelRangoRecalculados()
    {
        // Makes sure the daily hours table exists before the upserts below.
        Db.EnsureHorasDiarias();
        Dia("0907000701", new DateTime(2031, 3, 3), "08:00", "17:00");
        Dia("0907000701", new DateTime(2031, 3, 4), "07:00", "21:30");
        Dia("0907000701", new DateTime(2031, 3, 10), "08:00", "17:00");
        Dia("0907000701", new DateTime(2031, 3, 3), "08:00", "18:00"); // same day again: updated

        // The range 1–7 March leaves out 10 March. The rows come back in date order, one per day,
        // even though 3 March was saved twice.
        var dias = Db.GetHorasDiarias("0907000701", new DateTime(2031, 3, 1), new DateTime(2031, 3, 7));

        Assert.Equal(new[] { new DateTime(2031, 3, 3), new DateTime(2031, 3, 4) }, dias.Select(d => d.Fecha));
        // 3 March after its update: 08:00–18:00 minus the lunch hour is 9 h, split as 8 ordinary
        // and 1 supplementary.
        Assert.Equal((9m, 8m, 1m, 0m), (dias[0].HorasTotales, dias[0].HorasOrdinarias, dias[0].HorasSuplementarias, dias[0].HorasExtraordinarias));
        // 07:00–21:30 minus lunch is 13.5 h. Supplementary hours stop at 4, so the 1.5 left over
        // is extraordinary.
        Assert.Equal((13.5m, 8m, 4m, 1.5m), (dias[1].HorasTotales, dias[1].HorasOrdinarias, dias[1].HorasSuplementarias, dias[1].HorasExtraordinarias));
    }

    [Fact]
    public void HorasExtrasPaganElRepartoDeLaPantallaAl50YAl100()
    {
        Db.EnsureHorasDiarias();
        Dia("0907000702", new DateTime(2026, 3, 2), "07:00", "21:30");        // Monday 13.5 h: 8 / 4 supl. / 1.5 extr.
        Dia("0907000702", new DateTime(2026, 3, 4), "17:00", "08:00", "");    // past midnight 15 h: 8 / 4 / 3
        Dia("0907000702", new DateTime(2026, 3, 5), "08:00", "10:00", "", "Feriado local"); // 2 h extr.
        Dia("0907000702", new DateTime(2026, 3, 7), "08:00", "13:00", "");    // Saturday: 5 h extr.

        // Hourly value 1200 / 240 = 5: 8 h x 5 x 1.5 and 11.5 h x 5 x 2.
        Assert.Equal(60.00m, Db.GetValorHorasExtrasMensual("0907000702", "2026-03", 1200m, "HORAS EXTRAS 50%"));
        Assert.Equal(115.00m, Db.GetValorHorasExtrasMensual("0907000702", "2026-03", 1200m, "HORAS EXTRAS 100%"));
        // Night hours, 19:00 to 06:00: 2.5 on Monday and 11 past midnight, 13.5 h x 5 x 1.25.
        Assert.Equal(84.38m, Db.GetValorHorasExtrasMensual("0907000702", "2026-03", 1200m, "RECARGO NOCTURNO 25%"));
    }
}
