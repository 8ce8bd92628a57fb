/*
 * Screen model for monthly payroll provisions. Choosing a month, year or SBU clears any shown
 * results. Cargar asks Db for per-employee provisions for that month and shows column totals.
 * GenerarAsientosAmbos reloads those rows and replaces the period's PROVISIONES journal entries.
 * The SBU for each year is read from, and saved to, a small text file under local application
 * data, with fixed fallbacks when no stored value applies.
 */
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ROLPAGOS360.ViewModels
{
    public class ProvisionesViewModel : BaseViewModel
    {
        /// <summary>
        /// Invoked with the period ("yyyy-MM") and the entry type after entries are generated
        /// successfully, so the host can open the accounting view for that period.
        /// </summary>
        public Action<string, string>? OnAbrirRegistroContableTipo { get; set; }
        public ObservableCollection<RolViewModel.MesItem> Meses { get; } = new()
        {
            new RolViewModel.MesItem(1, "Enero"),
            new RolViewModel.MesItem(2, "Febrero"),
            new RolViewModel.MesItem(3, "Marzo"),
            new RolViewModel.MesItem(4, "Abril"),
            new RolViewModel.MesItem(5, "Mayo"),
            new RolViewModel.MesItem(6, "Junio"),
            new RolViewModel.MesItem(7, "Julio"),
            new RolViewModel.MesItem(8, "Agosto"),
            new RolViewModel.MesItem(9, "Septiembre"),
            new RolViewModel.MesItem(10, "Octubre"),
            new RolViewModel.MesItem(11, "Noviembre"),
            new RolViewModel.MesItem(12, "Diciembre")
        };

        /// <summary>
        /// Seven consecutive years starting two before the current one: a current year Y gives Y-2
        /// through Y+4.
        /// </summary>
        public ObservableCollection<int> Anios { get; } =
            new(Enumerable.Range(DateTime.Today.Year - 2, 7));

        public ObservableCollection<ProvisionDetalleModel> Provisiones { get; } = new();

        private RolViewModel.MesItem? _mesSeleccionado;
        private int _anio;
        /// <summary>
        /// Constructor and year changes overwrite this through CargarSbuConfigurado.
        /// </summary>
        private decimal _sbu = 482m;
        private decimal _total13;
        private decimal _total14;
        private decimal _totalFondos;
        private decimal _totalVacaciones;
        private decimal _totalGeneral;

        public RolViewModel.MesItem? MesSeleccionado
        {
            get => _mesSeleccionado;
            set
            {
                _mesSeleccionado = value;
                OnPropertyChanged(nameof(MesSeleccionado));
                LimpiarResultados();
            }
        }

        public int Anio
        {
            get => _anio;
            set
            {
                _anio = value;
                OnPropertyChanged(nameof(Anio));
                // The SBU is reloaded before results are cleared, so the year and its SBU change
                // together.
                CargarSbuConfigurado();
                LimpiarResultados();
            }
        }

        public decimal SBU
        {
            get => _sbu;
            set
            {
                _sbu = value;
                OnPropertyChanged(nameof(SBU));
                LimpiarResultados();
            }
        }

        public decimal Total13
        {
            get => _total13;
            set { _total13 = value; OnPropertyChanged(nameof(Total13)); }
        }

        public decimal Total14
        {
            get => _total14;
            set { _total14 = value; OnPropertyChanged(nameof(Total14)); }
        }

        public decimal TotalFondos
        {
            get => _totalFondos;
            set { _totalFondos = value; OnPropertyChanged(nameof(TotalFondos)); }
        }

        public decimal TotalVacaciones
        {
            get => _totalVacaciones;
            set { _totalVacaciones = value; OnPropertyChanged(nameof(TotalVacaciones)); }
        }

        public decimal TotalGeneral
        {
            get => _totalGeneral;
            set { _totalGeneral = value; OnPropertyChanged(nameof(TotalGeneral)); }
        }

        public ICommand GenerarAsientosProvisionesCommand { get; }
        public ICommand GuardarSbuCommand { get; }
        public ICommand CargarCommand { get; }

        public ProvisionesViewModel()
        {
            // Database setup runs before any query, since later loads and entry generation read
            // through Db.
            Db.Initialize();
            Db.RefreshEmpleados();

            // Fields are set directly so the setters' reload and clear side effects don't run
            // before the commands exist; change notifications are raised by hand instead.
            _anio = DateTime.Today.Year;
            _mesSeleccionado = Meses.First(m => m.Numero == DateTime.Today.Month);

            OnPropertyChanged(nameof(Anio));
            OnPropertyChanged(nameof(MesSeleccionado));

            CargarSbuConfigurado();

            // The commands depend on state that CommandManager does not track, which is why the
            // setters and loaders call InvalidateRequerySuggested.
            GenerarAsientosProvisionesCommand = new RelayCommand(_ => GenerarAsientosAmbos(), _ => PuedeGenerar());
            GuardarSbuCommand = new RelayCommand(_ => GuardarSbuConfigurado(), _ => Anio > 0 && SBU > 0);
            CargarCommand = new RelayCommand(_ => Cargar(), _ => PuedeGenerar());

            // Importante: pantalla vacía al abrir
            LimpiarResultados();
        }

        // ===============================
        // SBU POR AÑO
        // ===============================
        private static string GetSbuConfigPath()
        {
            // The folder is created on demand, so both load and save can rely on it existing.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Nomina360");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return Path.Combine(folder, "sbu_config.txt");
        }

        private void CargarSbuConfigurado()
        {
            try
            {
                // With no valid year there is nothing to look up, and the current SBU stays as it
                // is.
                if (Anio <= 0) return;

                var path = GetSbuConfigPath();
                if (!File.Exists(path))
                {
                    AplicarSbuBasePorAnio();
                    return;
                }

                // Lines have the form year=value with an invariant-culture decimal, e.g.
                // "2026=482.00". The first line matching the selected year with a positive value
                // wins. Lines without exactly one '=' or that fail to parse are skipped.
                foreach (var line in File.ReadAllLines(path))
                {
                    var parts = (line ?? "").Split('=');
                    if (parts.Length != 2) continue;

                    if (int.TryParse(parts[0].Trim(), out int anio) &&
                        decimal.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal sbu))
                    {
                        if (anio == Anio && sbu > 0)
                        {
                            // Writes the field, not the property, so a load doesn't trigger the
                            // setter's LimpiarResultados.
                            _sbu = sbu;
                            OnPropertyChanged(nameof(SBU));
                            CommandManager.InvalidateRequerySuggested();
                            return;
                        }
                    }
                }

                AplicarSbuBasePorAnio();
            }
            catch
            {
                // Any read or parse failure falls back to the built-in values instead of surfacing
                // an error.
                AplicarSbuBasePorAnio();
            }
        }

        private void AplicarSbuBasePorAnio()
        {
            // Only 2026 and 2025 have fixed values. Any other year keeps the SBU already loaded,
            // and uses 460 only when that value isn't positive.
            if (Anio == 2026)
                _sbu = 482m;
            else if (Anio == 2025)
                _sbu = 460m;
            else if (_sbu <= 0)
                _sbu = 460m;

            OnPropertyChanged(nameof(SBU));
            CommandManager.InvalidateRequerySuggested();
        }

        private void GuardarSbuConfigurado()
        {
            try
            {
                if (Anio <= 0)
                {
                    MessageBox.Show("Selecciona un año válido.", "SB Unificado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (SBU <= 0)
                {
                    MessageBox.Show("Ingresa un valor válido para el SB Unificado.", "SB Unificado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var path = GetSbuConfigPath();
                // The whole file is read and rewritten so other years' entries are kept.
                var lines = File.Exists(path)
                    ? File.ReadAllLines(path).ToList()
                    : new List<string>();

                // Fixed two-decimal invariant format, so CargarSbuConfigurado can parse it back
                // whatever the UI culture.
                var nuevaLinea = $"{Anio}={SBU.ToString("0.00", CultureInfo.InvariantCulture)}";

                bool actualizado = false;
                // Replaces the first line for the same year. If none is found, the line is
                // appended, so each save leaves at least one line for the year.
                for (int i = 0; i < lines.Count; i++)
                {
                    var parts = (lines[i] ?? "").Split('=');
                    if (parts.Length != 2) continue;

                    if (int.TryParse(parts[0].Trim(), out int anio) && anio == Anio)
                    {
                        lines[i] = nuevaLinea;
                        actualizado = true;
                        break;
                    }
                }

                if (!actualizado)
                    lines.Add(nuevaLinea);

                File.WriteAllLines(path, lines);

                MessageBox.Show($"SB Unificado {Anio} guardado correctamente.", "SB Unificado", MessageBoxButton.OK, MessageBoxImage.Information);

                // Solo se limpia, no se genera nada automáticamente
                LimpiarResultados();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar SB Unificado: " + ex.Message,
                    "SB Unificado", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ===============================
        // ESTADO
        // ===============================
        private bool PuedeGenerar()
        {
            // Shared by both load and generate commands: a month, a positive year and a positive
            // SBU are all required.
            return MesSeleccionado != null && Anio > 0 && SBU > 0;
        }

        private void LimpiarResultados()
        {
            // Called by every selection setter, so shown totals never belong to a different month,
            // year or SBU than the one on screen.
            Provisiones.Clear();
            Total13 = 0;
            Total14 = 0;
            TotalFondos = 0;
            TotalVacaciones = 0;
            TotalGeneral = 0;

            CommandManager.InvalidateRequerySuggested();
        }

        // ===============================
        // CÁLCULO
        // ===============================
        private void Cargar()
        {
            if (MesSeleccionado == null || Anio <= 0) return;

            Provisiones.Clear();

            // Zero-padded month (3 becomes "03"); the SBU is sent as an invariant string with two
            // decimals.
            string mes = MesSeleccionado.Numero.ToString("D2");
            string sbuStr = SBU.ToString("0.00", CultureInfo.InvariantCulture);

            var data = Db.GetProvisiones(mes, Anio, sbuStr);

            foreach (var d in data)
                Provisiones.Add(d);

            // Each column total is rounded to cents first, and the general total adds those
            // rounded figures.
            Total13 = Math.Round(Provisiones.Sum(x => x.DecimoTercero), 2);
            Total14 = Math.Round(Provisiones.Sum(x => x.DecimoCuarto), 2);
            TotalFondos = Math.Round(Provisiones.Sum(x => x.FondosReserva), 2);
            TotalVacaciones = Math.Round(Provisiones.Sum(x => x.Vacaciones), 2);
            TotalGeneral = Math.Round(Total13 + Total14 + TotalFondos + TotalVacaciones, 2);

            CommandManager.InvalidateRequerySuggested();
        }

        // ===============================
        // ASIENTOS CONTABLES
        // PAGADOS -> Bancos
        // NO PAGADOS -> Provisiones por Pagar
        // ===============================
        private void GenerarAsientosAmbos()
        {
            if (MesSeleccionado == null || Anio <= 0) return;

            // Reloads from the database so the entries match the current selection, not whatever
            // grid was shown earlier.
            Cargar();

            if (!Provisiones.Any())
            {
                MessageBox.Show("No hay provisiones para generar asientos.",
                    "Provisiones", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Period key like "2026-03"; the entry date is the month's last day, e.g. day 29
                // for February of a leap year.
                string periodo = $"{Anio:D4}-{MesSeleccionado.Numero:D2}";
                string fecha = new DateTime(Anio, MesSeleccionado.Numero, DateTime.DaysInMonth(Anio, MesSeleccionado.Numero))
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                // Evita duplicados del mismo periodo en provisiones contables
                Db.DeleteAsientosByPeriodoTipo(periodo, "PROVISIONES");

                var pagaMensualPorCedula = Db.GetPagaProvisionesMensualPorCedulaEmpresaActual();

                // Rows are matched by trimmed cédula, with null treated as empty. Only employees
                // mapped to true are paid monthly and credited to Bancos. Missing or false entries
                // fall into porPagar, so every row lands in exactly one list.
                var pagados = Provisiones
                    .Where(p => pagaMensualPorCedula.TryGetValue(p.Cedula?.Trim() ?? "", out bool paga) && paga)
                    .ToList();

                var porPagar = Provisiones
                    .Where(p => !pagaMensualPorCedula.TryGetValue(p.Cedula?.Trim() ?? "", out bool paga) || !paga)
                    .ToList();

                // Each group becomes its own balanced entry; an empty or zero-valued group writes
                // nothing.
                InsertarAsientoProvisiones(periodo, fecha, "PAGADO", pagados, "110101", "Bancos");
                InsertarAsientoProvisiones(periodo, fecha, "POR_PAGAR", porPagar, "210301", "Provisiones por Pagar");

                MessageBox.Show("Asientos de PROVISIONES generados correctamente.",
                    "Registro Contable", MessageBoxButton.OK, MessageBoxImage.Information);

                // Only reached after both inserts succeed; an exception skips the callback and
                // shows the error instead.
                OnAbrirRegistroContableTipo?.Invoke(periodo, "PROVISIONES");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al generar asientos: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void InsertarAsientoProvisiones(
            string periodo,
            string fecha,
            string modo,
            List<ProvisionDetalleModel> lista,
            string creditCuenta,
            string creditNombre)
        {
            // Per-component totals are rounded to cents. The credit line uses the sum of these
            // rounded values, so debits and credits match exactly.
            decimal total13 = Math.Round(lista.Sum(x => x.DecimoTercero), 2);
            decimal total14 = Math.Round(lista.Sum(x => x.DecimoCuarto), 2);
            decimal totalFondos = Math.Round(lista.Sum(x => x.FondosReserva), 2);
            decimal totalVacaciones = Math.Round(lista.Sum(x => x.Vacaciones), 2);
            decimal total = Math.Round(total13 + total14 + totalFondos + totalVacaciones, 2);

            // A group with no positive total produces no lines at all, not even a zero credit.
            if (total <= 0) return;

            // The reference text tells the paid and unpaid entries of the same period apart, since
            // both share the PROVISIONES type.
            string referencia = modo == "PAGADO"
                ? "PROVISIONES PAGADAS DEL MES " + periodo
                : "PROVISIONES POR PAGAR DEL MES " + periodo;

            // One debit per expense component, e.g. 100.00, 40.25, 0 and 41.67 give three debit
            // lines, and a credit of 181.92 follows.
            InsertDebe(periodo, fecha, referencia, "510201", "Gasto Décimo Tercero", total13);
            InsertDebe(periodo, fecha, referencia, "510202", "Gasto Décimo Cuarto", total14);
            InsertDebe(periodo, fecha, referencia, "510203", "Gasto Fondos de Reserva", totalFondos);
            InsertDebe(periodo, fecha, referencia, "510204", "Gasto Vacaciones", totalVacaciones);

            // The single credit line goes to the account chosen by the caller: Bancos for paid,
            // Provisiones por Pagar for the rest.
            Db.InsertAsiento(new AsientoContableModel
            {
                Periodo = periodo,
                Fecha = fecha,
                Tipo = "PROVISIONES",
                Cuenta = creditCuenta,
                NombreCuenta = creditNombre,
                Debe = 0,
                Haber = total,
                Referencia = referencia
            });
        }

        private void InsertDebe(string periodo, string fecha, string referencia, string cuenta, string nombre, decimal valor)
        {
            // Components that are zero or less are omitted, so an entry may have fewer than four
            // debit lines.
            if (valor <= 0) return;

            Db.InsertAsiento(new AsientoContableModel
            {
                Periodo = periodo,
                Fecha = fecha,
                Tipo = "PROVISIONES",
                Cuenta = cuenta,
                NombreCuenta = nombre,
                Debe = valor,
                Haber = 0,
                Referencia = referencia
            });
        }
    }
}
