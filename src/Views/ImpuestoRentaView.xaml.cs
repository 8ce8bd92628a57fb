/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ROLPAGOS360.Views;

public partial class ImpuestoRentaView : UserControl
{
    public ImpuestoRentaView()
    {
        InitializeComponent();
    }
}
