/*
 * Main-window view model that swaps one content area between module screens and keeps the header's
 * company selector in step with Db's active company. Navigation commands run a Mostrar method
 * through EjecutarSeguro, so exceptions become message boxes instead of escaping. Each Mostrar
 * method checks the license, sets ModuloActivo, then builds a view around a view model held here.
 * Choosing a company in the header, or a header reload that falls back to another company,
 * switches Db, refreshes its employee, item and entry caches, drops the per-company view models
 * and returns to the dashboard. The constructor wires callbacks first, then initializes the
 * license, builds commands, loads the header and shows the dashboard.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Services;
using System.Linq;
using ROLPAGOS360.Models;
using ROLPAGOS360.Views;

namespace ROLPAGOS360.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// Set once from the constructor argument, which defaults to an empty string.
        /// </summary>
        private readonly string _usuarioActual;
        public string UsuarioActual => _usuarioActual;

        /// <summary>
        /// Key of the highlighted module, written by each Mostrar method as a literal string; it
        /// starts at "panel", the same key MostrarDashboard uses.
        /// </summary>
        private string _moduloActivo = "panel";

        public string ModuloActivo
        {
            get { return _moduloActivo; }
            set
            {
                // Raises no change notification when the same key is assigned again.
                if (_moduloActivo == value)
                    return;

                _moduloActivo = value;
                OnPropertyChanged(nameof(ModuloActivo));
            }
        }        private object? _vistaActual;

        /// <summary>
        /// The collection instance is never replaced, only cleared and refilled by
        /// CargarEmpresasHeader, so the header binding stays attached across reloads.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<EmpresaModel> EmpresasHeader { get; } = new();
        public object? VistaActual
        {
            get => _vistaActual;
            set
            {
                // Notifies on every assignment with no equality check; each navigation builds a
                // new view instance anyway.
                _vistaActual = value;
                OnPropertyChanged(nameof(VistaActual));
            }
        }
        private EmpresaModel? _empresaHeaderSeleccionada;

        /// <summary>
        /// Setting null while a company is selected passes the Id check, so the field and header
        /// become null, but the block at the null check is skipped and Db stays on the previous
        /// company.
        /// </summary>
        public EmpresaModel? EmpresaHeaderSeleccionada
        {
            get => _empresaHeaderSeleccionada;
            set
            {
                // Evita cambiar empresa, cerrar módulo y reabrir panel
                // cuando WPF vuelve a pulsar el mismo combo o cuando el binding dispara el mismo valor.
                if (_empresaHeaderSeleccionada?.Id == value?.Id)
                    return;

                // The field changes and is announced before Db is switched, so the combo already
                // shows the new choice; the catch below rewinds it if the switch throws.
                _empresaHeaderSeleccionada = value;
                OnPropertyChanged(nameof(EmpresaHeaderSeleccionada));

                try
                {
                    if (_empresaHeaderSeleccionada != null)
                    {
                        // The active company is set before the refreshes so each cache reloads for
                        // the new company.
                        Db.SetEmpresaActual(_empresaHeaderSeleccionada.Id);
                        Db.RefreshEmpleados();
                        Db.RefreshRubros();
                        Db.RefreshAsientos();

                        // The provisions, loans and accounting view models are the only nullable
                        // ones and are rebuilt on demand; every readonly view model below is kept
                        // across company changes.
                        _provisionesVM = null;

                        // Un VM de Préstamos guardado de otra empresa
                        // podía mostrar o afectar empleados de la empresa incorrecta.
                        _prestamosVM = null;
                        _registroVM = null;

                        // Replaces whatever module view was bound to the old company's data.
                        MostrarDashboardSeguro();
                    }
                }
                catch (Exception ex)
                {
                    // The header goes back to the company Db is on, so choosing the new one again
                    // retries the switch.
                    _empresaHeaderSeleccionada = EmpresasHeader.FirstOrDefault(x => x.Id == Db.EmpresaActualId);
                    // The field is written directly to avoid re-entering this setter's switch
                    // logic, so the binding must be told explicitly; if Db's company is not in the
                    // list, the header becomes null.
                    OnPropertyChanged(nameof(EmpresaHeaderSeleccionada));
                    MessageBox.Show(
                        "No se pudo cambiar de empresa.\n\n" + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Shows "SIN LICENCIA" when no license has been loaded.
        /// </summary>
        public string TipoLicenciaActual =>
            LicenciaService.LicenciaActual?.Tipo ?? "SIN LICENCIA";

        public string ExpiraLicenciaActual
{
    get
    {
        // ?? binds tighter than ?:, so this reads (Permanente ?? false) ? "PERMANENTE" : (Expira
        // ?? "--"); with no license loaded the result is "--".
        return LicenciaService.LicenciaActual?.Permanente ?? false
            ? "PERMANENTE"
            : LicenciaService.LicenciaActual?.Expira ?? "--";
    }
}
        public ICommand ShowDashboardCommand { get; }
        public ICommand ShowEmpresasCommand { get; }
        public ICommand ShowEmpleadosCommand { get; }
        public ICommand ShowRubrosCommand { get; }
        public ICommand ShowRolPagosCommand { get; }
        public ICommand ShowProvisionesCommand { get; }
        public ICommand ShowIndividualesCommand { get; }
        public ICommand ShowRegistroContableCommand { get; }
        public ICommand ShowImpuestoRentaCommand { get; }
        public ICommand ShowCalculoImpuestoRentaCommand { get; }
        public ICommand ShowGastosPersonalesCommand { get; }
        public ICommand ShowRdepCommand { get; }
        public ICommand ShowConsultasCommand { get; }
        public ICommand ShowControlHorasCommand { get; }
        public ICommand ShowPrestamosCommand { get; }
        public ICommand ShowActualizarCommand { get; }

        /// <summary>
        /// These flags read only ModuloHabilitado, not LicenciaValida, and bindings pick up new
        /// values only when NotificarLicencia raises their change events.
        /// </summary>
        public bool PuedeRegistroContable =>
            Services.LicenciaService.ModuloHabilitado("registrocontable");

        public bool PuedeImpuestoRenta =>
            Services.LicenciaService.ModuloHabilitado("impuestorenta");

        public bool PuedeCalculoImpuestoRenta =>
            Services.LicenciaService.ModuloHabilitado("calculoimpuestorenta");

        public bool PuedeGastosPersonales =>
            Services.LicenciaService.ModuloHabilitado("gastospersonales");

        public bool PuedeRdep =>
            Services.LicenciaService.ModuloHabilitado("rdep");

        /// <summary>
        /// Consultas counts as enabled with either key, matching the check inside MostrarConsultas.
        /// </summary>
        public bool PuedeConsultas =>
            Services.LicenciaService.ModuloHabilitado("consultas") ||
            Services.LicenciaService.ModuloHabilitado("rol");
        /// <summary>
        /// Readonly view models are created once with this object and reused on every visit, so
        /// their state survives module switches and company changes.
        /// </summary>
        private readonly DashboardViewModel _dashboardVM = new();
        private readonly EmpresasViewModel _empresasVM = new();
        private readonly EmpleadosViewModel _empleadosVM = new();
        private readonly RubrosViewModel _rubrosVM = new();
        private readonly RolViewModel _rolVM = new();
        private ProvisionesViewModel? _provisionesVM;
        /// <summary>
        /// Re-entrancy flag for CargarEmpresasHeader; a call arriving while a load runs is dropped.
        /// </summary>
        private bool _cargandoEmpresasHeader;
        private readonly IndividualesViewModel _individualesVM = new();
        private RegistroContableViewModel? _registroVM;
        private readonly ImpuestoRentaViewModel _impRentaVM = new();
        private readonly CalculoImpuestoRentaViewModel _calcImpRentaVM = new();
        private readonly GastosPersonalesViewModel _gastosVM = new();
        private readonly RdepViewModel _rdepVM = new();
        private readonly ConsultasViewModel _consultasVM = new();
        private readonly ControlHorasViewModel _controlHorasVM = new();
        private PrestamosViewModel? _prestamosVM;
        private readonly ActualizarViewModel _actualizarVM = new();

        public MainViewModel(string usuarioActual = "")
        {
            _usuarioActual = usuarioActual;
            // MostrarRegistroContable creates a fresh _registroVM when its checks pass; the null
            // check covers the case where it returned early and none exists, and the period is
            // then opened with source "ROL".
            _rolVM.OnAbrirRegistroContable = () => EjecutarSeguro(() =>
            {
                MostrarRegistroContable();
                if (_registroVM == null) _registroVM = new RegistroContableViewModel();
                _registroVM.AbrirPeriodoDesdeRol(_rolVM.Periodo, "ROL");
            });
            // Forwards a monthly withholding computed in the tax calculation module into the
            // payroll view model.
            _calcImpRentaVM.OnGuardarRubroImpuestoRenta = (empleado, anio, valorRetencionMensual) =>
                EjecutarSeguro(() => _rolVM.GuardarImpuestoRentaEnRol(empleado, anio, valorRetencionMensual));
            // Db raises this event with an ID number and period; the individual screen is shown
            // first, then pointed at that employee and period.
            Db.IndividualRequest += (cedula, periodo) => EjecutarSeguro(() =>
            {
                MostrarIndividuales();
                _individualesVM.SetContext(cedula, periodo);
            });
            _empleadosVM.RegresarRequested += () => EjecutarSeguro(MostrarDashboard);
            _gastosVM.OnRegresar = () => EjecutarSeguro(MostrarDashboard);


            // A license initialization failure is reported and construction continues; the message
            // announces DEMO mode.
            try
            {
                LicenciaService.Inicializar();
            }
            catch
            {
                MessageBox.Show(
                    "No se pudo inicializar la licencia. El sistema continuará en modo DEMO.",
                    "Licencia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Every command wraps its Mostrar method in EjecutarSeguro, so a failing navigation
            // leaves the window open.
            ShowDashboardCommand = new RelayCommand(_ => EjecutarSeguro(MostrarDashboard));
            ShowEmpresasCommand = new RelayCommand(_ => EjecutarSeguro(() =>
            {
                MostrarEmpresas();
            }));
            ShowEmpleadosCommand = new RelayCommand(_ => EjecutarSeguro(MostrarEmpleados));
            ShowRubrosCommand = new RelayCommand(_ => EjecutarSeguro(MostrarRubros));
            ShowRolPagosCommand = new RelayCommand(_ => EjecutarSeguro(MostrarRolPagos));
            ShowProvisionesCommand = new RelayCommand(_ => EjecutarSeguro(MostrarProvisiones));
            ShowIndividualesCommand = new RelayCommand(_ => EjecutarSeguro(MostrarIndividuales));
            ShowRegistroContableCommand = new RelayCommand(_ => EjecutarSeguro(MostrarRegistroContable));
            ShowImpuestoRentaCommand = new RelayCommand(_ => EjecutarSeguro(MostrarImpuestoRenta));
            ShowCalculoImpuestoRentaCommand = new RelayCommand(_ => EjecutarSeguro(MostrarCalculoImpuestoRenta));
            ShowGastosPersonalesCommand = new RelayCommand(_ => EjecutarSeguro(MostrarGastosPersonales));
            ShowRdepCommand = new RelayCommand(_ => EjecutarSeguro(MostrarRdep));
            ShowConsultasCommand = new RelayCommand(_ => EjecutarSeguro(MostrarConsultas));
            ShowControlHorasCommand = new RelayCommand(_ => EjecutarSeguro(MostrarControlHoras));
            ShowPrestamosCommand = new RelayCommand(_ => EjecutarSeguro(MostrarPrestamos));
            ShowActualizarCommand = new RelayCommand(_ => EjecutarSeguro(MostrarActualizar));
            // The header load itself may switch Db and show the dashboard; if it throws, the
            // message is shown and the constructor carries on.
            EjecutarSeguro(CargarEmpresasHeader);
            Db.EmpresasChanged += () => EjecutarSeguro(CargarEmpresasHeader);
            // Mantiene las propiedades XAML de licencia actualizadas al abrir la app.
            NotificarLicencia();

            // Shown again even when the header load already showed it, so a view exists whatever
            // the header did.
            MostrarDashboardSeguro();
        }

        /// <summary>
        /// Catches any exception from the action, shows its message and returns normally; callers
        /// cannot tell that the action failed.
        /// </summary>
        private void EjecutarSeguro(Action accion)
        {
            try
            {
                accion();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ocurrió un error, pero la aplicación seguirá abierta.\n\n" + ex.Message,
                    "Error controlado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Raises change events for all eight license-derived properties; call it after the license
        /// state changes so the XAML re-reads them.
        /// </summary>
        private void NotificarLicencia()
        {
            OnPropertyChanged(nameof(TipoLicenciaActual));
            OnPropertyChanged(nameof(ExpiraLicenciaActual));
            OnPropertyChanged(nameof(PuedeRegistroContable));
            OnPropertyChanged(nameof(PuedeImpuestoRenta));
            OnPropertyChanged(nameof(PuedeCalculoImpuestoRenta));
            OnPropertyChanged(nameof(PuedeGastosPersonales));
            OnPropertyChanged(nameof(PuedeRdep));
            OnPropertyChanged(nameof(PuedeConsultas));
        }

        /// <summary>
        /// Returns false after showing an expiry message when the license is not valid.
        /// </summary>
        private bool ValidarLicenciaActiva()
        {
            if (LicenciaService.LicenciaValida()) return true;

            MessageBox.Show(
                "Tu licencia ha expirado.\n\nActiva una licencia PRO para continuar usando el sistema.",
                "Licencia vencida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Validity is checked before the module key, so an expired license shows only the expiry
        /// message, never both.
        /// </summary>
        private bool ValidarModulo(string modulo)
        {
            if (!ValidarLicenciaActiva()) return false;

            if (LicenciaService.ModuloHabilitado(modulo)) return true;

            MessageBox.Show(
                "Este módulo está disponible únicamente en la versión PRO.\n\nActiva una licencia comercial para usar esta funcionalidad.",
                "Disponible en versión PRO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Rebuilds the header list from Db and picks the selected company without going through
        /// the EmpresaHeaderSeleccionada setter.
        /// </summary>
        private void CargarEmpresasHeader()
        {
            if (_cargandoEmpresasHeader)
                return;

            try
            {
                _cargandoEmpresasHeader = true;

                EmpresasHeader.Clear();

                // ToList materializes the result before the collection is refilled.
                foreach (var empresa in Db.GetEmpresas().ToList())
                    EmpresasHeader.Add(empresa);

                // Example: with the active Id 5 and the list holding Ids 2 and 3, the first item
                // (Id 2) is chosen; with an empty list the selection is null and Db is left as is.
                var seleccionada = EmpresasHeader.FirstOrDefault(x => x.Id == Db.EmpresaActualId)
                                   ?? EmpresasHeader.FirstOrDefault();

                _empresaHeaderSeleccionada = seleccionada;
                OnPropertyChanged(nameof(EmpresaHeaderSeleccionada));

                // Db is switched and its caches refreshed only when the fallback picked a
                // different company than the active one. This avoids reloading data on every
                // header refresh. As in the header's own switch, the per-company view models are
                // dropped and the dashboard replaces the view that showed the old company.
                if (seleccionada != null && Db.EmpresaActualId != seleccionada.Id)
                {
                    Db.SetEmpresaActual(seleccionada.Id);
                    Db.RefreshEmpleados();
                    Db.RefreshRubros();
                    Db.RefreshAsientos();
                    _provisionesVM = null;
                    _prestamosVM = null;
                    _registroVM = null;
                    MostrarDashboardSeguro();
                }
            }
            finally
            {
                // Cleared in finally so a failed load does not block later reloads.
                _cargandoEmpresasHeader = false;
            }
        }

        /// <summary>
        /// The caller sets ModuloActivo before this runs; if building the view throws, the
        /// dashboard fallback resets it to "panel".
        /// </summary>
        private void SetVista(Func<object> crearVista)
        {
            try
            {
                VistaActual = crearVista();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudo cargar esta pantalla.\n\n" + ex.Message,
                    "Error cargando vista",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                MostrarDashboardSeguro();
            }
        }

        /// <summary>
        /// If even the dashboard view fails to build, the content area is emptied and no message is
        /// shown.
        /// </summary>
        private void MostrarDashboardSeguro()
        {
            try { MostrarDashboard(); }
            catch { VistaActual = null; }
        }

        /// <summary>
        /// Has no license check, so the dashboard stays reachable with an expired license.
        /// </summary>
        private void MostrarDashboard()
        {
            ModuloActivo = "panel";
            VistaActual = new DashboardView { DataContext = _dashboardVM };
        }

        private void MostrarEmpresas()
        {
            // Company management needs only a valid license, no module key.
            if (!ValidarLicenciaActiva()) return;

            ModuloActivo = "empresas";
            SetVista(() => new EmpresasView { DataContext = _empresasVM });
        }

        private void MostrarEmpleados()
        {
            if (!ValidarModulo("empleados")) return;
            ModuloActivo = "empleados";
            SetVista(() => new EmpleadosView { DataContext = _empleadosVM });
        }

        private void MostrarRubros()
        {
            if (!ValidarModulo("rubros")) return;
            ModuloActivo = "rubros";
            SetVista(() => new RubrosView { DataContext = _rubrosVM });
        }

        private void MostrarRolPagos()
        {
            if (!ValidarModulo("rol")) return;
            ModuloActivo = "rol";
            SetVista(() => new RolView { DataContext = _rolVM });
        }

        private void MostrarProvisiones()
        {
            if (!ValidarModulo("provisiones")) return;
            ModuloActivo = "provisiones";
            // A new provisions view model is built on each visit, so it starts from fresh state
            // and its callback is wired again.
            _provisionesVM = new ProvisionesViewModel();
            _provisionesVM.OnAbrirRegistroContableTipo = (periodo, tipo) => EjecutarSeguro(() =>
            {
                MostrarRegistroContable();
                // Same sequence as the payroll callback, but the period and source type come from
                // the provisions screen.
                if (_registroVM == null) _registroVM = new RegistroContableViewModel();
                _registroVM.AbrirPeriodoDesdeRol(periodo, tipo);
            });
            SetVista(() => new ProvisionesView { DataContext = _provisionesVM });
        }

        private void MostrarIndividuales()
        {
            if (!ValidarModulo("individuales")) return;
            ModuloActivo = "individuales";
            SetVista(() => new IndividualesView { DataContext = _individualesVM });
        }

        private void MostrarRegistroContable()
        {
            if (!ValidarModulo("registrocontable")) return;
            ModuloActivo = "registrocontable";
            // Replaced on each visit, so AbrirPeriodoDesdeRol in the callbacks acts on the
            // instance bound to the new view.
            _registroVM = new RegistroContableViewModel();
            SetVista(() => new RegistroContableView { DataContext = _registroVM });
        }

        private void MostrarImpuestoRenta()
        {
            if (!ValidarModulo("impuestorenta")) return;
            ModuloActivo = "impuestorenta";
            SetVista(() => new ImpuestoRentaView { DataContext = _impRentaVM });
        }

        private void MostrarCalculoImpuestoRenta()
        {
            if (!ValidarModulo("calculoimpuestorenta")) return;
            ModuloActivo = "calculoimpuestorenta";
            SetVista(() => new CalculoImpuestoRentaView { DataContext = _calcImpRentaVM });
        }

        private void MostrarGastosPersonales()
        {
            if (!ValidarModulo("gastospersonales")) return;
            ModuloActivo = "gastospersonales";
            SetVista(() => new GastosPersonalesView { DataContext = _gastosVM });
        }

        private void MostrarRdep()
        {
            if (!ValidarModulo("rdep")) return;
            ModuloActivo = "rdep";
            SetVista(() => new RdepView { DataContext = _rdepVM });
        }

        private void MostrarConsultas()
        {
            if (!ValidarLicenciaActiva()) return;
            // Duplicates ValidarModulo's rule with two accepted keys and a shorter PRO message.
            if (!LicenciaService.ModuloHabilitado("consultas") && !LicenciaService.ModuloHabilitado("rol"))
            {
                MessageBox.Show("Este módulo está disponible únicamente en la versión PRO.", "Disponible en versión PRO",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ModuloActivo = "consultas";
            SetVista(() => new ConsultasView { DataContext = _consultasVM });
        }

        private void MostrarControlHoras()
        {
            if (!ValidarModulo("controlhoras")) return;
            ModuloActivo = "controlhoras";
            SetVista(() => new ControlHorasView { DataContext = _controlHorasVM });
        }

        private void MostrarPrestamos()
        {
            if (!ValidarModulo("prestamos")) return;
            ModuloActivo = "prestamos";
            SetVista(() =>
            {
                // Created lazily inside the factory, so a failing constructor is caught by
                // SetVista; the instance is then reused until a company switch clears it.
                if (_prestamosVM == null)
                    _prestamosVM = new PrestamosViewModel();
                return new PrestamosView { DataContext = _prestamosVM };
            });
        }

        private void MostrarActualizar()
        {
            // Needs only a valid license, no module key.
            if (!ValidarLicenciaActiva()) return;
            ModuloActivo = "actualizar";
            SetVista(() => new ActualizarView { DataContext = _actualizarVM });
        }

        /// <summary>
        /// Always executable and never raises CanExecuteChanged, so buttons bound to these commands
        /// are never disabled; gating happens inside the Mostrar methods.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action<object?> _execute;
            public RelayCommand(Action<object?> execute) => _execute = execute;
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _execute(parameter);
            public event EventHandler? CanExecuteChanged { add { } remove { } }
        }
    }
}
