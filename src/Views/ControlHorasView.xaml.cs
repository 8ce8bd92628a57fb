/*
 * Forwards clicks on week buttons to ControlHorasViewModel.SeleccionarSemana, using each button's
 * DataContext as the SemanaItem.
 */
using System.Windows;
using System.Windows.Controls;

namespace ROLPAGOS360.Views
{
    public partial class ControlHorasView : UserControl
    {
        public ControlHorasView()
        {
            InitializeComponent();
        }

        private void Semana_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Each check returns silently, so a click with the wrong view model, sender or item
            // type does nothing.
            if (!(DataContext is ROLPAGOS360.ViewModels.ControlHorasViewModel vm)) return;
            if (!(sender is System.Windows.Controls.Button btn)) return;
            if (!(btn.DataContext is ROLPAGOS360.ViewModels.SemanaItem semana)) return;
            vm.SeleccionarSemana(semana);
        }
    }
}
