/*
 * Writes one employee's individual pay slip to disk in one of four formats and returns the path it
 * wrote. The HTML, XLS and DOC exports save the same markup from
 * ExportTemplates.BuildRolIndividualHtmlPro and differ only in the file extension. The PDF export
 * draws the page itself with PDFsharp. It reads employee and item fields by reflection through
 * GetProp and GetDecimal, which try several property names in turn. Each export creates the target
 * folder first, so the path needs a directory part.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using ROLPAGOS360.Data;

namespace ROLPAGOS360.Services
{
    public static class ExportServicePro
    {
        // =====================================================
        // EXPORTACIONES CLÁSICAS HTML/PDF GENERADAS EN C#
        // =====================================================
        public static string ExportIndividualToHtmlTemplateProFullPath(
            string path,
            string empresaNombre,
            string ruc,
            Models.EmpleadoModel emp,
            string periodo,
            List<ViewModels.IndividualesViewModel.RolIndividualItem> items,
            decimal totalIng,
            decimal totalEgr,
            decimal neto,
            bool incluirCeros)
        {
            // The file is written at path exactly as given, with no extension change, unlike the
            // XLS, DOC and PDF exports.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            string html = ExportTemplates.BuildRolIndividualHtmlPro(
                empresaNombre,
                ruc,
                emp,
                periodo,
                items,
                totalIng,
                totalEgr,
                neto,
                incluirCeros);

            // WriteAllText replaces any existing file at that path.
            File.WriteAllText(path, html, Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Draws an A4 slip in this order: logo and centered company header, a two-column block of
        /// employee data, the INGRESOS table, the DESCUENTOS table, the net amount box and two
        /// signature lines. The local functions share the captured page, gfx and y. y is a running
        /// vertical cursor in points from the page top, and each step reads it and moves it down,
        /// so the order of the calls below sets the layout.
        /// </summary>
        public static string ExportIndividualToPdfTemplateProFullPath(
            string path,
            string empresaNombre,
            string ruc,
            Models.EmpleadoModel emp,
            string periodo,
            List<ViewModels.IndividualesViewModel.RolIndividualItem> items,
            decimal totalIng,
            decimal totalEgr,
            decimal neto,
            bool incluirCeros,
            string formaPago)
        {
            // Invariant two-decimal text with no thousands separator, so 1234.5 prints as 1234.50
            // under any thread culture.
            string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

            // Makes the code-page encodings available through Encoding.GetEncoding for the rest of
            // the process.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // PDFsharp 6 resolves "Arial" from the Windows fonts only when told to; setting the same
            // value again on a later export is accepted.
            PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;

            // Only the .pdf file is written. A path ending in .html becomes the same name with
            // .pdf, and a path with no extension gets .pdf appended.
            string pdfPath = Path.ChangeExtension(path, ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(pdfPath)!);

            // A null list gives sections with no item rows, but their TOTAL rows still print
            // totalIng and totalEgr.
            if (items == null) items = new List<ViewModels.IndividualesViewModel.RolIndividualItem>();

            // A blank payment form prints TRANSFERENCIA. Otherwise the value is trimmed and
            // upper-cased, so " cheque " prints CHEQUE.
            string formaPagoReporte = string.IsNullOrWhiteSpace(formaPago) ? "TRANSFERENCIA" : formaPago.Trim().ToUpperInvariant();

            using var document = new PdfSharp.Pdf.PdfDocument();

            PdfSharp.Pdf.PdfPage page = document.AddPage();
            page.Size = PdfSharp.PageSize.A4;

            var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);

            // Tamaño normal/elegante, no microscópico
            var fontTitle = new PdfSharp.Drawing.XFont("Arial", 14, PdfSharp.Drawing.XFontStyleEx.Bold);
            var fontBold = new PdfSharp.Drawing.XFont("Arial", 9, PdfSharp.Drawing.XFontStyleEx.Bold);
            var font = new PdfSharp.Drawing.XFont("Arial", 9, PdfSharp.Drawing.XFontStyleEx.Regular);
            var fontSmall = new PdfSharp.Drawing.XFont("Arial", 8, PdfSharp.Drawing.XFontStyleEx.Regular);

            // On A4, about 595 points wide, a 38-point margin on each side leaves a contentWidth
            // of about 519 points.
            double margin = 38;
            double y = 42;
            double contentWidth = page.Width.Point - (margin * 2);

            void DrawText(string text, double x, double yy, PdfSharp.Drawing.XFont f)
            {
                // yy is the baseline of the text, not its top, and null prints as nothing.
                gfx.DrawString(text ?? "", f, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XPoint(x, yy));
            }

            // The text is right-aligned inside a box that starts at x and is "width" wide. Its top
            // sits 10 points above yy so it lines up with DrawText baselines at the same yy.
            void DrawRight(string text, double x, double yy, double width, PdfSharp.Drawing.XFont f)
            {
                gfx.DrawString(text ?? "", f, PdfSharp.Drawing.XBrushes.Black,
                    new PdfSharp.Drawing.XRect(x, yy - 10, width, 14),
                    PdfSharp.Drawing.XStringFormats.TopRight);
            }

            // Looks for logo_empresa_ plus the current company id under the shared application
            // data folder. It tries .png, then .jpg, then .jpeg, and the first file found wins.
            void DrawLogoEmpresa()
            {
                try
                {
                    string logosDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Nomina360Pro", "Logos");
                    string logoPath = "";
                    string[] exts = new[] { ".png", ".jpg", ".jpeg" };
                    foreach (var ext in exts)
                    {
                        string p = Path.Combine(logosDir, $"logo_empresa_{Db.EmpresaActualId}{ext}");
                        if (File.Exists(p)) { logoPath = p; break; }
                    }
                    if (string.IsNullOrWhiteSpace(logoPath)) return;
                    using var img = PdfSharp.Drawing.XImage.FromFile(logoPath);
                    double maxW = 85;
                    double maxH = 55;
                    // The image is scaled to fit in 85 by 55 points while keeping its shape. A 340
                    // by 110 pixel logo gives min(0.25, 0.5) = 0.25, so it is drawn 85 by 27.5.
                    // Small images are scaled up the same way.
                    double ratio = Math.Min(maxW / img.PixelWidth, maxH / img.PixelHeight);
                    double w = img.PixelWidth * ratio;
                    double h = img.PixelHeight * ratio;
                    // The logo is drawn at the current y, top-left of the content area. This does
                    // not move y, so the centered header text is drawn over the same band.
                    gfx.DrawImage(img, margin, y, w, h);
                }
                catch { }
            }

            // Draws one table: a title right-aligned across the content width, a header row, one
            // 20-point row per item, and a TOTAL row. It leaves y just below the table. The TOTAL
            // comes from the totalIng or totalEgr argument, not from adding up the rows drawn.
            void DrawSection(string title, List<object> rows, bool esIngreso)
            {
                DrawRight(title, margin, y, contentWidth, fontBold);
                y += 16;

                // The value column is a fixed 150 points, and the description column takes the
                // rest, about 369 points on A4.
                double descW = contentWidth - 150;
                double valW = 150;
                double headerH = 20;

                gfx.DrawRectangle(PdfSharp.Drawing.XPens.Black, margin, y, descW, headerH);
                gfx.DrawRectangle(PdfSharp.Drawing.XPens.Black, margin + descW, y, valW, headerH);
                // The 264-point box (369/2 + 80) right-aligns CONCEPTO so it ends near the middle
                // of the description column.
                DrawRight("CONCEPTO", margin, y + 14, descW / 2 + 80, fontBold);
                // Right-aligning in valW - 6 keeps amounts 6 points inside the cell's right
                // border.
                DrawRight("VALOR", margin + descW, y + 14, valW - 6, fontBold);
                y += headerH;

                foreach (var item in rows)
                {
                    // The page check runs only before item rows. Once a row would start past 90
                    // points from the bottom, the captured page and gfx are replaced, so every
                    // later drawing, including the next section and the signatures, goes on the
                    // new page.
                    if (y > page.Height.Point - 90)
                    {
                        page = document.AddPage();
                        page.Size = PdfSharp.PageSize.A4;
                        gfx.Dispose();
                        gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                        y = 45;
                    }

                    // The first name that matches a property with a non-null value supplies the
                    // text, for example Concepto before Nombre.
                    string concepto = GetProp(item, "Concepto", "Nombre", "Descripcion", "Rubro");
                    decimal valor = esIngreso
                        ? GetDecimal(item, "Ingreso", "Ingresos", "ValorIngreso")
                        : GetDecimal(item, "Descuento", "Egreso", "Egresos", "ValorDescuento");

                    DrawText(concepto, margin + 8, y + 14, fontSmall);
                    DrawRight(Money(valor), margin + descW, y + 14, valW - 6, fontSmall);
                    y += headerH;
                }

                decimal total = esIngreso ? totalIng : totalEgr;
                gfx.DrawRectangle(PdfSharp.Drawing.XPens.Black, margin, y, descW, headerH);
                gfx.DrawRectangle(PdfSharp.Drawing.XPens.Black, margin + descW, y, valW, headerH);
                DrawText("TOTAL =>", margin + 8, y + 14, fontBold);
                DrawRight(Money(total), margin + descW, y + 14, valW - 6, fontBold);
                y += headerH;
            }

            // Encabezado
            document.Info.Title = "Rol de pagos liquidación individual";
            // Starts the header at 42 points, the same start the logo is drawn at.
            y = 42;
            // PDF (standalone, no HTML)
            string nombre = GetProp(emp, "NombreCompleto", "Nombre", "Empleado", "Nombres");
            string cedula = GetProp(emp, "Cedula", "Identificacion", "Ruc");
            string departamento = GetProp(emp, "Departamento", "Departam", "Area");
            string cargo = GetProp(emp, "Cargo", "Puesto");
            string codigo = GetProp(emp, "CodigoTrabajador");
            string salario = GetProp(emp, "Sueldo", "Salario", "SueldoMensual");
            // The salary falls back only when none of the three properties exists or all are null.
            // It then shows totalIng when there are items and that total is positive, and
            // otherwise 0.00.
            if (string.IsNullOrWhiteSpace(salario))
                salario = items.Count > 0 ? Money(totalIng > 0 ? totalIng : 0) : "0.00";

            DrawLogoEmpresa();
            // The company name, RUC and title are centered across the whole page width from x = 0,
            // not the content width.
            gfx.DrawString((empresaNombre ?? "EMPRESA").ToUpperInvariant(), fontTitle, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XRect(0, y + 6, page.Width.Point, 20), PdfSharp.Drawing.XStringFormats.TopCenter);
            gfx.DrawString("RUC: " + ruc, fontBold, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XRect(0, y + 26, page.Width.Point, 18), PdfSharp.Drawing.XStringFormats.TopCenter);
            gfx.DrawString("ROL DE PAGOS LIQUIDACIÓN INDIVIDUAL", fontBold, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XRect(0, y + 44, page.Width.Point, 18), PdfSharp.Drawing.XStringFormats.TopCenter);
            // Moves from 42 to 132 points, past the logo height and the three header lines.
            y += 90;

            // Labels sit at 63 and 373 points from the left edge, and each value starts 90 points
            // after its label. Each pair of label lines is 16 points apart.
            double leftLabel = margin + 25;
            double rightLabel = margin + 335;
            double gap = 90;

            DrawText("NOMBRE:", leftLabel, y, fontBold); DrawText(nombre, leftLabel + gap, y, font);
            DrawText("CÉDULA:", rightLabel, y, fontBold); DrawText(cedula, rightLabel + gap, y, font);
            y += 16;

            DrawText("DEPARTAM:", leftLabel, y, fontBold); DrawText(departamento, leftLabel + gap, y, font);
            DrawText("PERÍODO:", rightLabel, y, fontBold); DrawText(periodo ?? "", rightLabel + gap, y, font);
            y += 16;

            DrawText("CARGO:", leftLabel, y, fontBold); DrawText(cargo, leftLabel + gap, y, font);
            DrawText("COD. EMPL.:", rightLabel, y, fontBold); DrawText(codigo, rightLabel + gap, y, font);
            y += 16;

            DateTime fechaPago;
            try
            {
                // A period written as year-month gives the last day of that month, so February of
                // a leap year gives day 29. Extra dash parts are ignored. A null period, a missing
                // part, non-numeric text or a month outside 1 to 12 throws here and falls back to
                // the current date and time.
                var partes = (periodo ?? "").Split('-');
                int anio = int.Parse(partes[0]);
                int mes = int.Parse(partes[1]);
                fechaPago = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes));
            }
            catch { fechaPago = DateTime.Now; }

            DrawText("FECHA PAGO:", leftLabel, y, fontBold);
            // The es-EC culture prints the month name in Spanish.
            DrawText(fechaPago.ToString("dd 'de' MMMM 'de' yyyy", new CultureInfo("es-EC")), leftLabel + gap, y, font);

            DrawText("FORMA PAGO:", rightLabel, y, fontBold);
            DrawText(formaPagoReporte, rightLabel + gap, y, font);
            y += 16;

            DrawText("SALARIO:", rightLabel, y, fontBold);
            DrawText(salario, rightLabel + gap, y, font);
            y += 26;

            var filasIngresos = new List<object>();
            var filasDescuentos = new List<object>();

            foreach (var item in items)
            {
                decimal ingreso = GetDecimal(item, "Ingreso", "Ingresos", "ValorIngreso");
                decimal descuento = GetDecimal(item, "Descuento", "Egreso", "Egresos", "ValorDescuento");

                // Rows with both amounts zero are dropped unless incluirCeros is set.
                if (!incluirCeros && ingreso == 0 && descuento == 0) continue;

                // With incluirCeros on, a zero row goes to the section its Tipo names, as in the
                // HTML export.
                bool esTipoIngreso = GetProp(item, "Tipo").Trim().ToUpperInvariant() == "INGRESO";
                // A row with both a nonzero income and a nonzero deduction goes into both lists,
                // and each section shows only its own amount.
                if (ingreso != 0 || (incluirCeros && descuento == 0 && esTipoIngreso)) filasIngresos.Add(item);
                if (descuento != 0 || (incluirCeros && ingreso == 0 && !esTipoIngreso)) filasDescuentos.Add(item);
            }

            // The sections stack vertically with 18 points between them, and each continues from
            // the y the previous one left.
            DrawSection("INGRESOS", filasIngresos, true);
            y += 18;
            DrawSection("DESCUENTOS", filasDescuentos, false);

            y += 10;
            // These are the same widths as in DrawSection, so the net box lines up with the value
            // columns above.
            double totalDescW = contentWidth - 150;
            double totalValW = 150;
            gfx.DrawRectangle(PdfSharp.Drawing.XPens.Black, margin, y, totalDescW, 22);
            gfx.DrawRectangle(PdfSharp.Drawing.XPens.Black, margin + totalDescW, y, totalValW, 22);
            DrawText("VALOR A RECIBIR =>", margin + 5, y + 15, fontBold);
            DrawRight(Money(neto), margin + totalDescW, y + 15, totalValW - 6, fontBold);

            // The 70-point gap leaves room to sign above the lines.
            y += 70;

            // The signature block moves to a new page when it would start within 100 points of the
            // bottom, and then starts 90 points down.
            if (y > page.Height.Point - 100)
            {
                page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                gfx.Dispose();
                gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                y = 90;
            }

            double signW = 200;
            double xLeft = margin;
            // The right signature line ends at the right margin.
            double xRight = page.Width.Point - margin - signW;
            gfx.DrawLine(PdfSharp.Drawing.XPens.Black, xLeft, y, xLeft + signW, y);
            DrawText("RECIBÍ CONFORME", xLeft, y + 15, fontBold);
            DrawText("C.I.: " + cedula, xLeft, y + 30, font);

            gfx.DrawLine(PdfSharp.Drawing.XPens.Black, xRight, y, xRight + signW, y);
            DrawText("REPRESENTANTE LEGAL", xRight, y + 15, fontBold);

            // Save writes the file, and the using declaration disposes the document when the
            // method returns.
            document.Save(pdfPath);
            return pdfPath;
        }

        /// <summary>
        /// Saves the shared HTML slip under a .xls name. The content stays HTML and does not use
        /// the ClosedXML import.
        /// </summary>
        public static string ExportIndividualToXlsTemplateProFullPath(
            string path,
            string empresaNombre,
            string ruc,
            Models.EmpleadoModel emp,
            string periodo,
            List<ViewModels.IndividualesViewModel.RolIndividualItem> items,
            decimal totalIng,
            decimal totalEgr,
            decimal neto,
            bool incluirCeros)
        {
            var xlsPath = Path.ChangeExtension(path, ".xls");
            Directory.CreateDirectory(Path.GetDirectoryName(xlsPath)!);

            // Para mantener compatibilidad con Excel antiguo y no depender de Excel COM,
            // se exporta en formato HTML compatible.
            string html = ExportTemplates.BuildRolIndividualHtmlPro(
                empresaNombre,
                ruc,
                emp,
                periodo,
                items,
                totalIng,
                totalEgr,
                neto,
                incluirCeros);

            File.WriteAllText(xlsPath, html, Encoding.UTF8);
            return xlsPath;
        }

        public static string ExportIndividualToDocTemplateProFullPath(
            string path,
            string empresaNombre,
            string ruc,
            Models.EmpleadoModel emp,
            string periodo,
            List<ViewModels.IndividualesViewModel.RolIndividualItem> items,
            decimal totalIng,
            decimal totalEgr,
            decimal neto,
            bool incluirCeros)
        {
            // Saves the same HTML slip under a .doc name, replacing path's extension.
            var docPath = Path.ChangeExtension(path, ".doc");
            Directory.CreateDirectory(Path.GetDirectoryName(docPath)!);

            string html = ExportTemplates.BuildRolIndividualHtmlPro(
                empresaNombre,
                ruc,
                emp,
                periodo,
                items,
                totalIng,
                totalEgr,
                neto,
                incluirCeros);

            File.WriteAllText(docPath, html, Encoding.UTF8);
            return docPath;
        }

        // =====================================================
        // HELPERS
        // =====================================================
        private static string GetProp(object? obj, params string[] names)
        {
            // Returns the first non-null value among the named public instance properties, matched
            // ignoring case and tried in the order given, as invariant text. A missing property or
            // a null value moves on to the next name. A null obj or no match gives an empty
            // string.
            if (obj == null) return "";

            Type t = obj.GetType();

            foreach (string name in names)
            {
                PropertyInfo? prop = t.GetProperty(
                    name,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.IgnoreCase);

                if (prop == null) continue;

                object? value = prop.GetValue(obj);
                // Invariant text, so GetDecimal reads 113.40 as 113.40 under es-EC too.
                if (value != null)
                    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }

            return "";
        }

        /// <summary>
        /// Reads the property through GetProp, then strips dollar signs and commas before parsing.
        /// "$1,250.75" becomes 1250.75. Blank or unparseable text gives 0.
        /// </summary>
        private static decimal GetDecimal(object? obj, params string[] names)
        {
            string valor = GetProp(obj, names);

            if (string.IsNullOrWhiteSpace(valor))
                return 0;

            valor = valor
                .Replace("$", "")
                .Replace(",", "")
                .Trim();

            // The invariant parse is tried first and the es-EC one only if it fails.
            // NumberStyles.Any also accepts leading signs, spaces and exponents.
            if (decimal.TryParse(
                valor,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out decimal resultado))
            {
                return resultado;
            }

            if (decimal.TryParse(
                valor,
                NumberStyles.Any,
                new CultureInfo("es-EC"),
                out resultado))
            {
                return resultado;
            }

            return 0;
        }
    }
}
