/*
 * Loads the RolView XAML and binds it to a new RolViewModel created for each instance.
 */
using System.Windows.Controls;
using ROLPAGOS360.ViewModels;

namespace ROLPAGOS360.Views
{
    public partial class RolView : UserControl
    {
        public RolView()
        {
            InitializeComponent();
            DataContext = new RolViewModel();
        }
    }
}
