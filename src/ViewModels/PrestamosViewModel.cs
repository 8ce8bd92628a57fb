/*
 * Edits one employee's loans through flat form fields that mirror PrestamoModel. Choosing an
 * employee reloads its loans from Db and blanks the form. Choosing a loan copies it into the form.
 * Each write (save, delete, close, reopen) goes to Db, reloads the list and blanks the form, so
 * after any action the list matches the database. The _id field decides between insert and update,
 * and the commands that need a chosen loan are enabled only while PrestamoSeleccionado is set.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// Loans per employee. Loans are read from Db when an employee is chosen or a command runs;
    /// MainViewModel builds a new instance whenever the company changes.
    /// </summary>
    public class PrestamosViewModel : BaseViewModel
    {
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;
        public ObservableCollection<PrestamoModel> Prestamos { get; } = new();

        /// <summary>
        /// The loan types that CanonPrestamoRubro and the rol's per-type deduction know.
        /// </summary>
        public string[] Tipos { get; } = { "QUIROGRAFARIO", "HIPOTECARIO", "EMPRESA", "OTROS" };

        private EmpleadoModel? _empleadoSeleccionado;
        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            // Reloading comes before Nuevo, so the list shows the new employee's loans and the
            // form starts blank. A null employee leaves an empty list.
            set
            {
                _empleadoSeleccionado = value;
                OnPropertyChanged(nameof(EmpleadoSeleccionado));
                CargarPrestamos();
                Nuevo();
            }
        }

        private PrestamoModel? _prestamoSeleccionado;
        public PrestamoModel? PrestamoSeleccionado
        {
            get => _prestamoSeleccionado;
            // Choosing a loan copies it into the form; null keeps the form as it is.
            set
            {
                _prestamoSeleccionado = value;
                OnPropertyChanged(nameof(PrestamoSeleccionado));

                // A null value leaves the form untouched; Nuevo is what blanks it.
                if (value != null)
                {
                    // _id has no property, so it is set directly. This turns the next Guardar into
                    // an update of this loan.
                    _id = value.Id;
                    Tipo = value.Tipo;
                    FechaPrestamo = value.FechaPrestamo;
                    Inicio = value.Inicio;
                    MontoTotal = value.MontoTotal;
                    NumCuotas = value.NumCuotas;
                    CuotaMensual = value.CuotaMensual;
                    Pagadas = value.Pagadas;
                    Saldo = value.Saldo;
                    Estado = value.Estado;
                    Observacion = value.Observacion;
                }

                // Makes WPF re-check CanExecute of Eliminar, Cerrar and Reabrir now, instead of
                // waiting for the next input.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // Form fields of PrestamoModel; _id <= 0 marks a new loan.
        private int _id;

        private string _tipo = "QUIROGRAFARIO";
        public string Tipo { get => _tipo; set { _tipo = value; OnPropertyChanged(nameof(Tipo)); } }

        private DateTime _fechaPrestamo = DateTime.Today;
        public DateTime FechaPrestamo { get => _fechaPrestamo; set { _fechaPrestamo = value; OnPropertyChanged(nameof(FechaPrestamo)); } }

        private DateTime _inicio = DateTime.Today;
        public DateTime Inicio { get => _inicio; set { _inicio = value; OnPropertyChanged(nameof(Inicio)); } }

        private decimal _montoTotal;
        public decimal MontoTotal { get => _montoTotal; set { _montoTotal = value; OnPropertyChanged(nameof(MontoTotal)); } }

        private int _numCuotas;
        public int NumCuotas { get => _numCuotas; set { _numCuotas = value; OnPropertyChanged(nameof(NumCuotas)); } }

        private decimal _cuotaMensual;
        public decimal CuotaMensual { get => _cuotaMensual; set { _cuotaMensual = value; OnPropertyChanged(nameof(CuotaMensual)); } }

        private int _pagadas;
        public int Pagadas { get => _pagadas; set { _pagadas = value; OnPropertyChanged(nameof(Pagadas)); } }

        private decimal _saldo;
        public decimal Saldo { get => _saldo; set { _saldo = value; OnPropertyChanged(nameof(Saldo)); } }

        private string _estado = "ABIERTO";
        /// <summary>
        /// The form cannot change Estado. Only loading a loan or Nuevo sets it, and CambiarEstado
        /// writes a state change straight to Db.
        /// </summary>
        public string Estado { get => _estado; private set { _estado = value; OnPropertyChanged(nameof(Estado)); } }

        private string _observacion = "";
        public string Observacion { get => _observacion; set { _observacion = value; OnPropertyChanged(nameof(Observacion)); } }

        public ICommand NuevoCommand { get; }
        public ICommand GuardarCommand { get; }
        public ICommand EliminarCommand { get; }
        public ICommand CerrarCommand { get; }
        public ICommand ReabrirCommand { get; }

        public PrestamosViewModel()
        {
            NuevoCommand = new RelayCommand(_ => Nuevo());
            GuardarCommand = new RelayCommand(_ => Guardar());
            EliminarCommand = new RelayCommand(_ => Eliminar(), _ => PrestamoSeleccionado != null);
            CerrarCommand = new RelayCommand(_ => CambiarEstado("CERRADO"), _ => PrestamoSeleccionado != null);
            ReabrirCommand = new RelayCommand(_ => CambiarEstado("ABIERTO"), _ => PrestamoSeleccionado != null);
        }

        private void CargarPrestamos()
        {
            Prestamos.Clear();
            // The list is cleared before the null check, so having no employee shows no loans.
            if (EmpleadoSeleccionado == null) return;

            foreach (var p in Db.GetPrestamosPorCedula(EmpleadoSeleccionado.Cedula))
                Prestamos.Add(p);
        }

        /// <summary>
        /// Clears the backing field directly, so the selection setter does not copy into the form.
        /// </summary>
        private void Nuevo()
        {
            _prestamoSeleccionado = null;
            // Raised even though the setter is bypassed, so the view drops its highlighted row.
            OnPropertyChanged(nameof(PrestamoSeleccionado));

            _id = 0;
            Tipo = "QUIROGRAFARIO";
            FechaPrestamo = DateTime.Today;
            Inicio = DateTime.Today;
            MontoTotal = 0;
            NumCuotas = 0;
            CuotaMensual = 0;
            Pagadas = 0;
            Saldo = 0;
            Estado = "ABIERTO";
            Observacion = "";

            CommandManager.InvalidateRequerySuggested();
        }

        private void Guardar()
        {
            // Stops both when there is no employee and when the employee's cédula is blank.
            if (string.IsNullOrWhiteSpace(EmpleadoSeleccionado?.Cedula))
            {
                MessageBox.Show("Selecciona un empleado.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // For example, amount 1200 with 0 instalments stops here, as does amount 0 with 12.
            if (MontoTotal <= 0 || NumCuotas <= 0)
            {
                MessageBox.Show("Ingresa un monto y un número de cuotas mayores a cero.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A zero instalment is never deducted by the rol, so it is taken from the amount and
            // the term, and a new loan starts owing its whole amount.
            if (CuotaMensual <= 0)
            {
                // For example, 1200 over 12 instalments gives 100.00.
                CuotaMensual = Math.Round(MontoTotal / NumCuotas, 2);
                // An existing loan keeps its Saldo. A new loan with a typed instalment keeps
                // whatever Saldo was typed.
                if (_id <= 0) Saldo = MontoTotal;
            }

            var p = new PrestamoModel
            {
                Id = _id,
                Cedula = EmpleadoSeleccionado!.Cedula,
                Tipo = Tipo,
                FechaPrestamo = FechaPrestamo,
                Inicio = Inicio,
                MontoTotal = MontoTotal,
                NumCuotas = NumCuotas,
                CuotaMensual = CuotaMensual,
                Pagadas = Pagadas,
                Saldo = Saldo,
                Estado = Estado,
                Observacion = Observacion ?? ""
            };

            // Both a new form (_id 0) and any non-positive id insert; a positive id updates that
            // row.
            if (p.Id <= 0)
                Db.InsertPrestamo(p);
            else
                Db.UpdatePrestamo(p);

            // Nuevo clears the selection, so the form is not left tied to a row the reload has
            // replaced.
            CargarPrestamos();
            Nuevo();
        }

        private void Eliminar()
        {
            if (PrestamoSeleccionado == null) return;

            var r = MessageBox.Show("¿Eliminar el préstamo seleccionado?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the box, leaves the loan in place.
            if (r != MessageBoxResult.Yes) return;

            Db.DeletePrestamo(PrestamoSeleccionado.Id);
            CargarPrestamos();
            Nuevo();
        }

        private void CambiarEstado(string estado)
        {
            if (PrestamoSeleccionado == null) return;

            // Only the state is written. Unsaved edits in the form are discarded by the Nuevo that
            // follows.
            Db.UpdatePrestamoEstado(PrestamoSeleccionado.Id, estado);
            CargarPrestamos();
            Nuevo();
        }
    }
}
