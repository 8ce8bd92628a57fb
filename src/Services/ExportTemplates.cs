/*
 * Builds self-contained HTML reports as strings: an individual pay slip and an accounting register
 * listing. Both embed the company logo from GetLogoEmpresaHtml as a base64 data URI, so the saved
 * file needs no image next to it. Each text value is HTML-encoded, while formatted numbers and the
 * logo markup are inserted as they are. ExportServicePro saves the pay slip string as its HTML,
 * XLS and DOC files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace ROLPAGOS360.Services
{
    public static class ExportTemplates
    {
        /// <summary>
        /// Uses the same folder, file name and extension order as the PDF logo. Returns an img tag,
        /// or an empty string when no file exists or reading throws, which leaves the logo box
        /// empty.
        /// </summary>
        private static string GetLogoEmpresaHtml()
        {
            try
            {
                string logosDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Nomina360Pro", "Logos");
                string logoPath = "";
                string[] exts = new[] { ".png", ".jpg", ".jpeg" };
                foreach (var ext in exts)
                {
                    string p = System.IO.Path.Combine(logosDir, $"logo_empresa_{Data.Db.EmpresaActualId}{ext}");
                    if (System.IO.File.Exists(p)) { logoPath = p; break; }
                }
                if (string.IsNullOrWhiteSpace(logoPath)) return "";
                var bytes = System.IO.File.ReadAllBytes(logoPath);
                string base64 = Convert.ToBase64String(bytes);
                // A .png gets image/png, and both .jpg and .jpeg get image/jpeg.
                string mime = System.IO.Path.GetExtension(logoPath).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg";
                return $"<img class='logoEmpresa' src='data:{mime};base64,{base64}' />";
            }
            catch { return ""; }
        }

        /// <summary>
        /// emp must not be null, since its fields are read directly. The totals and net amount
        /// printed are the arguments given, not sums of the listed rows.
        /// </summary>
        public static string BuildRolIndividualHtmlPro(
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
            // A blank company name prints EMPRESA, and a null or blank RUC prints nothing after
            // "RUC:".
            empresaNombre = string.IsNullOrWhiteSpace(empresaNombre) ? "EMPRESA" : empresaNombre;
            ruc = string.IsNullOrWhiteSpace(ruc) ? "" : ruc;
            if (items == null) items = new List<ViewModels.IndividualesViewModel.RolIndividualItem>();

            // Ingresos / Egresos
            var ing = items
                .Where(x => (x.Tipo ?? "").Trim().ToUpperInvariant() == "INGRESO" || x.Ingreso > 0)
                .Where(x => incluirCeros || x.Ingreso != 0)
                .ToList();

            // Every row whose Tipo is not INGRESO counts as a deduction, and so does an INGRESO
            // row with a positive Egreso. An INGRESO row with Ingreso 500 and Egreso 20 therefore
            // appears in both tables.
            var egr = items
                .Where(x => (x.Tipo ?? "").Trim().ToUpperInvariant() != "INGRESO" || x.Egreso > 0)
                .Where(x => incluirCeros || x.Egreso != 0)
                .ToList();

            string esc(string s) => WebUtility.HtmlEncode(s ?? "");
            string Money(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

            // The name is surname first. A missing part leaves no stray space, so only Nombres
            // "Ana" gives "Ana".
            string nombre = ((emp.Apellidos ?? "").Trim() + " " + (emp.Nombres ?? "").Trim()).Trim();
            string depto = emp.Departamento ?? "";
            string cargo = emp.Cargo ?? "";
            string codEmp = emp.CodigoTrabajador ?? "";
            // The payment date is today's date in Spanish month words, not taken from periodo as
            // in the PDF.
            string fechaPago = DateTime.Today.ToString("dd 'de' MMMM 'de' yyyy", new System.Globalization.CultureInfo("es-EC"));
            string logoEmpresaHtml = GetLogoEmpresaHtml();

            var sbIng = new StringBuilder();
            foreach (var r in ing)
                sbIng.AppendLine($"<tr><td class='c'>{esc(r.Concepto)}</td><td class='m'>{Money(r.Ingreso)}</td></tr>");

            var sbEgr = new StringBuilder();
            foreach (var r in egr)
                sbEgr.AppendLine($"<tr><td class='c'>{esc(r.Concepto)}</td><td class='m'>{Money(r.Egreso)}</td></tr>");

            // Doubled braces are literal CSS braces in this interpolated string, and single braces
            // insert values. FORMA PAGO is always CHEQUE here, and SALARIO is emp.Sueldo in
            // two-decimal form.
            return $@"
<!doctype html>
<html>
<head>
<meta charset='utf-8'/>
<title>ROL INDIVIDUAL {esc(emp.Cedula)} {esc(periodo)}</title>
<style>
body{{font-family:Calibri, Arial, sans-serif; margin:18px; color:#111;}}
.header{{position:relative; min-height:80px; margin-bottom:8px;}}
.logoBox{{position:absolute; left:0; top:0; width:120px; height:70px; display:flex; align-items:center; justify-content:flex-start;}}
.logoEmpresa{{max-width:115px; max-height:65px; object-fit:contain;}}
.title{{text-align:center; font-size:22px; font-weight:700;}}
.sub{{font-weight:700; margin-top:6px;}}
.row{{display:flex; justify-content:space-between; gap:24px; margin-top:14px;}}
.box{{flex:1;}}
table{{width:100%; border-collapse:collapse; font-size:14px;}}
th,td{{border:1px solid #333; padding:6px;}}
th{{background:#f2f2f2;}}
.m{{text-align:right; white-space:nowrap;}}
.c{{text-align:left;}}
.tot{{font-weight:700;}}
.meta{{margin-top:10px;}}
.meta b{{display:inline-block; min-width:120px;}}
@media print {{ body{{margin:0;}} }}
</style>
</head>
<body>

<div class='header'>
  <div class='logoBox'>{logoEmpresaHtml}</div>
  <div class='title'>{esc(empresaNombre)}</div>
  <div class='sub' style='text-align:center;'>RUC: {esc(ruc)}</div>
  <div class='sub' style='text-align:center;'>ROL DE PAGOS LIQUIDACIÓN INDIVIDUAL</div>
</div>

<div class='meta'>
  <div><b>NOMBRE:</b> {esc(nombre)} &nbsp;&nbsp; <b>CÉDULA:</b> {esc(emp.Cedula)} &nbsp;&nbsp; <b>PERÍODO:</b> {esc(periodo)}</div>
  <div><b>DEPARTAM:</b> {esc(depto)} &nbsp;&nbsp; <b>CARGO:</b> {esc(cargo)} &nbsp;&nbsp; <b>COD. EMPL.:</b> {esc(codEmp)}</div>
  <div><b>FECHA PAGO:</b> {esc(fechaPago)} &nbsp;&nbsp; <b>FORMA PAGO:</b> CHEQUE &nbsp;&nbsp; <b>SALARIO:</b> {Money(emp.Sueldo)}</div>
</div>

<div class='row'>
  <div class='box'>
    <div class='sub' style='text-align:center;'>=== INGRESOS ===</div>
    <table>
      <tr><th>CONCEPTO</th><th class='m'>VALOR</th></tr>
      {sbIng}
      <tr class='tot'><td class='c'>TOTAL =&gt;</td><td class='m'>{Money(totalIng)}</td></tr>
    </table>
  </div>

  <div class='box'>
    <div class='sub' style='text-align:center;'>=== DESCUENTOS ===</div>
    <table>
      <tr><th>CONCEPTO</th><th class='m'>VALOR</th></tr>
      {sbEgr}
      <tr class='tot'><td class='c'>TOTAL =&gt;</td><td class='m'>{Money(totalEgr)}</td></tr>
      <tr class='tot'><td class='c'>VALOR A RECIBIR =&gt;</td><td class='m'>{Money(neto)}</td></tr>
    </table>
  </div>
</div>

</body>
</html>";
        }

        public static string BuildRegistroContableHtml(
            string empresaNombre,
            string ruc,
            string periodo,
            string tipoSeleccionado,
            List<Models.AsientoContableModel> asientos)
        {
            static string Esc(string s)
                => System.Net.WebUtility.HtmlEncode(s ?? "");

            static string Money(decimal v)
                => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

            empresaNombre = string.IsNullOrWhiteSpace(empresaNombre)
                ? "EMPRESA"
                : empresaNombre;

            ruc = string.IsNullOrWhiteSpace(ruc)
                ? ""
                : ruc;

            periodo = periodo ?? "";
            tipoSeleccionado = tipoSeleccionado ?? "TODOS";
            asientos = asientos ?? new List<Models.AsientoContableModel>();

            // The totals come from the listed entries themselves. Debe 1500.00 and Haber 1450.00
            // show DIF: 50.00, and an empty list shows 0.00 three times under the header.
            decimal totalDebe = asientos.Sum(a => a.Debe);
            decimal totalHaber = asientos.Sum(a => a.Haber);
            decimal diferencia = totalDebe - totalHaber;

            string logoEmpresaHtml = GetLogoEmpresaHtml();

            var sb = new StringBuilder();

            // Each entry adds seven cells in the same order as the seven header columns. Fecha is
            // printed as stored, without date formatting.
            foreach (var item in asientos)
            {
                sb.AppendLine("<tr>");
                sb.AppendLine($"<td>{Esc(item.Fecha)}</td>");
                sb.AppendLine($"<td>{Esc(item.Tipo)}</td>");
                sb.AppendLine($"<td>{Esc(item.Cuenta)}</td>");
                sb.AppendLine($"<td>{Esc(item.NombreCuenta)}</td>");
                sb.AppendLine($"<td class='m'>{Money(item.Debe)}</td>");
                sb.AppendLine($"<td class='m'>{Money(item.Haber)}</td>");
                sb.AppendLine($"<td>{Esc(item.Referencia)}</td>");
                sb.AppendLine("</tr>");
            }

            // The totals row's first cell spans the four text columns, so the Debe and Haber
            // totals fall under their own headers.
            return $@"
<!doctype html>
<html>
<head>
<meta charset='utf-8'/>
<title>REGISTRO CONTABLE {Esc(periodo)}</title>
<style>
body{{font-family:Calibri, Arial, sans-serif; margin:18px; color:#111;}}
.header{{position:relative; min-height:92px; border-bottom:2px solid #2563eb; margin-bottom:14px; padding-bottom:8px;}}
.logoBox{{position:absolute; left:0; top:0; width:135px; height:78px; display:flex; align-items:center; justify-content:flex-start;}}
.logoEmpresa{{max-width:125px; max-height:72px; object-fit:contain;}}
.title{{text-align:center; font-size:22px; font-weight:700;}}
.sub{{font-weight:700; margin-top:6px; text-align:center;}}
.meta{{margin-top:10px; font-size:14px;}}
table{{width:100%; border-collapse:collapse; font-size:13px; margin-top:12px;}}
th,td{{border:1px solid #333; padding:6px;}}
th{{background:#f2f2f2; text-align:left;}}
.m{{text-align:right; white-space:nowrap;}}
.tot{{font-weight:700; background:#f2f2f2;}}
.footer{{margin-top:18px; font-size:11px; color:#555; border-top:1px solid #ccc; padding-top:6px;}}
@media print {{ body{{margin:0;}} }}
</style>
</head>
<body>

<div class='header'>
  <div class='logoBox'>{logoEmpresaHtml}</div>
  <div class='title'>{Esc(empresaNombre)}</div>
  <div class='sub'>RUC: {Esc(ruc)}</div>
  <div class='sub'>REGISTRO CONTABLE</div>
</div>

<div class='meta'>
  <div><b>PERÍODO:</b> {Esc(periodo)} &nbsp;&nbsp; <b>TIPO:</b> {Esc(tipoSeleccionado)}</div>
</div>

<table>
  <tr>
    <th style='width:105px;'>Fecha</th>
    <th style='width:115px;'>Tipo</th>
    <th style='width:105px;'>Cuenta</th>
    <th>Nombre Cuenta</th>
    <th style='width:105px;' class='m'>Debe</th>
    <th style='width:105px;' class='m'>Haber</th>
    <th style='width:210px;'>Referencia</th>
  </tr>
  {sb}
  <tr class='tot'>
    <td colspan='4' class='m'>TOTALES =&gt;</td>
    <td class='m'>{Money(totalDebe)}</td>
    <td class='m'>{Money(totalHaber)}</td>
    <td class='m'>DIF: {Money(diferencia)}</td>
  </tr>
</table>

<div class='footer'>NÓMINA 360 PRO - Reporte generado automáticamente</div>

</body>
</html>";
        }
    }
}
