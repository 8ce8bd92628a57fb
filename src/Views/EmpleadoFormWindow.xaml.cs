/*
 * Window whose code only loads its markup and binds it to a new EmpleadosViewModel created just
 * for this window.
 */
using System.Windows;
using ROLPAGOS360.ViewModels;

namespace ROLPAGOS360.Views
{
    /// <summary>
    /// Lógica de interacción para EmpleadoFormWindow.xaml
    /// </summary>
    public partial class EmpleadoFormWindow : Window
    {
        public EmpleadoFormWindow()
        {
            InitializeComponent();
            DataContext = new EmpleadosViewModel();
        }
    }
}
