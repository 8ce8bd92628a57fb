/*
 * Loads its XAML only; with no DataContext set here, it uses the one inherited from its parent.
 */
using System.Windows.Controls;

namespace ROLPAGOS360.Views;

public partial class RubrosView : UserControl
{
    public RubrosView()
    {
        InitializeComponent();
    }
}
