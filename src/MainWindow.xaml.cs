/*
 * Main shell window that keeps the user name it was opened with, builds MainViewModel from it, and
 * shows the license-generation button only for a fixed set of admin names. Menu handlers open the
 * About, license activation and license generation dialogs, launch the update link through the
 * shell, or shut the application down. Ctrl+Shift+F1 swaps this window for LoginWindow. After a
 * successful activation a new MainWindow with the same user replaces this one, so MainViewModel is
 * rebuilt under the new license state.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.ViewModels;
using ROLPAGOS360.Views;

namespace ROLPAGOS360
{
    public partial class MainWindow : Window
    {
        private readonly string _usuarioActual;

        public MainWindow(string usuarioActual = "")
        {
            InitializeComponent();

            // A null argument collapses to an empty string, so the name stored for later checks is
            // never null.
            _usuarioActual = usuarioActual ?? "";

            DataContext = new MainViewModel(_usuarioActual);
            ConfigurarAccesosAdministrador();
        }

        private bool EsUsuarioAdmin()
        {
            string u = (_usuarioActual ?? "").Trim().ToUpperInvariant();
            // The comparison uses the trimmed, upper-cased name, so " admin " becomes "ADMIN" and
            // matches; the empty default name never matches.
            return u == "ADMIN" || u == "ADMINISTRADOR" || u == "MARTIN";
        }

        private void ConfigurarAccesosAdministrador()
        {
            bool esAdmin = EsUsuarioAdmin();

            // Collapsed rather than Hidden, so for users who are not admins the button also takes
            // no layout space.
            if (BtnGenerarLicencia != null)
                BtnGenerarLicencia.Visibility = esAdmin
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Each modifier is tested by masking its own bit, so holding an extra key such as Alt
            // does not block the shortcut.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift &&
                e.Key == Key.F1)
            {
                AbrirLoginAdministrador();
                // Setting Handled stops the F1 key press from reaching further handlers.
                e.Handled = true;
            }
        }

        private void AbrirLoginAdministrador()
        {
            var result = MessageBox.Show(
                "Se abrirá el acceso de administrador.\n\n¿Deseas continuar?",
                "Modo administrador",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // The login window is shown before this one closes, so an open window always remains.
            var login = new LoginWindow();
            login.Show();

            Close();
        }

        private void AcercaDe_Click(object sender, RoutedEventArgs e)
        {
            var ventana = new AboutWindow { Owner = this };
            ventana.ShowDialog();
        }

        private void ActivarLicencia_Click(object sender, RoutedEventArgs e)
        {
            var ventana = new ActivarLicenciaWindow { Owner = this };

            // ShowDialog returns true only when the dialog set DialogResult to true, which
            // ActivarLicenciaWindow does only after a successful activation.
            if (ventana.ShowDialog() == true)
            {
                // A fresh window with the same user rebuilds MainViewModel; the activation
                // dialog's message presents this as a restart.
                var main = new MainWindow(_usuarioActual);
                main.Show();

                Close();
            }
        }

        private void GenerarLicencia_Click(object sender, RoutedEventArgs e)
        {
            // The name is checked again here, not only through the button's visibility, so the
            // dialog stays admin-only whatever raises the click.
            if (!EsUsuarioAdmin())
            {
                MessageBox.Show(
                    "Esta opción solo está disponible para el administrador.",
                    "Acceso restringido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var ventana = new GenerarLicenciaWindow
            {
                Owner = this
            };

            ventana.ShowDialog();
        }

        private void ActualizarApp_Click(object sender, RoutedEventArgs e)
        {
            const string enlaceOficialOneDrive =
                "https://updates.example/nomina360";

            var res = MessageBox.Show(
                "Se abrirá la carpeta oficial de actualización de Nómina 360 Pro.\n\n" +
                "Desde ahí podrás descargar:\n\n" +
                "• Instalador actualizado\n" +
                "• Manual de uso\n\n" +
                "¿Deseas continuar?",
                "Actualizar Nómina 360 Pro",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (res != MessageBoxResult.Yes)
                return;

            try
            {
                // UseShellExecute hands the URL to the shell's default handler instead of trying
                // to run it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = enlaceOficialOneDrive,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Any failure, including having no registered handler, is reduced to a generic
                // message without the exception details.
                MessageBox.Show(
                    "No se pudo abrir el enlace de actualización.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CerrarSesion_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show(
                "¿Deseas cerrar Nómina 360 Pro?",
                "Cerrar aplicación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (res != MessageBoxResult.Yes)
                return;

            // This shuts down the whole application rather than closing the window, so no login
            // window follows.
            Application.Current.Shutdown();
        }
    }
}
