/*
 * Information dialog whose only logic closes it from a button click.
 */
using System.Windows;

namespace ROLPAGOS360.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void Cerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
