/*
 * Drives the accounting entries screen. The month, year and type filters build a period key, and
 * CargarCommand loads the matching entries into the shared Db.Asientos collection and totals their
 * debits and credits. Changing a filter by hand empties the results and resets the message. The
 * exception is while _suspendClear is set, which the constructor and AbrirPeriodoDesdeRol use to
 * set filters in code. The delete commands ask for confirmation, delete through Db and reload,
 * then overwrite the message Cargar wrote. Commands take their enabled state from Periodo and
 * PuedeEliminarPorTipo, and state changes call CommandManager.InvalidateRequerySuggested so WPF
 * re-queries them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using ROLPAGOS360.Views;

namespace ROLPAGOS360.ViewModels
{
    public class RegistroContableViewModel : BaseViewModel
    {
        /// <summary>
        /// Exposes Db.Asientos itself rather than a copy, so clearing it in LimpiarVistaConsulta
        /// empties the shared Db collection.
        /// </summary>
        public ObservableCollection<AsientoContableModel> Asientos => Db.Asientos;

        /// <summary>
        /// Month option for the filter list. ToString returns Nombre, so a control showing the item
        /// without a template displays the month name.
        /// </summary>
        public class MesItem
        {
            public int Numero { get; }
            public string Nombre { get; }

            public MesItem(int numero, string nombre)
            {
                Numero = numero;
                Nombre = nombre;
            }

            public override string ToString() => Nombre;
        }

        /// <summary>
        /// Holds twelve fixed entries. AbrirPeriodoDesdeRol looks months up here by Numero, so a
        /// month outside 1 to 12 is rejected.
        /// </summary>
        public ObservableCollection<MesItem> Meses { get; } = new(new[]
        {
            new MesItem(1,"Enero"), new MesItem(2,"Febrero"), new MesItem(3,"Marzo"),
            new MesItem(4,"Abril"), new MesItem(5,"Mayo"), new MesItem(6,"Junio"),
            new MesItem(7,"Julio"), new MesItem(8,"Agosto"), new MesItem(9,"Septiembre"),
            new MesItem(10,"Octubre"), new MesItem(11,"Noviembre"), new MesItem(12,"Diciembre")
        });

        /// <summary>
        /// Seven years starting two before the current one: if the current year is Y, the list
        /// holds Y-2 through Y+4. AbrirPeriodoDesdeRol appends a year that falls outside this
        /// range.
        /// </summary>
        public ObservableCollection<int> Anios { get; } = new(Enumerable.Range(DateTime.Today.Year - 2, 7));

        public ObservableCollection<string> Tipos { get; } = new(new[] { "TODOS", "ROL", "PROVISIONES", "OTROS" });

        /// <summary>
        /// While true, the filter setters skip LimpiarVistaConsulta, so several filters can be set
        /// in code without wiping the results in between.
        /// </summary>
        private bool _suspendClear = false;

        private MesItem _mesSeleccionado;
        /// <summary>
        /// Periodo and PuedeEliminarPorTipo derive from this, so their change notices are raised
        /// too. A manual change clears the loaded results so the grid and totals don't stay on the
        /// previous month's entries.
        /// </summary>
        public MesItem MesSeleccionado
        {
            get => _mesSeleccionado;
            set
            {
                _mesSeleccionado = value;
                OnPropertyChanged(nameof(MesSeleccionado));
                OnPropertyChanged(nameof(Periodo));
                OnPropertyChanged(nameof(PuedeEliminarPorTipo));

                if (!_suspendClear)
                    LimpiarVistaConsulta();

                CommandManager.InvalidateRequerySuggested();
            }
        }

        private int _anio;
        /// <summary>
        /// Follows the same pattern as MesSeleccionado: it notifies the derived properties, clears
        /// the results unless clearing is suspended, and has WPF re-query the commands.
        /// </summary>
        public int Anio
        {
            get => _anio;
            set
            {
                _anio = value;
                OnPropertyChanged(nameof(Anio));
                OnPropertyChanged(nameof(Periodo));
                OnPropertyChanged(nameof(PuedeEliminarPorTipo));

                if (!_suspendClear)
                    LimpiarVistaConsulta();

                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string _tipoSeleccionado = "TODOS";
        public string TipoSeleccionado
        {
            get => _tipoSeleccionado;
            set
            {
                _tipoSeleccionado = value ?? "TODOS";
                OnPropertyChanged(nameof(TipoSeleccionado));
                OnPropertyChanged(nameof(PuedeEliminarPorTipo));

                if (!_suspendClear)
                    LimpiarVistaConsulta();

                CommandManager.InvalidateRequerySuggested();
            }
        }

        private AsientoContableModel _asientoSeleccionado;
        public AsientoContableModel AsientoSeleccionado
        {
            get => _asientoSeleccionado;
            set { _asientoSeleccionado = value; OnPropertyChanged(nameof(AsientoSeleccionado)); }
        }

        private string _mensajeEdicion = "Vista de consulta. Selecciona filtros y presiona Consultar para ver los asientos.";
        public string MensajeEdicion
        {
            get => _mensajeEdicion;
            set { _mensajeEdicion = value; OnPropertyChanged(nameof(MensajeEdicion)); }
        }

        /// <summary>
        /// Builds a period key with a zero-padded four-digit year and two-digit month, e.g. Anio 42
        /// with March gives "0042-03". It is empty while no month is selected or the year is not
        /// positive, and that disables the period commands.
        /// </summary>
        public string Periodo =>
            MesSeleccionado != null && Anio > 0
                ? $"{Anio:D4}-{MesSeleccionado.Numero:D2}"
                : "";

        /// <summary>
        /// The totals are written only by RecalcularTotales and LimpiarVistaConsulta.
        /// </summary>
        private decimal _totalDebe;
        public decimal TotalDebe
        {
            get => _totalDebe;
            private set { _totalDebe = value; OnPropertyChanged(nameof(TotalDebe)); }
        }

        private decimal _totalHaber;
        public decimal TotalHaber
        {
            get => _totalHaber;
            private set { _totalHaber = value; OnPropertyChanged(nameof(TotalHaber)); }
        }

        private decimal _diferencia;
        public decimal Diferencia
        {
            get => _diferencia;
            private set { _diferencia = value; OnPropertyChanged(nameof(Diferencia)); }
        }

        public ICommand CargarCommand { get; }
        public ICommand EliminarPeriodoCommand { get; }
        public ICommand EliminarTipoCommand { get; }
        public ICommand ExportarCommand { get; }

        public bool PuedeEliminarPorTipo
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Periodo)) return false;
                var t = (TipoSeleccionado ?? "").Trim();
                if (string.IsNullOrWhiteSpace(t)) return false;
                return t.ToUpper() != "TODOS";
            }
        }

        public RegistroContableViewModel()
        {
            Db.Initialize();

            _suspendClear = true;

            MesSeleccionado = Meses.First(m => m.Numero == DateTime.Today.Month);
            Anio = DateTime.Today.Year;
            TipoSeleccionado = "TODOS";

            _suspendClear = false;

            CargarCommand = new RelayCommand(_ => Cargar(),
                _ => !string.IsNullOrWhiteSpace(Periodo));

            EliminarPeriodoCommand = new RelayCommand(_ => EliminarPeriodo(),
                _ => !string.IsNullOrWhiteSpace(Periodo));

            EliminarTipoCommand = new RelayCommand(_ => EliminarPorTipo(),
                _ => PuedeEliminarPorTipo);

            ExportarCommand = new RelayCommand(_ => AbrirExportDialog(),
                _ => !string.IsNullOrWhiteSpace(Periodo) && Db.Asientos.Count > 0);

            // When Db signals that the entries changed, the totals and command states are
            // refreshed.
            Db.AsientosChanged += () =>
            {
                OnPropertyChanged(nameof(Asientos));
                RecalcularTotales();
                OnPropertyChanged(nameof(PuedeEliminarPorTipo));
                CommandManager.InvalidateRequerySuggested();
            };

            LimpiarVistaConsulta();
            OnPropertyChanged(nameof(PuedeEliminarPorTipo));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Opens a given period from elsewhere. periodo must be year-month with two numeric parts
        /// and a month from 1 to 12, e.g. "1234-05" selects May of year 1234 and adds 1234 to Anios
        /// if absent, while "1234-5" fails the length check. Bad input returns silently. Filters
        /// are set with clearing suspended so Cargar runs once; a blank tipo becomes ROL, and any
        /// other tipo is trimmed and upper-cased.
        /// </summary>
        public void AbrirPeriodoDesdeRol(string periodo, string tipo = "ROL")
        {
            if (string.IsNullOrWhiteSpace(periodo) || periodo.Length < 7)
                return;

            try
            {
                var parts = periodo.Trim().Split('-');
                if (parts.Length != 2) return;

                if (!int.TryParse(parts[0], out int anio)) return;
                if (!int.TryParse(parts[1], out int mes)) return;

                var mesItem = Meses.FirstOrDefault(x => x.Numero == mes);
                if (mesItem == null) return;

                _suspendClear = true;

                MesSeleccionado = mesItem;

                if (!Anios.Contains(anio))
                    Anios.Add(anio);

                Anio = anio;
                TipoSeleccionado = string.IsNullOrWhiteSpace(tipo) ? "ROL" : tipo.Trim().ToUpper();

                _suspendClear = false;

                Cargar();
            }
            catch (Exception ex)
            {
                // Resets the flag so later manual filter changes clear the results again.
                _suspendClear = false;
                System.Windows.MessageBox.Show(
                    "No se pudo abrir automáticamente el período en Registro Contable.\n\n" + ex.Message,
                    "Registro Contable",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns the screen to its empty query state: it empties Db.Asientos, zeroes the totals
        /// and restores the initial message.
        /// </summary>
        private void LimpiarVistaConsulta()
        {
            Db.Asientos.Clear();
            OnPropertyChanged(nameof(Asientos));

            TotalDebe = 0m;
            TotalHaber = 0m;
            Diferencia = 0m;

            MensajeEdicion = "Vista de consulta. Selecciona filtros y presiona Consultar para ver los asientos.";

            OnPropertyChanged(nameof(PuedeEliminarPorTipo));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Sums are rounded to two places with Math.Round's default banker's rounding, e.g. a debit
        /// sum of 10.125 becomes 10.12. Diferencia comes from the rounded totals, so it is zero
        /// when they match to the cent.
        /// </summary>
        private void RecalcularTotales()
        {
            TotalDebe = Math.Round(Asientos.Sum(a => a.Debe), 2);
            TotalHaber = Math.Round(Asientos.Sum(a => a.Haber), 2);
            Diferencia = Math.Round(TotalDebe - TotalHaber, 2);
        }

        /// <summary>
        /// Queries Db for Periodo and the selected type. It replaces MensajeEdicion, so callers
        /// that want their own message set it after this call. Errors are shown in a message box
        /// instead of being thrown.
        /// </summary>
        private void Cargar()
        {
            try
            {
                var tipo = (TipoSeleccionado ?? "").Trim().ToUpper();
                if (tipo == "TODOS") tipo = "";

                Db.GetAsientos(Periodo, tipo);

                OnPropertyChanged(nameof(Asientos));
                RecalcularTotales();
                OnPropertyChanged(nameof(PuedeEliminarPorTipo));

                var tipoMostrado = string.IsNullOrWhiteSpace(tipo) ? "TODOS" : tipo;
                MensajeEdicion = $"Consulta cargada para {Periodo}. Tipo: {tipoMostrado}. Registros: {Asientos.Count}";

                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error al cargar asientos: " + ex.Message,
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves the editable fields Cuenta, NombreCuenta and Referencia, passing null fields as
        /// empty strings. A null entry is ignored, and an Id of zero or less only sets a message.
        /// </summary>
        public void GuardarEdicionAsiento(AsientoContableModel asiento)
        {
            try
            {
                if (asiento == null) return;

                if (asiento.Id <= 0)
                {
                    MensajeEdicion = "No se pudo guardar: el asiento no tiene Id válido.";
                    return;
                }

                Db.UpdateAsientoEditable(
                    asiento.Id,
                    asiento.Cuenta ?? "",
                    asiento.NombreCuenta ?? "",
                    asiento.Referencia ?? ""
                );

                // Descripcion and Glosa are set from Referencia on the edited object itself.
                asiento.Descripcion = asiento.Referencia ?? "";
                asiento.Glosa = asiento.Referencia ?? "";

                // The save reloads every period into Db.Asientos, so the filtered query is loaded
                // again, as the delete paths do. Cargar overwrites MensajeEdicion, so it goes after.
                Cargar();
                MensajeEdicion = $"Cambios guardados en asiento ID {asiento.Id}.";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error al guardar edición del asiento: " + ex.Message,
                    "Registro Contable", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows ConfirmDialog modally and returns its Resultado. The owner is the active window
        /// other than the dialog; with no application or no active window, the dialog opens without
        /// an owner.
        /// </summary>
        private bool ConfirmarAccionPeligrosa(string titulo, string mensaje)
        {
            var dlg = new ConfirmDialog
            {
                Titulo = titulo,
                Mensaje = mensaje
            };

            var owner = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive && w != dlg);

            if (owner != null) dlg.Owner = owner;

            dlg.ShowDialog();
            return dlg.Resultado;
        }

        /// <summary>
        /// Asks for confirmation, calls Db.DeleteAsientosByPeriodo and reloads. It then writes its
        /// success message over the one Cargar set.
        /// </summary>
        private void EliminarPeriodo()
        {
            if (string.IsNullOrWhiteSpace(Periodo)) return;

            var ok = ConfirmarAccionPeligrosa(
                "Eliminar período",
                "Vas a eliminar TODOS los asientos contables del período " + Periodo + ".\n\nEsta acción no se puede deshacer.");

            if (!ok) return;

            Db.DeleteAsientosByPeriodo(Periodo);
            Cargar();
            MensajeEdicion = "Asientos del período " + Periodo + " eliminados correctamente.";
        }

        private void EliminarPorTipo()
        {
            // Rechecked here because Execute can be called without going through CanExecute.
            if (!PuedeEliminarPorTipo) return;

            var tipo = (TipoSeleccionado ?? "").Trim().ToUpper();

            var ok = ConfirmarAccionPeligrosa(
                "Eliminar tipo",
                $"Vas a eliminar los asientos tipo {tipo} del período {Periodo}.\n\nEsta acción no se puede deshacer.");

            if (!ok) return;

            Db.DeleteAsientosByPeriodoTipo(Periodo, tipo);
            Cargar();
            MensajeEdicion = $"Asientos tipo {tipo} del período {Periodo} eliminados correctamente.";
        }

        private void AbrirExportDialog()
        {
            try
            {
                // Repeats the command's enabling condition in case the command runs without
                // CanExecute.
                if (string.IsNullOrWhiteSpace(Periodo) || Db.Asientos.Count == 0)
                {
                    System.Windows.MessageBox.Show("No hay asientos para exportar.",
                        "Exportación", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                var tipoActual = (TipoSeleccionado ?? "TODOS").Trim().ToUpper();

                // Usa módulo nativo exclusivo de Registro Contable.
                var vm = ExportDialogViewModel.CreateRegistroContable(
                    Periodo,
                    tipoActual,
                    Db.Asientos.ToList()
                );

                var wnd = new ExportDialogView(vm);
                // The dialog's view model closes its window through this callback.
                vm.CloseAction = () => wnd.Close();

                wnd.Owner = System.Windows.Application.Current?.MainWindow;
                wnd.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                wnd.ShowDialog();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error abriendo ExportDialog: " + ex.Message,
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
