/*
 * Shows the rol detail rows of a chosen employee for a chosen year, but only when ConsultarCommand
 * runs. Choosing an employee or a year loads nothing by itself.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// Payroll rows of one employee for one year. MainViewModel builds it once, before the
    /// company is known, so Db is read only when Consultar runs.
    /// </summary>
    public class ConsultasViewModel : BaseViewModel
    {
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;

        /// <summary>
        /// Range(Year - 2, 7) gives seven consecutive years: with current year Y, from Y-2 through
        /// Y+4.
        /// </summary>
        public ObservableCollection<int> Anios { get; } =
            new(Enumerable.Range(DateTime.Today.Year - 2, 7));

        public ObservableCollection<RolDetalleModel> Detalles { get; } = new();

        private EmpleadoModel? _empleadoSeleccionado;
        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            set { _empleadoSeleccionado = value; OnPropertyChanged(nameof(EmpleadoSeleccionado)); }
        }

        private int _anio = DateTime.Today.Year;
        public int Anio { get => _anio; set { _anio = value; OnPropertyChanged(nameof(Anio)); } }

        public ICommand ConsultarCommand { get; }

        public ConsultasViewModel()
        {
            ConsultarCommand = new RelayCommand(_ => Consultar());
        }

        private void Consultar()
        {
            if (EmpleadoSeleccionado == null)
            {
                MessageBox.Show("Selecciona un empleado.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Clearing first makes each query replace the previous rows rather than add to them.
            Detalles.Clear();
            foreach (var d in Db.GetRolDetallesAnio(EmpleadoSeleccionado.Cedula, Anio))
                Detalles.Add(d);
        }
    }
}
