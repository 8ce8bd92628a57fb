/*
 * Checks two things. First, the accounting entries built from payroll details: they are read back
 * by period and type, edited, and must survive a regeneration that fails. Second, the individual
 * payroll and accounting register exports to HTML, XLS, DOC, PDF and XML. RegistroContableTests
 * writes payroll rows with UpsertRolDetalle, turns them into entries with GenerarAsientosRol and
 * reads them back with GetAsientos, all on the shared database of the "Db" collection.
 * ExportacionesTests uses fixed in-memory models and writes files into a temporary folder, then
 * reads the text back. Both classes are in the "Db" collection, so they never run at the same time
 * as the other database tests.
 */
using System.Globalization;
using System.Xml.Linq;
using PdfSharp.Fonts;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using ROLPAGOS360.Services;
using ROLPAGOS360.ViewModels;

namespace ROLPAGOS360.Tests;

[Collection("Db")]
public class RegistroContableTests
{
    // A year of this class's own, apart from the periods of the other test classes.
    private static readonly string A = Random.Shared.Next(2100, 9000).ToString();

    [Fact]
    public void GenerarAsientosRolSinTablaDeConfigCuadraYLlevaCadaDescuentoASuCuenta()
    {
        string p = A + "-04";
        // A database from before ConfigContableEmpresa shipped: the table is not there.
        using (var cn = Db.GetConnection())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // Without the configuration table, GenerarAsientosRol has to fall back to account
            // codes of its own. The assertions below pin those fallback codes and names.
            cmd.CommandText = "DROP TABLE IF EXISTS ConfigContableEmpresa;";
            cmd.ExecuteNonQuery();
        }
        Db.UpsertRolDetalle("0987000401", p, "SUELDO ASIENTO4", 1000m);
        Db.UpsertRolDetalle("0987000401", p, "APORTE IESS ASIENTO4", 94.50m);
        Db.UpsertRolDetalle("0987000401", p, "PRESTAMOS EMPRESA ASIENTO4", 50m);

        Db.GenerarAsientosRol(p);

        var rol = Db.GetAsientos(p, "ROL").ToList();
        // Worked numbers: the 1000 salary is the whole debit. The credits split as IESS 94.50 and
        // loans 50, and the rest, 1000 − 94.50 − 50 = 855.50, goes to salaries payable. So the
        // credits add up to the same 1000.
        Assert.Equal(1000m, rol.Sum(a => a.Debe));
        Assert.Equal(1000m, rol.Sum(a => a.Haber));
        Assert.Contains(rol, a => a.Cuenta == "210000" && a.NombreCuenta == "SUELDOS POR PAGAR" && a.Haber == 855.50m);
        Assert.Contains(rol, a => a.Cuenta == "210001" && a.NombreCuenta == "IESS POR PAGAR" && a.Haber == 94.50m);
        Assert.Contains(rol, a => a.Cuenta == "210003" && a.NombreCuenta == "PRÉSTAMOS POR DESCONTAR" && a.Haber == 50m);
    }

    [Fact]
    public void GetAsientosFiltraPorPeriodoYTipoYBorrarUnTipoDejaLosDemas()
    {
        Db.InsertAsiento(A + "-05", A + "-05-31", "ROL", "510000", "GASTO", 10m, 0m, "R5");
        Db.InsertAsiento(A + "-05", A + "-05-31", "PROVISIONES", "520000", "PROV", 20m, 0m, "P5");
        Db.InsertAsiento(A + "-06", A + "-06-30", "ROL", "510000", "GASTO", 30m, 0m, "R6");

        Assert.Equal(new[] { "R5" }, Db.GetAsientos(A + "-05", "rol").Select(a => a.Referencia));
        Assert.Equal(new[] { "R5", "P5" }, Db.GetAsientos(A + "-05", "TODOS").Select(a => a.Referencia));

        // Only the ROL rows of A-05 go. The PROVISIONES row of the same period and the ROL row of
        // A-06 must stay.
        Db.DeleteAsientosByPeriodoTipo(A + "-05", "ROL");

        Assert.Equal(new[] { "P5" }, Db.GetAsientos(A + "-05", "").Select(a => a.Referencia));
        Assert.Equal(new[] { "R6" }, Db.GetAsientos(A + "-06", "ROL").Select(a => a.Referencia));
    }

    [Fact]
    public void UpdateAsientoEditableCambiaSoloCuentaNombreYReferencia()
    {
        Db.InsertAsiento(A + "-07", A + "-07-31", "OTROS", "110101", "CAJA", 12.34m, 0m, "ANTES");
        var a = Db.GetAsientos(A + "-07", "OTROS").Single();

        Db.UpdateAsientoEditable(a.Id, "110201", "BANCOS", "DESPUES");

        var b = Db.GetAsientos(A + "-07", "OTROS").Single();
        Assert.Equal(("110201", "BANCOS", "DESPUES"), (b.Cuenta, b.NombreCuenta, b.Referencia));
        // Everything apart from the three editable fields, the Id included, must read back exactly
        // as before the edit.
        Assert.Equal((a.Id, a.Periodo, a.Fecha, a.Tipo, a.Debe, a.Haber), (b.Id, b.Periodo, b.Fecha, b.Tipo, b.Debe, b.Haber));

        // A row from before AsientosContables had EmpresaId got the column's default 0; the list
        // shows it to every company, and editing it takes too.
        using (var cn = Db.GetConnection())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // A raw insert skips InsertAsiento so the row can carry EmpresaId 0 while a real
            // company is current. Periodo and Fecha both get the period string.
            cmd.CommandText = @"
INSERT INTO AsientosContables (Periodo, Fecha, Tipo, Cuenta, NombreCuenta, Debe, Haber, Referencia, EmpresaId)
VALUES ($p, $p, 'OTROS', '110101', 'CAJA', 5, 0, 'ANTES', 0);";
            cmd.Parameters.AddWithValue("$p", A + "-08");
            cmd.ExecuteNonQuery();
        }
        var c = Db.GetAsientos(A + "-08", "OTROS").Single();
        // The edit has to reach this EmpresaId 0 row even though the current company differs.
        Db.UpdateAsientoEditable(c.Id, "110201", "BANCOS", "DESPUES");
        var d = Db.GetAsientos(A + "-08", "OTROS").Single();
        Assert.Equal(("110201", "BANCOS", "DESPUES"), (d.Cuenta, d.NombreCuenta, d.Referencia));
    }

    [Fact]
    public void GenerarAsientosRolQueFallaDejaElAsientoAnterior()
    {
        Db.UpsertRolDetalle("0987004201", A + "-09", "SUELDO ROLLBACK", 800m);
        // The first generation succeeds and posts a balanced 800 entry. That is the state the
        // failing run below must leave alone.
        Db.GenerarAsientosRol(A + "-09");
        Assert.Equal(800m, Db.GetAsientos(A + "-09", "ROL").Sum(x => x.Debe));

        // The rol of the period is emptied, so the regeneration finds no details and throws.
        Db.DeleteRolDetalle("0987004201", A + "-09", "SUELDO ROLLBACK");
        Assert.ThrowsAny<Exception>(() => Db.GenerarAsientosRol(A + "-09"));

        // After the throw, the old entry must still be there and balanced at 800 / 800. So any
        // removal of the previous ROL rows has to be undone, or never happen, when generation
        // fails.
        var rol = Db.GetAsientos(A + "-09", "ROL").ToList();
        Assert.Equal((800m, 800m), (rol.Sum(x => x.Debe), rol.Sum(x => x.Haber)));
    }
}

// The PDF export reads Db.EmpresaActualId for the logo, so these run with the Db fixture too.
[Collection("Db")]
public class ExportacionesTests
{
    /// <summary>
    /// A folder name unique to each test run, so exported files never clash with files left by
    /// earlier runs.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "rolpagos360-export-" + Guid.NewGuid().ToString("N"));

    private static readonly EmpleadoModel Emp = new()
    {
        Cedula = "0987000402", CodigoTrabajador = "T-77", Nombres = "ANA", Apellidos = "PEREZ", Sueldo = 113.40m
    };

    /// <summary>
    /// The totals passed to each export come from these items: income 113.40 − discount 10.72 = net
    /// 102.68.
    /// </summary>
    private static readonly List<IndividualesViewModel.RolIndividualItem> Items = new()
    {
        new() { Concepto = "SUELDO MENSUAL", Tipo = "INGRESO", Ingreso = 113.40m },
        new() { Concepto = "APORTE IESS", Tipo = "DESCUENTO", Egreso = 10.72m },
    };

    /// <summary>
    /// A balanced pair of entries: 113.40 debit on 510000 and 113.40 credit on 210001.
    /// </summary>
    private static readonly List<AsientoContableModel> Asientos = new()
    {
        new() { Fecha = "2087-08-31", Tipo = "ROL", Cuenta = "510000", NombreCuenta = "GASTO NÓMINA", Debe = 113.40m, Referencia = "ROL DEL MES 2087-08" },
        new() { Fecha = "2087-08-31", Tipo = "ROL", Cuenta = "210001", NombreCuenta = "IESS POR PAGAR", Haber = 113.40m, Referencia = "DESCUENTO IESS" },
    };

    [Fact]
    public void RolIndividualHtmlXlsYDocLlevanEmpleadoYTotales()
    {
        var rutas = new[]
        {
            ExportServicePro.ExportIndividualToHtmlTemplateProFullPath(Path.Combine(Dir, "rol.html"), "EMPRESA X", "0990000000001", Emp, "2087-08", Items, 113.40m, 10.72m, 102.68m, false),
            ExportServicePro.ExportIndividualToXlsTemplateProFullPath(Path.Combine(Dir, "rol.x"), "EMPRESA X", "0990000000001", Emp, "2087-08", Items, 113.40m, 10.72m, 102.68m, false),
            ExportServicePro.ExportIndividualToDocTemplateProFullPath(Path.Combine(Dir, "rol.x"), "EMPRESA X", "0990000000001", Emp, "2087-08", Items, 113.40m, 10.72m, 102.68m, false),
        };

        Assert.Equal(new[] { ".html", ".xls", ".doc" }, rutas.Select(Path.GetExtension));
        // All three formats are read as text, so each must contain the employee name as "apellidos
        // nombres", the worker code, the concept and the amounts.
        foreach (var html in rutas.Select(File.ReadAllText))
        {
            Assert.Contains("PEREZ ANA", html);
            Assert.Contains("T-77", html);
            Assert.Contains("APORTE IESS", html);
            Assert.Contains("113.40", html);
            Assert.Contains("102.68", html);
        }
    }

    [Fact]
    public void RolIndividualPdfAbreConUnaPaginaYBajoEsEcMuestraMontosYCodigoDelTrabajador()
    {
        // PDFsharp needs a font resolver before it can lay out text. It is set globally, so it
        // stays in place for later PDF work in the same process.
        GlobalFontSettings.FontResolver = new FuenteDejaVu();
        var cultura = CultureInfo.CurrentCulture;
        string ruta;
        try
        {
            // es-EC uses a comma as the decimal separator. The test still expects "113.40" and
            // "10.72", so the PDF amounts must not follow the current culture. The finally block
            // puts the culture back so other tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("es-EC");
            ruta = ExportServicePro.ExportIndividualToPdfTemplateProFullPath(Path.Combine(Dir, "rol.x"), "EMPRESA X", "0990000000001", Emp, "2087-08", Items, 113.40m, 10.72m, 102.68m, false, "");
        }
        finally
        {
            CultureInfo.CurrentCulture = cultura;
        }

        using var pdf = PdfReader.Open(ruta, PdfDocumentOpenMode.Import);
        // The individual payroll has to fit on a single page.
        Assert.Equal(1, pdf.PageCount);
        // Gathers the string of every Tj (show text) operator in content-stream order. The lookups
        // below rely on each value being drawn as the next text after its label.
        var textos = ContentReader.ReadContent(pdf.Pages[0]).OfType<COperator>()
            .Where(o => o.OpCode.Name == "Tj")
            .Select(o => ((CString)o.Operands[0]).Value)
            .ToList();
        // One row per line: the amount after its concept, the code after its label.
        Assert.Equal("113.40", textos[textos.IndexOf("SUELDO MENSUAL") + 1]);
        Assert.Equal("10.72", textos[textos.IndexOf("APORTE IESS") + 1]);
        Assert.Equal("T-77", textos[textos.IndexOf("COD. EMPL.:") + 1]);
    }

    [Fact]
    public void RegistroContableHtmlXlsDocYXmlLlevanLosAsientos()
    {
        var rutas = new[]
        {
            ExportService.ExportRegistroContableToHtmlFullPath(Path.Combine(Dir, "rc.html"), "EMPRESA X", "0990000000001", "2087-08", "ROL", Asientos),
            ExportService.ExportRegistroContableToXlsFullPath(Path.Combine(Dir, "rc.x"), "EMPRESA X", "0990000000001", "2087-08", "ROL", Asientos),
            ExportService.ExportRegistroContableToDocFullPath(Path.Combine(Dir, "rc.x"), "EMPRESA X", "0990000000001", "2087-08", "ROL", Asientos),
        };
        Assert.Equal(new[] { ".html", ".xls", ".doc" }, rutas.Select(Path.GetExtension));
        foreach (var html in rutas.Select(File.ReadAllText))
        {
            Assert.Contains("EMPRESA X", html);
            Assert.Contains("IESS POR PAGAR", html);
            Assert.Contains("113.40", html);
        }

        // The XML export gets no company name or RUC, only the period, the type and the entries.
        var xml = XDocument.Load(ExportService.ExportRegistroContableToXmlFullPath(Path.Combine(Dir, "rc.xml"), "2087-08", "ROL", Asientos));

        Assert.Equal("2087-08", xml.Root!.Element("Periodo")!.Value);
        // Each entry keeps its input order, and both sides are written with two decimals,
        // including the "0.00" of the empty side.
        Assert.Equal(new[] { "510000|113.40|0.00", "210001|0.00|113.40" },
            xml.Root.Element("Asientos")!.Elements("Asiento")
                .Select(a => $"{a.Element("Cuenta")!.Value}|{a.Element("Debe")!.Value}|{a.Element("Haber")!.Value}"));
    }
}
