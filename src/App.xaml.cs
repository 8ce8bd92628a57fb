/*
 * Starts the WPF application by installing handlers for unhandled exceptions on the UI dispatcher
 * and on the AppDomain, then initializing the database and the license service. The license check
 * then picks the first window: MainWindow when LicenciaService.LicenciaValida returns true,
 * otherwise a warning followed by LoginWindow. Every error path calls GuardarError, which appends
 * a timestamped block to a log file on the desktop, and then shows the full exception text in a
 * message box.
 */
using System;
using System.IO;
using System.Windows;
using ROLPAGOS360.Data;
using ROLPAGOS360.Services;

namespace ROLPAGOS360
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Recomputed on each read from the desktop folder and a fixed file name, so errors from
        /// every origin accumulate in one file.
        /// </summary>
        private static string LogPath =>
       System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        "ROLPAGOS360_error.log");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Manejo global de errores de WPF
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;

            // Manejo global de errores de AppDomain
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The handlers are attached before this block, so exceptions raised later on the UI
            // thread are logged too; a failure in either initializer skips window creation and
            // lands in the catch below.
            try
            {
                // Inicializar datos
                Db.Initialize();

                // Inicializar trial/licencia
                LicenciaService.Inicializar();

                // Si tiene acceso válido, entra a MainWindow.
                // Si DEMO venció y no tiene licencia, manda a LoginWindow.
                if (LicenciaService.LicenciaValida())
                {
                    // MainWindow gets its default empty user name here, so its admin-only button
                    // starts collapsed.
                    new MainWindow().Show();
                }
                else
                {
                    MessageBox.Show(
                        "El periodo DEMO ha finalizado.\n\nIngresa con un usuario autorizado o activa una licencia PRO.",
                        "DEMO finalizado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    new Views.LoginWindow().Show();
                }
            }
            catch (Exception ex)
            {
                GuardarError("Startup", ex);

                MessageBox.Show(
                    "Error al iniciar la aplicación:\n\n" + ex,
                    "Error crítico",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // No window was opened, so the process would otherwise stay running unseen.
                Shutdown();
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            GuardarError("Dispatcher", e.Exception);

            MessageBox.Show(
                "Error detectado:\n\n" + e.Exception,
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Marking the exception handled keeps the application running after the message box
            // instead of letting WPF terminate it.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object; a thrown non-Exception value is replaced by a
            // generic exception so logging still has a Message and a text form.
            var ex = e.ExceptionObject as Exception ?? new Exception("Error desconocido");

            GuardarError("AppDomain", ex);

            // This event cannot mark the exception handled, so the process normally still ends
            // after the box is closed.
            MessageBox.Show(
                "Error fatal:\n\n" + ex,
                "Error fatal",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        private static void GuardarError(string origen, Exception ex)
        {
            var texto =
                "==================================" + Environment.NewLine +
                "Fecha: " + DateTime.Now.ToString() + Environment.NewLine +
                "Origen: " + origen + Environment.NewLine +
                "Mensaje: " + ex.Message + Environment.NewLine +
                "Stack:" + Environment.NewLine +
                ex + Environment.NewLine +
                Environment.NewLine;

            // AppendAllText creates the file when it is absent; an exception here propagates to
            // the caller, including both handlers.
            File.AppendAllText(LogPath, texto);
        }
    }
}
