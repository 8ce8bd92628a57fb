using System;
using System.Windows;

namespace ROLPAGOS360.Views
{
    public partial class ConfirmDialog : Window
    {
        public string Titulo { get; set; } = "";
        public string Mensaje { get; set; } = "";
        /// <summary>
        /// Mirrors DialogResult so callers can read the choice even when the window was shown with
        /// Show rather than ShowDialog, where DialogResult cannot be set.
        /// </summary>
        public bool Resultado { get; private set; }

        public ConfirmDialog()
        {
            InitializeComponent();
            // Binding to itself lets the XAML show Titulo and Mensaje. They should be set before
            // the window is shown.
            DataContext = this;
        }

        private void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            Resultado = true;
            try { DialogResult = true; } catch (InvalidOperationException) { }
            Close();
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            Resultado = false;
            try { DialogResult = false; } catch (InvalidOperationException) { }
            Close();
        }
    }
}
