/*
 * Employee view that creates its own EmpleadosViewModel and, when that model raises
 * RegresarRequested, tries to send the main window back to its control panel. The main view
 * model's type is never referenced, so navigation is found by reflection. It probes two method
 * names, then two command property names on the DataContext, and finally a method on the window
 * itself. Each probe returns false instead of throwing, so the first success ends the chain and
 * total failure does nothing.
 */
using System.Windows.Controls;
using ROLPAGOS360.ViewModels;

namespace ROLPAGOS360.Views
{
    /// <summary>
    /// Lógica de interacción para EmpleadosView.xaml
    /// </summary>
    public partial class EmpleadosView : UserControl
    {
        public EmpleadosView()
        {
            InitializeComponent();

            var vm = new EmpleadosViewModel();
            DataContext = vm;

            vm.RegresarRequested += () => TryNavigateToPanelControl();
        }

        private void TryNavigateToPanelControl()
        {
            // Application.Current can be null, and MainWindow may be unset; either case ends the
            // attempt silently.
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner == null) return;

            var mainVm = owner.DataContext;
            if (mainVm != null)
            {
                if (InvokeMethodIfExists(mainVm, "MostrarPanelControl")) return;
                if (InvokeMethodIfExists(mainVm, "IrPanelControl")) return;

                if (ExecuteCommandIfExists(mainVm, "MostrarPanelControlCommand")) return;
                if (ExecuteCommandIfExists(mainVm, "PanelControlCommand")) return;
            }

            InvokeMethodIfExists(owner, "MostrarPanelControl");
        }

        private bool InvokeMethodIfExists(object target, string methodName)
        {
            try
            {
                var m = target.GetType().GetMethod(methodName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                // Only parameterless methods qualify; several overloads with the same name make
                // GetMethod throw, and the catch turns that into false.
                if (m == null || m.GetParameters().Length != 0) return false;
                m.Invoke(target, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool ExecuteCommandIfExists(object target, string commandPropName)
        {
            try
            {
                var p = target.GetType().GetProperty(commandPropName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                if (p == null) return false;
                var cmd = p.GetValue(target) as System.Windows.Input.ICommand;
                // A command that cannot execute counts as not found, so the chain moves on to the
                // next name.
                if (cmd != null && cmd.CanExecute(null))
                {
                    cmd.Execute(null);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
