/*
 * Turns a list of report rows into an rdep XML document. The root holds the year, the employer id
 * and the business name, followed by a detalles element with one detalle per row in list order.
 * Amounts go through one invariant two-decimal formatter, flags become "1" or "0", and strings are
 * trimmed with null read as empty. GuardarXml then writes the finished document to a path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Data
{
    public static class RdepXmlService
    {
        public static XDocument GenerarXmlRdep(int anio, string rucEmpleador, string razonSocial, List<RdepDetalleModel> empleados)
        {
            // Invariant culture with "0.00" gives a dot separator, no thousands grouping and
            // exactly two decimals: 1234.5 becomes "1234.50".
            string F(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

            // The year is zero-padded to four digits, so 2024 stays "2024" and 999 becomes "0999".
            var root = new XElement("rdep",
                new XElement("anio", anio.ToString("0000")),
                new XElement("ruc", (rucEmpleador ?? "").Trim()),
                new XElement("razonSocial", (razonSocial ?? "").Trim())
            );

            var detalles = new XElement("detalles");

            // A null list gives an empty detalles element instead of an exception.
            if (empleados == null)
                empleados = new List<RdepDetalleModel>();

            foreach (var e in empleados)
            {
                // The total comes from the model's own property; this method does no arithmetic on
                // the amounts.
                decimal totalIngresosGravadosEstePatrono = e.TotalIngresosGravadosEsteEmpleador;

                // Child order follows construction order, so moving a line changes element order
                // in the output. A null TipoTrabajador falls back to "01", and sistemaSalarioNeto
                // is written as a plain invariant integer.
                detalles.Add(
                    new XElement("detalle",
                        new XElement("tpId", (e.TipoIdentificacion ?? "").Trim()),
                        new XElement("id", (e.NumeroIdentificacion ?? "").Trim()),
                        new XElement("apellidosNombres", (e.ApellidosNombres ?? "").Trim()),
                        new XElement("tipoTrabajador", (e.TipoTrabajador ?? "01").Trim()),
                        new XElement("discapacidad", e.TieneDiscapacidad ? "1" : "0"),
                        new XElement("sustituto", e.EsSustituto ? "1" : "0"),

                        new XElement("sueldo", F(e.Sueldo)),
                        new XElement("horasExtras", F(e.HorasExtras)),
                        new XElement("decimoTercero", F(e.DecimoTercero)),
                        new XElement("decimoCuarto", F(e.DecimoCuarto)),
                        new XElement("otrosIngresos", F(e.OtrosIngresos)),
                        new XElement("fondosReserva", F(e.FondosReserva)),
                        new XElement("utilidades", F(e.Utilidades)),
                        new XElement("compensacionSalarioDigno", F(e.CompensacionSalarioDigno)),
                        new XElement("otrosIngresosNoGravados", F(e.OtrosIngresosNoGravados)),

                        new XElement("ingresosGravadosOtrosEmpleadores", F(e.IngresosGravadosOtrosEmpleadores)),
                        new XElement("impuestoRentaAsumidoPorEsteEmpleador", F(e.ImpuestoRentaAsumidoPorEsteEmpleador)),

                        new XElement("sistemaSalarioNeto", e.SistemaSalarioNeto.ToString(CultureInfo.InvariantCulture)),

                        new XElement("iessPersonalEsteEmpleador", F(e.AporteIessPersonal)),
                        new XElement("iessPersonalOtrosEmpleadores", F(e.AporteIessOtrosEmpleadores)),

                        new XElement("gastosVivienda", F(e.GastosVivienda)),
                        new XElement("gastosSalud", F(e.GastosSalud)),
                        new XElement("gastosEducacion", F(e.GastosEducacion)),
                        new XElement("gastosAlimentacion", F(e.GastosAlimentacion)),
                        new XElement("gastosVestimenta", F(e.GastosVestimenta)),
                        new XElement("gastosTurismo", F(e.GastosTurismo)),
                        new XElement("totalGastosPersonales", F(e.TotalGastosPersonales)),

                        new XElement("exoneracionDiscapacidad", F(e.ExoneracionDiscapacidad)),
                        new XElement("exoneracionTerceraEdad", F(e.ExoneracionTerceraEdad)),

                        new XElement("baseImponibleGravada", F(e.BaseImponible)),
                        new XElement("impuestoRentaCausado", F(e.ImpuestoRentaCausado)),
                        new XElement("rebajaGastosPersonales", F(e.RebajaGastosPersonales)),
                        new XElement("impuestoRentaDespuesRebaja", F(e.ImpuestoRentaDespuesRebaja)),
                        new XElement("impuestoRetenidoAsumidoOtrosEmpleadores", F(e.ImpuestoRetenidoAsumidoOtrosEmpleadores)),
                        new XElement("impuestoAsumidoEsteEmpleador", F(e.ImpuestoAsumidoEsteEmpleador)),
                        new XElement("retencionRentaEsteEmpleador", F(e.RetencionRenta)),

                        new XElement("totalIngresosGravadosEsteEmpleador", F(totalIngresosGravadosEstePatrono)),
                        new XElement("ingresosMateriaGravadaContribucionEsteEmpleador", F(e.IngresosMateriaGravadaContribucionEsteEmpleador)),
                        new XElement("ingresosMateriaGravadaContribucionOtrosEmpleadores", F(e.IngresosMateriaGravadaContribucionOtrosEmpleadores))
                    )
                );
            }

            // Added last, so detalles follows the three header elements.
            root.Add(detalles);

            // The declaration states version 1.0, utf-8 and standalone yes.
            return new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                root
            );
        }

        public static void GuardarXml(XDocument doc, string fullPath)
        {
            // XDocument.Save creates the file or replaces an existing one at that path.
            doc.Save(fullPath);
        }
    }
}
