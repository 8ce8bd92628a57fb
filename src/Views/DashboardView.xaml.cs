using System.Windows.Controls;

namespace ROLPAGOS360.Views
{
    /// <summary>
    /// Lógica de interacción para DashboardView.xaml
    /// </summary>
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
