/*
 * Turns a list of RDEP detail records into an XML document. A header holds the year, RUC and
 * company name, followed by one empleado element per record in list order. Each empleado groups
 * identification, income, IESS, personal expenses, exemptions and income-tax amounts into nested
 * elements. Text goes through Clean, amounts through M, and booleans become SI or NO. The document
 * is built and returned but not saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Services
{
    public static class RdepXmlService
    {
        /// <summary>
        /// A null list produces a document with an empty empleados element. Every item in the list
        /// must be non-null, because each item's properties are read.
        /// </summary>
        public static XDocument GenerarXmlRdep(
            int anio,
            string ruc,
            string razonSocial,
            List<RdepDetalleModel> detalles)
        {
            if (detalles == null)
                detalles = new List<RdepDetalleModel>();

            // The whole tree is built in one expression, and XElement enumerates the Select while
            // constructing, so later changes to detalles do not alter the document. Elements
            // within each group are written in argument order, so reordering arguments changes the
            // XML layout.
            var doc = new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement("rdep",
                    new XElement("anio", anio),
                    new XElement("ruc", Clean(ruc)),
                    new XElement("razonSocial", Clean(razonSocial)),
                    new XElement("empleados",
                        detalles.Select(d =>
                            new XElement("empleado",
                                new XElement("tipoIdentificacion", Clean(d.TipoIdentificacion)),
                                new XElement("numeroIdentificacion", Clean(d.NumeroIdentificacion)),
                                new XElement("apellidosNombres", Clean(d.ApellidosNombres)),
                                new XElement("tipoTrabajador", Clean(d.TipoTrabajador)),
                                new XElement("tieneDiscapacidad", d.TieneDiscapacidad ? "SI" : "NO"),
                                new XElement("esSustituto", d.EsSustituto ? "SI" : "NO"),
                                new XElement("sistemaSalarioNeto", d.SistemaSalarioNeto),

                                new XElement("ingresos",
                                    new XElement("sueldo", M(d.Sueldo)),
                                    new XElement("horasExtras", M(d.HorasExtras)),
                                    new XElement("decimoTercero", M(d.DecimoTercero)),
                                    new XElement("decimoCuarto", M(d.DecimoCuarto)),
                                    new XElement("otrosIngresos", M(d.OtrosIngresos)),
                                    new XElement("fondosReserva", M(d.FondosReserva)),
                                    new XElement("utilidades", M(d.Utilidades)),
                                    new XElement("compensacionSalarioDigno", M(d.CompensacionSalarioDigno)),
                                    new XElement("otrosIngresosNoGravados", M(d.OtrosIngresosNoGravados)),
                                    new XElement("ingresosGravadosOtrosEmpleadores", M(d.IngresosGravadosOtrosEmpleadores)),
                                    new XElement("totalIngresosGravadosEsteEmpleador", M(d.TotalIngresosGravadosEsteEmpleador))
                                ),

                                new XElement("iess",
                                    new XElement("aporteIessPersonal", M(d.AporteIessPersonal)),
                                    new XElement("aporteIessOtrosEmpleadores", M(d.AporteIessOtrosEmpleadores))
                                ),

                                new XElement("gastosPersonales",
                                    new XElement("vivienda", M(d.GastosVivienda)),
                                    new XElement("salud", M(d.GastosSalud)),
                                    new XElement("educacion", M(d.GastosEducacion)),
                                    new XElement("alimentacion", M(d.GastosAlimentacion)),
                                    new XElement("vestimenta", M(d.GastosVestimenta)),
                                    new XElement("turismo", M(d.GastosTurismo)),
                                    new XElement("totalGastosPersonales", M(d.TotalGastosPersonales))
                                ),

                                new XElement("exoneraciones",
                                    new XElement("exoneracionDiscapacidad", M(d.ExoneracionDiscapacidad)),
                                    new XElement("exoneracionTerceraEdad", M(d.ExoneracionTerceraEdad))
                                ),

                                new XElement("impuestoRenta",
                                    new XElement("baseImponible", M(d.BaseImponible)),
                                    new XElement("impuestoRentaCausado", M(d.ImpuestoRentaCausado)),
                                    new XElement("rebajaGastosPersonales", M(d.RebajaGastosPersonales)),
                                    new XElement("impuestoRentaDespuesRebaja", M(d.ImpuestoRentaDespuesRebaja)),
                                    new XElement("impuestoRetenidoAsumidoOtrosEmpleadores", M(d.ImpuestoRetenidoAsumidoOtrosEmpleadores)),
                                    new XElement("impuestoAsumidoEsteEmpleador", M(d.ImpuestoAsumidoEsteEmpleador)),
                                    new XElement("retencionRenta", M(d.RetencionRenta))
                                )
                            )
                        )
                    )
                )
            );

            return doc;
        }

        /// <summary>
        /// Rounds to two decimals using Math.Round's default banker's rounding, then formats with a
        /// dot separator whatever the machine culture. Examples: 2.345 becomes 2.34, 2.355 becomes
        /// 2.36 and 567 becomes 567.00.
        /// </summary>
        private static string M(decimal value)
        {
            return Math.Round(value, 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims every text value and turns null into an empty string, so missing strings produce
        /// empty elements.
        /// </summary>
        private static string Clean(string value)
        {
            return (value ?? "").Trim();
        }
    }
}
