/*
 * Backs a popup form for one employee. The constructor copies an existing EmpleadoModel into
 * editable properties, or starts blank with today's date when none is given. The save command
 * checks the cédula, the names and the salary, then builds a new trimmed EmpleadoModel in
 * Resultado and raises CloseRequested with true. Cancel clears Resultado and raises CloseRequested
 * with false, so a listener can treat Resultado as set only when the flag is true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// ViewModel del popup de empleado (nuevo / editar).
    /// </summary>
    public class EmpleadoFormViewModel : BaseViewModel
    {
        public string Titulo { get; }

        public string Cedula
        {
            get => _cedula;
            set { _cedula = value; OnPropertyChanged(nameof(Cedula)); }
        }

        public string Nombres
        {
            get => _nombres;
            set { _nombres = value; OnPropertyChanged(nameof(Nombres)); }
        }

        public string Cargo
        {
            get => _cargo;
            set { _cargo = value; OnPropertyChanged(nameof(Cargo)); }
        }

        public decimal Sueldo
        {
            get => _sueldo;
            set { _sueldo = value; OnPropertyChanged(nameof(Sueldo)); }
        }

        public DateTime FechaIngreso
        {
            get => _fechaIngreso;
            set { _fechaIngreso = value; OnPropertyChanged(nameof(FechaIngreso)); }
        }

        /// <summary>
        /// Stays null until a save passes validation. It is always a new object, so the
        /// EmpleadoModel passed to the constructor is never changed by this class.
        /// </summary>
        public EmpleadoModel? Resultado { get; private set; }

        public ICommand GuardarCommand { get; }
        public ICommand CancelarCommand { get; }

        public event Action<bool>? CloseRequested;

        private string _cedula = "";
        private string _nombres = "";
        private string _cargo = "";
        private decimal _sueldo;
        private DateTime _fechaIngreso = DateTime.Today;

        public EmpleadoFormViewModel(string titulo, EmpleadoModel? empleado)
        {
            Titulo = titulo;

            if (empleado != null)
            {
                Cedula = empleado.Cedula;
                Nombres = empleado.Nombres;
                Cargo = empleado.Cargo;
                Sueldo = empleado.Sueldo;
                FechaIngreso = empleado.FechaIngreso;
            }
            else
            {
                FechaIngreso = DateTime.Today;
            }

            GuardarCommand = new RelayCommand(_ => Guardar());
            CancelarCommand = new RelayCommand(_ => Cancelar());
        }

        /// <summary>
        /// Checks run in order and stop at the first failure with a single warning. A salary of
        /// zero passes; only negatives are rejected. Text is trimmed only in the result, not in the
        /// bound properties.
        /// </summary>
        private void Guardar()
        {
            if (string.IsNullOrWhiteSpace(Cedula))
            {
                MessageBox.Show("La cédula es obligatoria.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(Nombres))
            {
                MessageBox.Show("Los nombres son obligatorios.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Sueldo < 0)
            {
                MessageBox.Show("El sueldo no puede ser negativo.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Resultado = new EmpleadoModel
            {
                Cedula = Cedula.Trim(),
                Nombres = Nombres.Trim(),
                Cargo = Cargo.Trim(),
                Sueldo = Sueldo,
                FechaIngreso = FechaIngreso
            };

            // Raised only after Resultado is assigned, so a listener that reads Resultado on true
            // gets the finished record.
            CloseRequested?.Invoke(true);
        }

        private void Cancelar()
        {
            Resultado = null;
            CloseRequested?.Invoke(false);
        }
    }
}
