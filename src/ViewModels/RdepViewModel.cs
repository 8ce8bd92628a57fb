/*
 * Holds the screen state for building an RDEP XML: the current company's RUC and name, its
 * employee list, and per-employee manual values kept as editable text for a chosen year. Company
 * changes arrive two ways: through the Db.EmpresasChanged event and through a 600 ms timer that
 * compares stored ids, and both trigger the same reload. The manual text fields are filled from Db
 * for the selected employee and year, then parsed back into an RdepManualModel on save. The annual
 * detail from RdepService is kept in _cache, shown in Preview and reused by GenerarXml. Edits to
 * the year, the employee, the manual data or the company clear that cache, so the next export
 * regenerates it.
 */
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// Every property setter raises OnPropertyChanged, so bound controls refresh. Status text for
    /// the user always goes through MensajeEstado.
    /// </summary>
    public class RdepViewModel : BaseViewModel
    {
        private string _anio = DateTime.Today.Year.ToString();
        private string _ruc = "";
        private string _razonSocial = "";
        private string _mensajeEstado = "Listo.";

        private EmpleadoModel? _empleadoSeleccionado;

        /// <summary>
        /// Polls Db.EmpresaActualId for as long as this view model lives. It covers company changes
        /// that do not raise EmpresasChanged.
        /// </summary>
        private DispatcherTimer _empresaTimer;

        // Texto para UI
        private string _sistemaSalarioNetoTexto = "1";
        /// <summary>
        /// These values are bound as raw strings, so invalid input stays visible in the box. It is
        /// parsed only in GuardarManual, where bad text becomes 0, or 1 for the system field.
        /// </summary>
        private string _ingresosOtrosEmpleadoresTexto = "0";
        private string _aporteIessOtrosEmpleadoresTexto = "0";
        private string _impuestoRetenidoAsumidoOtrosEmpleadoresTexto = "0";
        private string _exoneracionDiscapacidadTexto = "0";
        private string _exoneracionTerceraEdadTexto = "0";

        public string Anio
        {
            get => _anio;
            set
            {
                _anio = value;
                OnPropertyChanged(nameof(Anio));
                // The cached annual detail belongs to one year. Changing the year drops it and
                // reloads the stored manual values for the new year.
                _cache.Clear();
                CargarManual();
            }
        }

        public string Ruc
        {
            get => _ruc;
            set { _ruc = value; OnPropertyChanged(nameof(Ruc)); }
        }

        public string RazonSocial
        {
            get => _razonSocial;
            set { _razonSocial = value; OnPropertyChanged(nameof(RazonSocial)); }
        }

        public string MensajeEstado
        {
            get => _mensajeEstado;
            set { _mensajeEstado = value; OnPropertyChanged(nameof(MensajeEstado)); }
        }

        public ObservableCollection<EmpleadoModel> Empleados { get; } = new();

        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            set
            {
                _empleadoSeleccionado = value;
                OnPropertyChanged(nameof(EmpleadoSeleccionado));
                // Switching employee discards the cached detail and refills the manual boxes. When
                // the value is null, CargarManual returns early and the boxes keep their previous
                // text.
                _cache.Clear();
                CargarManual();
            }
        }

        public string SistemaSalarioNetoTexto
        {
            get => _sistemaSalarioNetoTexto;
            set { _sistemaSalarioNetoTexto = value; OnPropertyChanged(nameof(SistemaSalarioNetoTexto)); }
        }

        public string IngresosOtrosEmpleadoresTexto
        {
            get => _ingresosOtrosEmpleadoresTexto;
            set { _ingresosOtrosEmpleadoresTexto = value; OnPropertyChanged(nameof(IngresosOtrosEmpleadoresTexto)); }
        }

        public string AporteIessOtrosEmpleadoresTexto
        {
            get => _aporteIessOtrosEmpleadoresTexto;
            set { _aporteIessOtrosEmpleadoresTexto = value; OnPropertyChanged(nameof(AporteIessOtrosEmpleadoresTexto)); }
        }

        public string ImpuestoRetenidoAsumidoOtrosEmpleadoresTexto
        {
            get => _impuestoRetenidoAsumidoOtrosEmpleadoresTexto;
            set { _impuestoRetenidoAsumidoOtrosEmpleadoresTexto = value; OnPropertyChanged(nameof(ImpuestoRetenidoAsumidoOtrosEmpleadoresTexto)); }
        }

        public string ExoneracionDiscapacidadTexto
        {
            get => _exoneracionDiscapacidadTexto;
            set { _exoneracionDiscapacidadTexto = value; OnPropertyChanged(nameof(ExoneracionDiscapacidadTexto)); }
        }

        public string ExoneracionTerceraEdadTexto
        {
            get => _exoneracionTerceraEdadTexto;
            set { _exoneracionTerceraEdadTexto = value; OnPropertyChanged(nameof(ExoneracionTerceraEdadTexto)); }
        }

        public ObservableCollection<RdepDetalleModel> Preview { get; } = new();

        public ICommand VistaPreviaCommand { get; }
        public ICommand GenerarXmlCommand { get; }
        public ICommand CargarManualCommand { get; }
        public ICommand LimpiarManualCommand { get; }
        public ICommand GuardarManualCommand { get; }

        /// <summary>
        /// Annual detail last produced by RdepService. When it is non-empty, GenerarXml exports it
        /// as is, so every path that changes the underlying data must clear it.
        /// </summary>
        private List<RdepDetalleModel> _cache = new();

        /// <summary>
        /// The last company id this view model reloaded for. It starts at -1 and the constructor
        /// overwrites it with the real id.
        /// </summary>
        private int _empresaActualIdControl = -1;

        public RdepViewModel()
        {
            VistaPreviaCommand = new RelayCommand(_ => VistaPrevia(), _ => true);
            GenerarXmlCommand  = new RelayCommand(_ => GenerarXml(), _ => true);
            CargarManualCommand = new RelayCommand(_ => CargarManual(), _ => EmpleadoSeleccionado != null);
            LimpiarManualCommand = new RelayCommand(_ => LimpiarManual(), _ => EmpleadoSeleccionado != null);
            GuardarManualCommand = new RelayCommand(_ => GuardarManual(), _ => EmpleadoSeleccionado != null);

            Db.EmpresasChanged += OnEmpresaActualChanged;
            _empresaActualIdControl = Db.EmpresaActualId;

            // The company loads before the employees so RazonSocial is already set for the "no
            // employees" message.
            CargarEmpresaActual();
            CargarEmpleados();

            _empresaTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(600)
            };
            // The event handler and the timer both store the new id before reloading. The other
            // path then sees no difference and does not reload the same change a second time.
            _empresaTimer.Tick += (_, __) => VerificarCambioEmpresaActual();
            _empresaTimer.Start();
        }

        private void OnEmpresaActualChanged()
        {
            _empresaActualIdControl = Db.EmpresaActualId;
            RecargarPorCambioEmpresa();
        }

        private void VerificarCambioEmpresaActual()
        {
            if (_empresaActualIdControl != Db.EmpresaActualId)
            {
                _empresaActualIdControl = Db.EmpresaActualId;
                RecargarPorCambioEmpresa();
            }
        }

        private void RecargarPorCambioEmpresa()
        {
            CargarEmpresaActual();
            CargarEmpleados();
            // The preview and the cache are cleared so rows from the previous company cannot be
            // shown or exported under the new RUC.
            Preview.Clear();
            _cache.Clear();
            MensajeEstado = $"Empresa actualizada: {RazonSocial}";
        }

        private void CargarEmpresaActual()
        {
            try
            {
                var empresa = Db.GetEmpresaActual();

                if (empresa == null)
                {
                    Ruc = "";
                    RazonSocial = "";
                    MensajeEstado = "No se encontró la empresa actual.";
                    return;
                }

                Ruc = empresa.Ruc ?? "";
                // If RazonSocial is blank, NombreComercial is used instead. GenerarXml still
                // refuses to export if that value is blank too.
                RazonSocial = string.IsNullOrWhiteSpace(empresa.RazonSocial)
                    ? empresa.NombreComercial
                    : empresa.RazonSocial;

                MensajeEstado = $"Empresa: {RazonSocial}";
            }
            catch
            {
                // On an exception, Ruc and RazonSocial keep whatever values they held before the
                // call.
                MensajeEstado = "No se pudo cargar empresa.";
            }
        }

        private void CargarEmpleados()
        {
            // The Db is initialized and refreshed before Db.Empleados is copied into the bound
            // collection.
            Db.Initialize();
            Db.RefreshEmpleados();

            Empleados.Clear();
            foreach (var e in Db.Empleados)
                Empleados.Add(e);

            // Setting the selection runs CargarManual for the first employee. Each reload
            // therefore replaces the manual boxes with that employee's stored values.
            EmpleadoSeleccionado = Empleados.Count > 0 ? Empleados[0] : null;

            if (Empleados.Count == 0)
            {
                MensajeEstado = $"No hay empleados registrados para {RazonSocial}.";
            }
        }

        /// <summary>
        /// Any year text that does not parse, such as "abc" or "", falls back to the current year.
        /// Load, save and generation then use that year instead of failing.
        /// </summary>
        private int ParseIntSafe(string s) => int.TryParse(s, out var v) ? v : DateTime.Today.Year;

        /// <summary>
        /// Only 2 is kept; every other value maps to 1. For example, " 2 " gives 2, while "3", "0"
        /// and "x" all give 1.
        /// </summary>
        private int ParseSistemaSalarioNeto(string? s)
        {
            var raw = (s ?? "").Trim();
            if (int.TryParse(raw, out var v))
                return v == 2 ? 2 : 1;
            return 1;
        }

        /// <summary>
        /// A "$" is removed before parsing, so "$1500" gives 1500. Text that neither culture
        /// accepts becomes 0m and is saved that way.
        /// </summary>
        private decimal ParseDecimalSafe(string s)
        {
            s = (s ?? "")
                .Replace("$", "")
                .Trim();

            if (decimal.TryParse(s, EstiloNumero(s), CultureInfo.InvariantCulture, out var x))
                return x;

            // The invariant culture is tried first. It takes a comma as a thousands separator only
            // beside a dot, so "1,50" falls through to es-EC and is read as 1.50.
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CreateSpecificCulture("es-EC"), out x))
                return x;

            return 0m;
        }

        private void CargarManual()
        {
            if (EmpleadoSeleccionado == null) return;

            // The year used here is the parsed one. An unparsable Anio therefore loads the record
            // for the current year.
            var manual = Db.GetRdepManual(ParseIntSafe(Anio), EmpleadoSeleccionado.CodigoTrabajador);

            // The stored values are shown in the invariant format, the first one ParseDecimalSafe
            // tries, so an untouched 1500.25 is saved back as 1500.25 under es-EC too.
            SistemaSalarioNetoTexto = manual.SistemaSalarioNeto.ToString();
            IngresosOtrosEmpleadoresTexto = manual.IngresosOtrosEmpleadores.ToString(CultureInfo.InvariantCulture);
            AporteIessOtrosEmpleadoresTexto = manual.AporteIessOtrosEmpleadores.ToString(CultureInfo.InvariantCulture);
            ImpuestoRetenidoAsumidoOtrosEmpleadoresTexto = manual.ImpuestoRetenidoAsumidoOtrosEmpleadores.ToString(CultureInfo.InvariantCulture);
            ExoneracionDiscapacidadTexto = manual.ExoneracionDiscapacidad.ToString(CultureInfo.InvariantCulture);
            ExoneracionTerceraEdadTexto = manual.ExoneracionTerceraEdad.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the on-screen text is reset and nothing is written to Db. Selecting the employee
        /// again or changing the year reloads the stored values.
        /// </summary>
        private void LimpiarManual()
        {
            SistemaSalarioNetoTexto = "1";
            IngresosOtrosEmpleadoresTexto = "0";
            AporteIessOtrosEmpleadoresTexto = "0";
            ImpuestoRetenidoAsumidoOtrosEmpleadoresTexto = "0";
            ExoneracionDiscapacidadTexto = "0";
            ExoneracionTerceraEdadTexto = "0";

            _cache.Clear();
            MensajeEstado = "Datos manuales limpiados. Presiona Guardar para conservar el cambio.";
        }

        private void GuardarManual()
        {
            if (EmpleadoSeleccionado == null) return;

            var anio = ParseIntSafe(Anio);

            // Invalid year text falls back to the current year here too, so the record is saved
            // under that year.
            var manual = new RdepManualModel
            {
                Anio = anio,
                CodigoTrabajador = EmpleadoSeleccionado.CodigoTrabajador,
                SistemaSalarioNeto = ParseSistemaSalarioNeto(SistemaSalarioNetoTexto),
                IngresosOtrosEmpleadores = ParseDecimalSafe(IngresosOtrosEmpleadoresTexto),
                AporteIessOtrosEmpleadores = ParseDecimalSafe(AporteIessOtrosEmpleadoresTexto),
                ImpuestoRetenidoAsumidoOtrosEmpleadores = ParseDecimalSafe(ImpuestoRetenidoAsumidoOtrosEmpleadoresTexto),
                ExoneracionDiscapacidad = ParseDecimalSafe(ExoneracionDiscapacidadTexto),
                ExoneracionTerceraEdad = ParseDecimalSafe(ExoneracionTerceraEdadTexto)
            };

            Db.SaveRdepManual(manual);

            // The saved manual values feed the next call to GenerarDetalleAnual, so the old cached
            // detail is dropped.
            _cache.Clear();
            MensajeEstado = "Manuales guardados.";
        }

        private void VistaPrevia()
        {
            CargarEmpresaActual();
            // Reloading the employees reselects the first one. That refills the manual boxes from
            // Db and replaces any unsaved edits.
            CargarEmpleados();

            var anio = ParseIntSafe(Anio);
            // A null result from the service is turned into an empty list, so Preview and _cache
            // are never null here.
            _cache = RdepService.GenerarDetalleAnual(anio) ?? new List<RdepDetalleModel>();

            Preview.Clear();
            foreach (var d in _cache)
                Preview.Add(d);

            MensajeEstado = $"Preview: {Preview.Count} empleados";
        }

        private void GenerarXml()
        {
            try
            {
                CargarEmpresaActual();

                var anio = ParseIntSafe(Anio);

                // A cache built by the preview is exported without being regenerated. Any edit
                // made since then has already cleared it.
                if (_cache.Count == 0)
                    _cache = RdepService.GenerarDetalleAnual(anio);

                if (_cache.Count == 0)
                {
                    MensajeEstado = "No hay datos.";
                    return;
                }

                // The RUC and company name are checked after the data, so "No hay datos." takes
                // priority over the missing-company message.
                if (string.IsNullOrWhiteSpace(Ruc) || string.IsNullOrWhiteSpace(RazonSocial))
                {
                    MensajeEstado = "Falta RUC o Razón Social en la empresa actual.";
                    return;
                }

                var sfd = new SaveFileDialog
                {
                    Title = "Guardar XML RDEP",
                    Filter = "Archivo XML (*.xml)|*.xml",
                    FileName = $"RDEP_{anio}.xml"
                };

                // ShowDialog returns a nullable bool, so anything other than true, including null,
                // counts as a cancel.
                if (sfd.ShowDialog() != true)
                {
                    MensajeEstado = "Guardado cancelado.";
                    return;
                }

                var xml = RdepXmlService.GenerarXmlRdep(anio, Ruc, RazonSocial, _cache);
                // The file is written before the folder is opened. Any exception from generation
                // or saving shows as "Error: " with its message, and nothing afterwards runs.
                xml.Save(sfd.FileName);

                MensajeEstado = "XML generado correctamente. Se abrió la carpeta de destino.";
                // This call can overwrite the success message set just above if the file or folder
                // cannot be located.
                AbrirCarpetaSeleccionandoArchivo(sfd.FileName);
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error: " + ex.Message;
            }
        }

        private void AbrirCarpetaSeleccionandoArchivo(string rutaArchivo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rutaArchivo) || !File.Exists(rutaArchivo))
                {
                    MensajeEstado = "XML generado, pero no se pudo localizar el archivo.";
                    return;
                }

                // Explorer with /select opens the containing folder with the file highlighted. The
                // path is quoted so that spaces in it survive.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{rutaArchivo}\"",
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch
            {
                try
                {
                    // If launching Explorer throws, the folder itself is opened through the shell.
                    // The file is then not highlighted.
                    var carpeta = Path.GetDirectoryName(rutaArchivo);
                    if (!string.IsNullOrWhiteSpace(carpeta) && Directory.Exists(carpeta))
                    {
                        var fallbackInfo = new ProcessStartInfo
                        {
                            FileName = carpeta,
                            UseShellExecute = true
                        };
                        Process.Start(fallbackInfo);
                    }
                    else
                    {
                        MensajeEstado = "XML generado correctamente, pero no se pudo abrir la carpeta.";
                    }
                }
                catch
                {
                    MensajeEstado = "XML generado correctamente, pero no se pudo abrir la carpeta.";
                }
            }
        }

        /// <summary>
        /// Wraps the delegates given in the constructor. Tying CanExecuteChanged to
        /// CommandManager.RequerySuggested lets WPF re-check conditions such as
        /// EmpleadoSeleccionado != null on its own requery cycle, with no manual raise.
        /// </summary>
        private class RelayCommand : ICommand
        {
            private readonly Action<object?> _execute;
            private readonly Func<object?, bool> _canExecute;

            public RelayCommand(Action<object?> execute, Func<object?, bool> canExecute)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter) => _canExecute(parameter);
            public void Execute(object? parameter) => _execute(parameter);
            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
