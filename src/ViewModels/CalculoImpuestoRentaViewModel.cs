/*
 * Computes one employee's yearly income tax for a chosen year, shows it with the monthly
 * withholding, hands that withholding to a callback, and exports the calculation to an Excel
 * sheet. Changing the employee or the year clears the shown figures, so a result on screen always
 * belongs to the current pair until Calcular runs again. Calcular, GuardarEnRol and Exportar each
 * begin with ValidarEmpleado, which warns and stops when no employee is chosen. Db supplies the
 * employee list and every tax figure, and no tax arithmetic happens here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ClosedXML.Excel;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using ROLPAGOS360.Services;
using ROLPAGOS360.Views;

namespace ROLPAGOS360.ViewModels
{
    public class CalculoImpuestoRentaViewModel : BaseViewModel
    {
        /// <summary>
        /// GuardarEnRol invokes this with the employee, the year and the just-recalculated
        /// RetencionMensual. While it is null, saving only recalculates.
        /// </summary>
        public Action<EmpleadoModel, int, decimal>? OnGuardarRubroImpuestoRenta { get; set; }

        // =========================
        // EMPLEADO + AÑO
        // =========================
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;

        private EmpleadoModel? _empleadoSeleccionado;
        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            // Clearing here keeps a result computed for one employee from being shown next to
            // another.
            set { _empleadoSeleccionado = value; OnPropertyChanged(nameof(EmpleadoSeleccionado)); LimpiarResultado(); }
        }

        private int _anio = DateTime.Today.Year;
        public int Anio
        {
            get => _anio;
            set { _anio = value; OnPropertyChanged(nameof(Anio)); LimpiarResultado(); }
        }

        // =========================
        // RESULTADO
        // =========================
        private Db.ImpuestoRentaResultado? _resultado;
        /// <summary>
        /// Null until Calcular runs, and null again after any change of employee or year.
        /// </summary>
        public Db.ImpuestoRentaResultado? Resultado
        {
            get => _resultado;
            private set { _resultado = value; OnPropertyChanged(nameof(Resultado)); }
        }

        private decimal _retencionMensual;
        /// <summary>
        /// Read from Db.GetRetencionMensualIR on its own, not derived here from Resultado.
        /// </summary>
        public decimal RetencionMensual
        {
            get => _retencionMensual;
            private set { _retencionMensual = value; OnPropertyChanged(nameof(RetencionMensual)); }
        }

        // =========================
        // COMMANDS
        // =========================
        public ICommand CalcularCommand { get; }
        public ICommand GuardarEnRolCommand { get; }
        public ICommand ExportarCommand { get; }

        public CalculoImpuestoRentaViewModel()
        {
            CalcularCommand = new RelayCommand(_ => Calcular());
            GuardarEnRolCommand = new RelayCommand(_ => GuardarEnRol());
            ExportarCommand = new RelayCommand(_ => Exportar());
        }

        private void LimpiarResultado()
        {
            Resultado = null;
            RetencionMensual = 0m;
        }

        private bool ValidarEmpleado()
        {
            if (EmpleadoSeleccionado != null) return true;

            MessageBox.Show("Selecciona un empleado.", "Nómina 360 Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        private void Calcular()
        {
            if (!ValidarEmpleado()) return;

            Resultado = Db.CalcularImpuestoRenta(Anio, EmpleadoSeleccionado!);
            // ValidarEmpleado has just confirmed a selection, hence the null-forgiving operators.
            RetencionMensual = Db.GetRetencionMensualIR(EmpleadoSeleccionado!.Cedula, Anio);
        }

        /// <summary>
        /// Recalculates first, so the value sent to the rol always matches the current data.
        /// </summary>
        private void GuardarEnRol()
        {
            if (!ValidarEmpleado()) return;

            Calcular();
            // If no callback is set, Invoke passes nothing and the recalculated figures stay only
            // on screen.
            OnGuardarRubroImpuestoRenta?.Invoke(EmpleadoSeleccionado!, Anio, RetencionMensual);
        }

        private void Exportar()
        {
            if (!ValidarEmpleado()) return;

            var dlg = new ExportarCalculoIrDialog();
            if (dlg.ShowDialog() != true) return;

            // Any answer other than "GENERAL" exports only the selected employee.
            bool general = dlg.OpcionSeleccionada == "GENERAL";
            // Even the general export needs a selection first, because ValidarEmpleado runs at the
            // top.
            var empleados = general ? Empleados.ToList() : new List<EmpleadoModel> { EmpleadoSeleccionado! };
            // Yields CalculoIR_General_ plus the year, or CalculoIR_ plus the worker code and the
            // year.
            string nombre = general ? $"CalculoIR_General_{Anio}" : $"CalculoIR_{EmpleadoSeleccionado!.CodigoTrabajador}_{Anio}";

            var ruta = ExportService.AskSavePath("Cálculo impuesto renta", Anio.ToString(), nombre, ".xlsx", "Archivos Excel (*.xlsx)|*.xlsx");
            // Null means the save dialog was cancelled, and nothing is written.
            if (ruta == null) return;

            try
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Calculo IR");

                string[] encabezados =
                {
                    "Código", "Cédula", "Empleado", "Año", "Sueldo anual", "Gastos personales", "Cargas familiares",
                    "Base imponible", "Tramo", "Impuesto causado", "Rebaja aplicada", "Impuesto a pagar", "Retención mensual"
                };
                // ClosedXML cells are 1-based, so the 13 headers fill row 1, columns 1 to 13, and
                // the data starts on row 2.
                for (int c = 0; c < encabezados.Length; c++)
                    ws.Cell(1, c + 1).Value = encabezados[c];

                int r = 2;
                foreach (var e in empleados)
                {
                    // Every row is recomputed from Db, including the selected employee's, instead
                    // of reusing Resultado.
                    var res = Db.CalcularImpuestoRenta(Anio, e);

                    ws.Cell(r, 1).Value = e.CodigoTrabajador;
                    ws.Cell(r, 2).Value = e.Cedula;
                    ws.Cell(r, 3).Value = e.NombreCompleto;
                    ws.Cell(r, 4).Value = Anio;
                    ws.Cell(r, 5).Value = res.SueldoAnual;
                    ws.Cell(r, 6).Value = res.GastosPersonalesTotal;
                    ws.Cell(r, 7).Value = res.CargasFamiliares;
                    ws.Cell(r, 8).Value = res.BaseImponible;
                    ws.Cell(r, 9).Value = res.TramoUsado;
                    ws.Cell(r, 10).Value = res.ImpuestoCausado;
                    ws.Cell(r, 11).Value = res.RebajaAplicada;
                    ws.Cell(r, 12).Value = res.ImpuestoAPagar;
                    // The withholding is looked up separately by cédula for each employee.
                    ws.Cell(r, 13).Value = Db.GetRetencionMensualIR(e.Cedula, Anio);
                    r++;
                }

                ws.Columns().AdjustToContents();
                wb.SaveAs(ruta);

                // The file is opened only after SaveAs succeeds. Any exception while building,
                // saving or opening lands in the catch below.
                ExportService.OpenWithDefaultApp(ruta);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo exportar el cálculo de impuesto a la renta.\n\n" + ex.Message,
                    "Nómina 360 Pro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
