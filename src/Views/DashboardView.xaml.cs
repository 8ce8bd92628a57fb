using System.Windows.Controls;

namespace ROLPAGOS360.Views
{
    /// <summary>
    /// Lógica de interacción para DashboardView.xaml
    /// </summary>
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Loads the XAML. The view model's refresh timer runs only while this view is shown.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
            Loaded += (_, _) => (DataContext as ViewModels.DashboardViewModel)?.ReanudarRefresco();
            Unloaded += (_, _) => (DataContext as ViewModels.DashboardViewModel)?.DetenerRefresco();
        }
    }
}
