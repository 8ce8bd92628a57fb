/*
 * A modal dialog that records which of two exports the user picked and closes with a matching
 * result. The choice is left in OpcionSeleccionada for the code that opened the dialog to read
 * after it closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace ROLPAGOS360.Views
{
    public partial class ExportarCalculoIrDialog : Window
    {
        /// <summary>
        /// Holds INDIVIDUAL or GENERAL after an export button is pressed, and stays empty on cancel
        /// or when the window is closed any other way.
        /// </summary>
        public string OpcionSeleccionada { get; private set; } = "";

        public ExportarCalculoIrDialog()
        {
            InitializeComponent();
        }

        private void ExportarEmpleado_Click(object sender, RoutedEventArgs e)
        {
            OpcionSeleccionada = "INDIVIDUAL";

            // Setting DialogResult only works when the window was opened with ShowDialog; WPF
            // throws otherwise.
            DialogResult = true;
            Close();
        }

        private void ExportarTodos_Click(object sender, RoutedEventArgs e)
        {
            OpcionSeleccionada = "GENERAL";

            DialogResult = true;
            Close();
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            OpcionSeleccionada = "";

            DialogResult = false;
            Close();
        }
    }
}
