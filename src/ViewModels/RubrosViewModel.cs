/*
 * Backs the rubro editing screen. It exposes Db.Rubros and copies a selected rubro into editable
 * fields. On save it validates those fields, builds a RubroModel, inserts or updates it through
 * Db, then reloads the list. Selecting a rubro puts the form in edit mode, and Limpiar clears the
 * selection and fields and returns it to insert mode. Command availability is re-queried after
 * selection changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using ROLPAGOS360.Services;

namespace ROLPAGOS360.ViewModels
{
    public class RubrosViewModel : BaseViewModel
    {
        public ObservableCollection<RubroModel> Rubros => Db.Rubros;

        private RubroModel? _rubroSeleccionado;
        public RubroModel? RubroSeleccionado
        {
            get => _rubroSeleccionado;
            set
            {
                _rubroSeleccionado = value;
                OnPropertyChanged(nameof(RubroSeleccionado));

                // A null selection, e.g. the list deselecting, leaves the fields and _editando
                // untouched.
                if (_rubroSeleccionado != null)
                {
                    _editando = true;
                    Nombre = _rubroSeleccionado.Nombre;
                    // A null type is shown as INGRESO, and the value is upper-cased so it matches
                    // one of the Tipos options.
                    Tipo = (_rubroSeleccionado.Tipo ?? "INGRESO").Trim().ToUpper();
                    // Shown in the current culture, the first one Guardar tries, so an untouched
                    // value like 9.45 parses back the same.
                    ValorTexto = _rubroSeleccionado.Valor.ToString(CultureInfo.CurrentCulture);
                    EsPorcentaje = _rubroSeleccionado.EsPorcentaje;
                    EsVariable = _rubroSeleccionado.EsVariable;

                    Activo = _rubroSeleccionado.Activo;
                    CuentaContable = _rubroSeleccionado.CuentaContable ?? "";
                    NombreCuenta = _rubroSeleccionado.NombreCuenta ?? "";
                }

                // Re-evaluates EliminarCommand, whose predicate depends on the selection.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string _nombre = "";
        public string Nombre { get => _nombre; set { _nombre = value; OnPropertyChanged(nameof(Nombre)); } }

        private string _tipo = "INGRESO";
        public string Tipo { get => _tipo; set { _tipo = value; OnPropertyChanged(nameof(Tipo)); } }

        private string _valorTexto = "";
        public string ValorTexto { get => _valorTexto; set { _valorTexto = value; OnPropertyChanged(nameof(ValorTexto)); } }

        private bool _esPorcentaje;
        public bool EsPorcentaje { get => _esPorcentaje; set { _esPorcentaje = value; OnPropertyChanged(nameof(EsPorcentaje)); } }

        private bool _esVariable;
        public bool EsVariable { get => _esVariable; set { _esVariable = value; OnPropertyChanged(nameof(EsVariable)); } }

        private bool _activo = true;
        public bool Activo { get => _activo; set { _activo = value; OnPropertyChanged(nameof(Activo)); } }

        private string _cuentaContable = "";
        public string CuentaContable { get => _cuentaContable; set { _cuentaContable = value; OnPropertyChanged(nameof(CuentaContable)); } }

        private string _nombreCuenta = "";
        public string NombreCuenta { get => _nombreCuenta; set { _nombreCuenta = value; OnPropertyChanged(nameof(NombreCuenta)); } }

        public string[] Tipos { get; } = { "INGRESO", "DESCUENTO" };

        public ICommand GuardarCommand { get; }
        public ICommand EliminarCommand { get; }
        public ICommand LimpiarCommand { get; }
        public ICommand SalirCommand { get; }

        /// <summary>
        /// Set only by selecting a rubro and cleared by Limpiar; Guardar combines it with
        /// RubroSeleccionado to choose update over insert.
        /// </summary>
        private bool _editando;

        public RubrosViewModel()
        {
            GuardarCommand = new RelayCommand(_ => Guardar(), _ => true);
            EliminarCommand = new RelayCommand(_ => Eliminar(), _ => RubroSeleccionado != null);
            LimpiarCommand = new RelayCommand(_ => Limpiar(), _ => true);
            // Closes the application's main window, not necessarily the window that hosts this
            // view.
            SalirCommand = new RelayCommand(_ => System.Windows.Application.Current.MainWindow?.Close(), _ => true);

            // Db is initialized before RefreshRubros fills the list, and both run again on every
            // construction of this view model.
            Db.Initialize();
            Db.RefreshRubros();
        }

        private void Guardar()
        {
            if (string.IsNullOrWhiteSpace(Nombre))
            {
                MessageBox.Show("Ingresa el nombre del rubro.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal valor = 0m;
            // Variable rubros skip parsing entirely and are saved with Valor 0, whatever
            // ValorTexto holds.
            if (!EsVariable)
            {
                var txt = (ValorTexto ?? "").Trim();
                // The current culture is tried first, then invariant, so both "9,45" and "9.45"
                // are accepted on a comma-decimal system. The first pass takes a thousands
                // separator only beside a decimal one, so "9.45" is not read there as 945.
                if (!decimal.TryParse(txt, EstiloNumero(txt), CultureInfo.CurrentCulture, out valor))
                {
                    // NumberStyles.Any also accepts signs, currency symbols and thousands
                    // separators here, e.g. "1,250.5" parses as 1250.5.
                    if (!decimal.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
                    {
                        MessageBox.Show("Valor inválido. Ej: 50 o 9.45", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }

            // Id 0 marks a new rubro. Names are trimmed and upper-cased, so " bono " is stored as
            // "BONO".
            var model = new RubroModel
            {
                Id = RubroSeleccionado?.Id ?? 0,
                Nombre = Nombre.Trim().ToUpper(),
                Tipo = (Tipo ?? "INGRESO").Trim().ToUpper(),
                Valor = EsVariable ? 0m : valor,
                EsPorcentaje = EsPorcentaje,
                EsVariable = EsVariable,
                Activo = Activo,
                CuentaContable = (CuentaContable ?? "").Trim(),
                NombreCuenta = (NombreCuenta ?? "").Trim()
            };

            // The duplicate check is case-insensitive against the loaded list and skips the
            // record's own Id, so re-saving a rubro under its own name passes. For a new rubro (Id
            // 0), any existing name blocks the save.
            bool existe = Rubros.Any(r =>
                r.Nombre.Equals(model.Nombre, StringComparison.OrdinalIgnoreCase) &&
                r.Id != model.Id);

            if (existe)
            {
                MessageBox.Show("Ya existe un rubro con ese nombre.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If the selection became null without Limpiar, _editando stays true, but the null
            // check still sends the save to insert, matching its Id of 0.
            if (_editando && RubroSeleccionado != null)
                Db.UpdateRubro(model);
            else
                Db.InsertRubro(model);

            // Reloads from Db and then clears the form, so the list shows the stored state and the
            // next save starts as an insert.
            Db.RefreshRubros();
            Limpiar();
        }

        private void Eliminar()
        {
            // Repeats the command predicate, because Execute can be called without checking
            // CanExecute first.
            if (RubroSeleccionado == null) return;

            var nombre = RubroSeleccionado.Nombre;
            var r = MessageBox.Show($"¿Eliminar el rubro '{nombre}'?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes) return;

            // Deletes by Id only after an explicit Yes; any other answer leaves the data
            // untouched.
            Db.DeleteRubro(RubroSeleccionado.Id);
            Db.RefreshRubros();
            Limpiar();
        }

        private void Limpiar()
        {
            // Sets the backing field and raises the notification directly, so the bound list drops
            // its selection without running the setter's copy logic.
            _rubroSeleccionado = null;
            OnPropertyChanged(nameof(RubroSeleccionado));

            _editando = false;
            Nombre = "";
            Tipo = "INGRESO";
            ValorTexto = "";
            EsPorcentaje = false;
            EsVariable = false;
            Activo = true;
            CuentaContable = "";
            NombreCuenta = "";

            // Disables Eliminar now that nothing is selected.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
