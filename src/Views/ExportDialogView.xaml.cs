using System.Windows;
using ROLPAGOS360.ViewModels;

namespace ROLPAGOS360.Views
{
    public partial class ExportDialogView : Window
    {
        public ExportDialogView()
        {
            InitializeComponent();

            // Permite crear la ventana sin ViewModel y asignarlo después con DataContext.
            if (DataContext == null)
                DataContext = new ExportDialogViewModel();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so a default ViewModel is created and
        /// then replaced by the one passed in.
        /// </summary>
        public ExportDialogView(ExportDialogViewModel vm) : this()
        {
            DataContext = vm;

            // El modal siempre debe apoyarse sobre la misma ventana principal de la aplicación.
            if (Application.Current?.MainWindow != this)
                Owner = Application.Current?.MainWindow;
        }
    }
}
