/*
 * Loads the provisions screen and gives it its own new ProvisionesViewModel on each construction.
 */
using System.Windows.Controls;
using ROLPAGOS360.ViewModels;

namespace ROLPAGOS360.Views;

public partial class ProvisionesView : UserControl
{
    public ProvisionesView()
    {
        InitializeComponent();
        DataContext = new ProvisionesViewModel();
    }
}
