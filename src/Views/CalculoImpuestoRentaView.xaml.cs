/*
 * Test handler for the annual RDEP report. It builds per-employee yearly totals through
 * RdepService and previews them in a message box. It then has RdepXmlService turn the totals into
 * an XML document, which is saved in an RDEP folder on the desktop. Any exception in these steps
 * is shown in full rather than rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Views
{
    public partial class CalculoImpuestoRentaView : UserControl
    {
        public CalculoImpuestoRentaView()
        {
            InitializeComponent();
        }

        private void BtnProbarRdep_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The year is fixed here and is used both to select the data and in the file name,
                // so each run overwrites the same output file.
                int anio = 2025;

                var detalle = RdepService.GenerarDetalleAnual(anio);

                string resumen = "";

                // One text block per employee, holding salary, overtime, both bonuses, the IESS
                // contribution and the taxable base, separated by blank lines.
                foreach (var item in detalle)
                {
                    resumen +=

    $"{item.ApellidosNombres}\n" +

    $"  Sueldo: {item.Sueldo}\n" +

    $"  Extras: {item.HorasExtras}\n" +

    $"  13ro: {item.DecimoTercero}\n" +

    $"  14to: {item.DecimoCuarto}\n" +

    $"  IESS: {item.AporteIessPersonal}\n" +

    $"  Base: {item.BaseImponible}\n\n";
                }

                MessageBox.Show(resumen, "Preview RDEP");

                var xml = RdepXmlService.GenerarXmlRdep(
                    anio,
                    "TU_RUC_AQUI",
                    "TU_RAZON_SOCIAL_AQUI",
                    detalle);

                string carpeta = System.IO.Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.Desktop),
                    "RDEP");

                // CreateDirectory does nothing when the folder already exists, so repeated runs do
                // not fail at this step.
                Directory.CreateDirectory(carpeta);

                string ruta = Path.Combine(
                    carpeta,
                    $"RDEP_{anio}.xml");

                xml.Save(ruta);

                MessageBox.Show(
                    $"XML RDEP generado correctamente:\n{ruta}",
                    "RDEP",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error RDEP");
            }
        }
    }
}
