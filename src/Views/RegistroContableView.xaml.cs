/*
 * Saves edits made in the entries grid through the RegistroContableViewModel found in the
 * inherited DataContext. Saving happens after a row commit or when the save button is pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ROLPAGOS360.Models;
using ROLPAGOS360.ViewModels;

namespace ROLPAGOS360.Views;

public partial class RegistroContableView : UserControl
{
    public RegistroContableView()
    {
        InitializeComponent();
    }

    private void dgAsientos_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit)
            return;

        if (DataContext is not RegistroContableViewModel vm)
            return;

        if (e.Row.Item is not AsientoContableModel asiento)
            return;

        // RowEditEnding fires before the edited values reach the item, so the save is queued at
        // Background priority to run after the commit completes.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            vm.GuardarEdicionAsiento(asiento);
        }), DispatcherPriority.Background);
    }

    private void GuardarCambio_Click(object sender, RoutedEventArgs e)
    {
        // Committing cell then row pushes pending edits into the item; the row commit also raises
        // RowEditEnding, which queues its own deferred save.
        dgAsientos.CommitEdit(DataGridEditingUnit.Cell, true);
        dgAsientos.CommitEdit(DataGridEditingUnit.Row, true);

        if (DataContext is RegistroContableViewModel vm && vm.AsientoSeleccionado != null)
        {
            vm.GuardarEdicionAsiento(vm.AsientoSeleccionado);
            MessageBox.Show("Cambio guardado correctamente.", "Registro Contable", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
