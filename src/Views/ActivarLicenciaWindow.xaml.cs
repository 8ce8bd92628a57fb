/*
 * Dialog that passes the trimmed key text to LicenciaService.ActivarConClave and shows the message
 * the service returns. On success it sets DialogResult to true, which MainWindow reads to reopen
 * itself. On failure the dialog stays open for another attempt.
 */
using System;
using System.Windows;
using ROLPAGOS360.Services;

namespace ROLPAGOS360.Views
{
    public partial class ActivarLicenciaWindow : Window
    {
        public ActivarLicenciaWindow()
        {
            InitializeComponent();
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Activar_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes an empty string, so the service always receives a non-null key.
            bool activado = LicenciaService.ActivarConClave(TxtClave.Text?.Trim() ?? "", out string mensaje);

            if (activado)
            {
                MessageBox.Show(mensaje + "\n\nEl sistema se reiniciará para aplicar la licencia.",
                    "Licencia activada", MessageBoxButton.OK, MessageBoxImage.Information);

                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(mensaje, "No se pudo activar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
