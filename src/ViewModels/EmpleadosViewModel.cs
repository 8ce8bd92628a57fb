/*
 * Drives the employee screen: one form that both creates and edits, shown beside the employee list
 * held by Db. Picking a row copies its fields into the form and switches to edit mode, and Limpiar
 * puts the form back into new mode. Guardar validates the required text and a positive salary,
 * normalises casing and rounding, checks the cédula for duplicates, then inserts or updates
 * through Db, reloads the list and clears the form. The constructor loads the list before clearing
 * the form, and RegresarCommand only raises RegresarRequested for whatever hosts the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// ViewModel del submenú "Empleados".
    /// Administra la lista de empleados (Crear y Editar)
    /// y permite navegar de regreso al dashboard.
    /// </summary>
    public class EmpleadosViewModel : BaseViewModel
    {
        /// <summary>
        /// Reads Db.Empleados on every access. No copy is kept in this view model and no change
        /// notification is raised for this property.
        /// </summary>
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;

        /// <summary>
        /// Chooses between update and insert in Guardar and picks the title text. It is set only by
        /// selecting a non-null row and cleared only by Limpiar.
        /// </summary>
        private bool _editando;
        private EmpleadoModel? _empleadoSeleccionado;

        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            set
            {
                _empleadoSeleccionado = value;
                OnPropertyChanged(nameof(EmpleadoSeleccionado));

                // A null selection, as Limpiar sets, only notifies; the form fields and edit mode
                // stay as they are.
                if (_empleadoSeleccionado == null) return;

                // Al cambiar la selección estamos editando implícitamente.
                _editando = true;
                OnPropertyChanged(nameof(Titulo));

                // Keeps the cédula the record was loaded with, so Guardar can tell a changed
                // cédula from the same one and hand the loaded value to UpdateEmpleado.
                _cedulaOriginal = _empleadoSeleccionado.Cedula;

                CodigoTrabajador = _empleadoSeleccionado.CodigoTrabajador;
                Cedula = _empleadoSeleccionado.Cedula;
                Nombres = _empleadoSeleccionado.Nombres;
                Apellidos = _empleadoSeleccionado.Apellidos;
                Departamento = _empleadoSeleccionado.Departamento;
                Cargo = _empleadoSeleccionado.Cargo;
                Correo = _empleadoSeleccionado.Correo;
                // Shown in the current culture, the first one TryParseDecimal tries, so an
                // untouched value like 450.5 reads back the same.
                SueldoTexto = _empleadoSeleccionado.Sueldo.ToString(CultureInfo.CurrentCulture);
                FechaIngreso = _empleadoSeleccionado.FechaIngreso;
                CargasFamiliares = _empleadoSeleccionado.CargasFamiliares;
                // Décimos count as accumulated only when neither MensualizaDecimoTercero nor
                // MensualizaDecimos is 1. Example: DecimoTercero 0 and Decimos 1 give false, so
                // the form shows them paid in the payroll.
                AcumulaDecimos = _empleadoSeleccionado.MensualizaDecimoTercero != 1 && _empleadoSeleccionado.MensualizaDecimos != 1;
                // Any value other than 1, including 0, counts as accumulating.
                AcumulaFondosReserva = _empleadoSeleccionado.MensualizaFondosReserva != 1;
            }
        }

        public string Titulo => _editando ? "Editar Empleado" : "Nuevo Empleado";

        private string _cedulaOriginal = "";
        private string _codigoTrabajador = "";

        public string CodigoTrabajador
        {
            get => _codigoTrabajador;
            set { _codigoTrabajador = value; OnPropertyChanged(nameof(CodigoTrabajador)); }
        }

        private string _cedula = "";

        public string Cedula
        {
            get => _cedula;
            set { _cedula = value; OnPropertyChanged(nameof(Cedula)); }
        }

        private string _nombres = "";

        public string Nombres
        {
            get => _nombres;
            set { _nombres = value; OnPropertyChanged(nameof(Nombres)); }
        }

        private string _apellidos = "";

        public string Apellidos
        {
            get => _apellidos;
            set { _apellidos = value; OnPropertyChanged(nameof(Apellidos)); }
        }

        private string _departamento = "";

        public string Departamento
        {
            get => _departamento;
            set { _departamento = value; OnPropertyChanged(nameof(Departamento)); }
        }

        private string _cargo = "";

        public string Cargo
        {
            get => _cargo;
            set { _cargo = value; OnPropertyChanged(nameof(Cargo)); }
        }

        private string _correo = "";

        public string Correo
        {
            get => _correo;
            set { _correo = value; OnPropertyChanged(nameof(Correo)); }
        }

        private string _sueldoTexto = "";

        public string SueldoTexto
        {
            get => _sueldoTexto;
            set { _sueldoTexto = value; OnPropertyChanged(nameof(SueldoTexto)); }
        }

        private DateTime _fechaIngreso = DateTime.Today;

        public DateTime FechaIngreso
        {
            get => _fechaIngreso;
            set
            {
                // Drops the time part, so a value with a time of day keeps only its date.
                _fechaIngreso = value.Date;
                OnPropertyChanged(nameof(FechaIngreso));
                OnPropertyChanged(nameof(EstadoAcumulacionTexto));
            }
        }

        private int _cargasFamiliares;

        public int CargasFamiliares
        {
            get => _cargasFamiliares;
            set
            {
                // Clamps into the range 0 to 5 instead of rejecting: 7 becomes 5 and -2 becomes 0.
                var v = value;
                if (v < 0) v = 0;
                if (v > 5) v = 5;
                _cargasFamiliares = v;
                OnPropertyChanged(nameof(CargasFamiliares));
            }
        }

        private bool _acumulaDecimos = true;

        public bool AcumulaDecimos
        {
            get => _acumulaDecimos;
            set
            {
                _acumulaDecimos = value;
                OnPropertyChanged(nameof(AcumulaDecimos));
                OnPropertyChanged(nameof(EstadoAcumulacionTexto));
            }
        }

        private bool _acumulaFondosReserva = true;

        public bool AcumulaFondosReserva
        {
            get => _acumulaFondosReserva;
            set
            {
                _acumulaFondosReserva = value;
                OnPropertyChanged(nameof(AcumulaFondosReserva));
                OnPropertyChanged(nameof(EstadoAcumulacionTexto));
            }
        }

        /// <summary>
        /// Builds the summary from the two flags. Example: décimos accumulated and fondos paid
        /// monthly give "Décimos: PROVISIONES | Fondos: ROL".
        /// </summary>
        public string EstadoAcumulacionTexto
        {
            get
            {
                var dec = AcumulaDecimos ? "PROVISIONES" : "ROL";
                var fon = AcumulaFondosReserva ? "PROVISIONES" : "ROL";
                return $"Décimos: {dec} | Fondos: {fon}";
            }
        }

        public ICommand GuardarCommand { get; }

        public ICommand LimpiarCommand { get; }

        public ICommand RegresarCommand { get; }

        /// <summary>
        /// Evento para regresar al dashboard sin “cerrar” la app.
        /// </summary>
        public event Action? RegresarRequested;

        public EmpleadosViewModel()
        {
            Db.Initialize();
            Db.RefreshEmpleados();

            GuardarCommand = new RelayCommand(_ => Guardar());
            LimpiarCommand = new RelayCommand(_ => Limpiar());
            RegresarCommand = new RelayCommand(_ => RegresarRequested?.Invoke());

            Limpiar();
        }

        /// <summary>
        /// Trims, then uppercases the first character and lowercases the rest, using the current
        /// culture. Example: "  mARÍA josé " becomes "María josé"; only the first word gets a
        /// capital. Null becomes an empty string.
        /// </summary>
        private static string CapFirst(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return "";
            if (s.Length == 1) return s.ToUpper();
            return char.ToUpper(s[0]) + s.Substring(1).ToLower();
        }

        /// <summary>
        /// Returns false only when both passes fail; value is then zero, as decimal.TryParse leaves
        /// it.
        /// </summary>
        private static bool TryParseDecimal(string text, out decimal value)
        {
            // Tries the current culture first and invariant second, so "1.234,50" and "1234.50"
            // can both parse, depending on the machine culture. The first pass takes a thousands
            // separator only beside a decimal one, so "1500.25" is not read there as 150025.
            if (decimal.TryParse(text, EstiloNumero(text), CultureInfo.CurrentCulture, out value))
                return true;

            // NumberStyles.Any lets this fallback take thousands separators, parentheses for
            // negatives and exponents, so "1,500.00" and "1.5E3" both read as 1500.
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Nothing is written unless every check passes. Validation stops return before the try
        /// block, so only failures from the Db calls reach the error message.
        /// </summary>
        private void Guardar()
        {
            // Validaciones mínimas
            if (string.IsNullOrWhiteSpace(Cedula) ||
                string.IsNullOrWhiteSpace(Nombres) ||
                string.IsNullOrWhiteSpace(Apellidos) ||
                string.IsNullOrWhiteSpace(Cargo))
            {
                MessageBox.Show("Completa al menos: Cédula, Nombres, Apellidos y Cargo.",
                    "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unparsable text and zero or negative amounts get the same message.
            if (!TryParseDecimal(SueldoTexto, out var sueldo) || sueldo <= 0)
            {
                MessageBox.Show("Ingresa un sueldo válido.",
                    "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A new EmpleadoModel is built; the selected instance is not modified here. The salary
            // is rounded to two places with decimal.Round's default round-half-to-even rule:
            // 450.125 becomes 450.12, and 450.135 becomes 450.14. The single AcumulaDecimos switch
            // writes both MensualizaDecimoTercero and MensualizaDecimoCuarto, with 1 meaning not
            // accumulated.
            var emp = new EmpleadoModel
            {
                CodigoTrabajador = (CodigoTrabajador ?? "").Trim(),
                Cedula = (Cedula ?? "").Trim(),
                Nombres = CapFirst(Nombres),
                Apellidos = CapFirst(Apellidos),
                Departamento = CapFirst(Departamento),
                Cargo = CapFirst(Cargo),
                Correo = (Correo ?? "").Trim(),
                Sueldo = decimal.Round(sueldo, 2),
                FechaIngreso = FechaIngreso.Date,

                CargasFamiliares = CargasFamiliares,
                MensualizaDecimoTercero = !AcumulaDecimos ? 1 : 0,
                MensualizaDecimoCuarto = !AcumulaDecimos ? 1 : 0,
                MensualizaFondosReserva = !AcumulaFondosReserva ? 1 : 0
                // MensualizaDecimos queda 0 (no se usa en esta pantalla)
            };

            try
            {
                // In edit mode the duplicate lookup runs only when the new cédula differs from the
                // loaded one, ignoring case. Saving with the same cédula, or with only its case
                // changed, skips ExisteEmpleado.
                if (_editando)
                {
                    // Se identifica por cédula (PK). Si cambia cédula, validar duplicado.
                    if (!string.Equals(_cedulaOriginal, emp.Cedula, StringComparison.OrdinalIgnoreCase) && Db.ExisteEmpleado(emp.Cedula))
                    {
                        MessageBox.Show("Ya existe otro empleado con esa cédula.",
                            "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // UpdateEmpleado receives the loaded cédula alongside the new record.
                    Db.UpdateEmpleado(emp, _cedulaOriginal);
                }
                else
                {
                    // In new mode any existing match blocks the insert.
                    if (Db.ExisteEmpleado(emp.Cedula))
                    {
                        MessageBox.Show("Ya existe un empleado con esa cédula.",
                            "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    Db.InsertEmpleado(emp);
                }

                // The list reloads and the form clears only after a successful insert or update. A
                // duplicate stop leaves the form as typed.
                Db.RefreshEmpleados();
                Limpiar();
            }
            catch (Exception ex)
            {
                // Any exception from the Db calls is shown with its message, and the form keeps
                // its values so the save can be tried again.
                MessageBox.Show("Error al guardar: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the form to new mode. It is called by the constructor, by LimpiarCommand and
        /// after each successful save. _editando is cleared before EmpleadoSeleccionado is set to
        /// null, and the setter returns early on null, so edit mode stays off.
        /// </summary>
        private void Limpiar()
        {
            _editando = false;
            OnPropertyChanged(nameof(Titulo));

            _cedulaOriginal = "";
            EmpleadoSeleccionado = null;
            CodigoTrabajador = "";
            Cedula = "";
            Nombres = "";
            Apellidos = "";
            Departamento = "";
            Cargo = "";
            Correo = "";
            SueldoTexto = "";
            FechaIngreso = DateTime.Today;
            CargasFamiliares = 0;
            AcumulaDecimos = true;
            AcumulaFondosReserva = true;
            OnPropertyChanged(nameof(EstadoAcumulacionTexto));
        }
    }
}
