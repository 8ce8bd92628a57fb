using System;
using System.Linq;
using System.Windows.Threading;
using ROLPAGOS360.Data;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// ViewModel del Dashboard de Administración.
    /// Muestra un resumen general de empleados y rubros configurados.
    /// </summary>
    public class DashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// Totals are recomputed from Db on every timer tick, so these fields hold only the latest
        /// snapshot and are never accumulated.
        /// </summary>
        private int _totalEmpleados;
        private int _totalRubros;
        private decimal _totalIngresosConfigurados;
        private decimal _totalDescuentosConfigurados;
        private decimal _netoConfigurado;
        private decimal _porcentajeIngresos;
        private decimal _porcentajeDescuentos;

        /// <summary>
        /// Timer usado para refrescar los totales del dashboard.
        /// Se recalculan aunque el usuario siga en la misma ventana.
        /// </summary>
        private readonly DispatcherTimer _timer;

        public int TotalEmpleados
        {
            get => _totalEmpleados;
            set { _totalEmpleados = value; OnPropertyChanged(nameof(TotalEmpleados)); }
        }

        public int TotalRubros
        {
            get => _totalRubros;
            set { _totalRubros = value; OnPropertyChanged(nameof(TotalRubros)); }
        }

        public decimal TotalIngresosConfigurados
        {
            get => _totalIngresosConfigurados;
            set { _totalIngresosConfigurados = value; OnPropertyChanged(nameof(TotalIngresosConfigurados)); }
        }

        public decimal TotalDescuentosConfigurados
        {
            get => _totalDescuentosConfigurados;
            set { _totalDescuentosConfigurados = value; OnPropertyChanged(nameof(TotalDescuentosConfigurados)); }
        }

        public decimal NetoConfigurado
        {
            get => _netoConfigurado;
            set { _netoConfigurado = value; OnPropertyChanged(nameof(NetoConfigurado)); }
        }

        /// <summary>Suma de los rubros de ingreso que están en modo porcentaje (referencial).</summary>
        public decimal PorcentajeIngresos
        {
            get => _porcentajeIngresos;
            set { _porcentajeIngresos = value; OnPropertyChanged(nameof(PorcentajeIngresos)); }
        }

        /// <summary>Suma de los rubros de descuento que están en modo porcentaje (referencial).</summary>
        public decimal PorcentajeDescuentos
        {
            get => _porcentajeDescuentos;
            set { _porcentajeDescuentos = value; OnPropertyChanged(nameof(PorcentajeDescuentos)); }
        }

        public DashboardViewModel()
        {
            // Initialize runs before the first calculation so the Db collections used below are
            // loaded when the screen opens.
            Db.Initialize();
            ActualizarTotales();

            // The DispatcherTimer ticks on the UI thread, so ActualizarTotales can raise
            // PropertyChanged without marshalling. DashboardView stops it when unloaded and starts
            // it again when loaded, so a dashboard that is no longer shown stops recomputing.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, __) => ActualizarTotales();
            _timer.Start();
        }

        // Counts the dashboard views loaded, so one view unloading after its replacement has
        // loaded does not stop the timer of the view still shown.
        private int _vistasCargadas;

        public void ReanudarRefresco()
        {
            if (_vistasCargadas++ > 0) return;
            ActualizarTotales();
            _timer.Start();
        }

        public void DetenerRefresco()
        {
            if (--_vistasCargadas == 0) _timer.Stop();
        }

        /// <summary>
        /// Actualiza las métricas del dashboard con los datos actuales.
        /// </summary>
        private void ActualizarTotales()
        {
            // A null collection counts as zero employees instead of throwing.
            TotalEmpleados = Db.Empleados?.Count ?? 0;

            // Only active items count; a null Rubros list is treated as empty, so every total
            // becomes 0.
            var rubros = (Db.Rubros ?? new System.Collections.ObjectModel.ObservableCollection<Models.RubroModel>())
                .Where(r => r.Activo)
                .ToList();

            TotalRubros = rubros.Count;
            // Tipo is compared ignoring case and null Tipo is skipped, so an item with no type
            // joins neither total. Items in percentage mode are left out; their sums follow below.
            TotalIngresosConfigurados = rubros.Where(r => r.Tipo != null && r.Tipo.Equals("Ingreso", StringComparison.OrdinalIgnoreCase) && !r.EsPorcentaje).Sum(r => r.Valor);
            // "Descuento" and "Egreso" both count as deductions.
            TotalDescuentosConfigurados = rubros.Where(r => r.Tipo != null && (r.Tipo.Equals("Descuento", StringComparison.OrdinalIgnoreCase) || r.Tipo.Equals("Egreso", StringComparison.OrdinalIgnoreCase)) && !r.EsPorcentaje).Sum(r => r.Valor);

            // The net is of fixed amounts only. Example: income 500 plus a 10 percent item gives
            // 500.
            NetoConfigurado = TotalIngresosConfigurados - TotalDescuentosConfigurados;

            // Los porcentajes se leen cuando EsPorcentaje está marcado.
            PorcentajeIngresos = rubros
                .Where(r => r.Tipo != null && r.Tipo.Equals("Ingreso", StringComparison.OrdinalIgnoreCase) && r.EsPorcentaje)
                .Sum(r => r.Valor);

            // Same type filter as the deductions total, limited to items in percentage mode.
            PorcentajeDescuentos = rubros
                .Where(r => r.Tipo != null && (r.Tipo.Equals("Descuento", StringComparison.OrdinalIgnoreCase) || r.Tipo.Equals("Egreso", StringComparison.OrdinalIgnoreCase)) && r.EsPorcentaje)
                .Sum(r => r.Valor);
        }
    }
}
