/*
 * Backs the login screen: it holds the user name, password and status message, shows license
 * details from LicenciaService, and checks credentials through Db. IniciarSesion checks the
 * license first, then that both fields are filled, and then calls Db.ValidarUsuario. Only on
 * success does it store the validated user, set LoginExitoso and raise LoginCorrecto. SalirCommand
 * only raises SolicitarCerrar.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;

namespace ROLPAGOS360.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        private string _usuario = "";
        private string _contrasena = "";
        private string _mensaje = "";
        private bool _loginExitoso;

        public string Usuario
        {
            get => _usuario;
            set
            {
                _usuario = value;
                OnPropertyChanged(nameof(Usuario));
            }
        }

        public string Contrasena
        {
            get => _contrasena;
            set
            {
                _contrasena = value;
                OnPropertyChanged(nameof(Contrasena));
            }
        }

        public string Mensaje
        {
            get => _mensaje;
            set
            {
                _mensaje = value;
                OnPropertyChanged(nameof(Mensaje));
            }
        }

        public bool LoginExitoso
        {
            get => _loginExitoso;
            set
            {
                _loginExitoso = value;
                OnPropertyChanged(nameof(LoginExitoso));
            }
        }

        // Guarda el usuario validado (ADMIN o VISUALIZACION)
        public ROLPAGOS360.Data.Db.UsuarioSistema? UsuarioSistemaActual { get; private set; }

        public string NombreSistema => "Nómina 360 Pro";
        public string VersionSistema => "v1.0.0";

        /// <summary>
        /// The license properties read LicenciaService on every get and fall back to fixed text
        /// when no license is loaded. This class raises no change notification for them.
        /// </summary>
        public string TipoLicencia
        {
            get
            {
                var lic = Services.LicenciaService.LicenciaActual;
                return lic?.Tipo ?? "SIN LICENCIA";
            }
        }

        public string EmpresaLicencia
        {
            get
            {
                var lic = Services.LicenciaService.LicenciaActual;
                return lic?.Empresa ?? "SIN EMPRESA";
            }
        }

        public string FechaExpiracion
        {
            get
            {
                var lic = Services.LicenciaService.LicenciaActual;
                return lic?.Expira ?? "SIN FECHA";
            }
        }

        public string EstadoLicencia
        {
            get
            {
                var valida = Services.LicenciaService.LicenciaValida();
                return valida ? "Licencia válida" : "Licencia expirada o inválida";
            }
        }

        public ICommand LoginCommand { get; }
        public ICommand SalirCommand { get; }

        public event Action? LoginCorrecto;
        public event Action? SolicitarCerrar;

        /// <summary>
        /// Db and the license service are initialized before anything reads them. LoginCommand has
        /// no CanExecute, so it is always enabled.
        /// </summary>
        public LoginViewModel()
        {
            Db.Initialize();
            ROLPAGOS360.Services.LicenciaService.Inicializar();

            LoginCommand = new RelayCommand(_ => IniciarSesion());
            SalirCommand = new RelayCommand(_ => SolicitarCerrar?.Invoke());

            Mensaje = "Ingresa tus credenciales";
        }

        /// <summary>
        /// The result is reset first, so a failed attempt does not leave the previous user or
        /// success flag in place.
        /// </summary>
        private void IniciarSesion()
        {
            try
            {
                LoginExitoso = false;
                UsuarioSistemaActual = null;

                // The license is checked again on every attempt. When it is invalid, the warning
                // includes the license path returned by ObtenerRutaLicencia.
                var licenciaOk = Services.LicenciaService.LicenciaValida();
                if (!licenciaOk)
                {
                    Mensaje = "La licencia está expirada o no es válida.";

                    MessageBox.Show(
    "La licencia está expirada o no es válida.\n\n" +
    "Ruta:\n" +
    Services.LicenciaService.ObtenerRutaLicencia(),
    "Licencia inválida",
    MessageBoxButton.OK,
    MessageBoxImage.Warning
);

                    return;
                }

                // Both inputs are trimmed, and a null or blank value stops the attempt with a
                // warning before Db is queried.
                var usuario = (Usuario ?? "").Trim();
                var pass = (Contrasena ?? "").Trim();

                if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(pass))
                {
                    Mensaje = "Ingresa usuario y contraseña.";
                    MessageBox.Show(
                        "Debes ingresar usuario y contraseña.",
                        "Datos incompletos",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                // Valida contra la tabla Usuarios y retorna rol/estado
                var usuarioValidado = Db.ValidarUsuario(usuario, pass);

                // A null result means no match. The message does not say whether the user name or
                // the password was wrong.
                if (usuarioValidado == null)
                {
                    Mensaje = "Usuario o contraseña incorrectos.";
                    MessageBox.Show(
                        "Usuario o contraseña incorrectos.",
                        "Acceso denegado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                // Guarda para permisos del MainWindow (ADMIN vs VISUALIZACION)
                UsuarioSistemaActual = usuarioValidado;

                // Deja mostrado el usuario logeado (limpio)
                Usuario = usuarioValidado.Usuario;

                LoginExitoso = true;
                Mensaje = "Acceso correcto";

                // LoginCorrecto is raised last, after UsuarioSistemaActual and Usuario hold the
                // validated values, so handlers can read them.
                LoginCorrecto?.Invoke();
            }
            catch (Exception ex)
            {
                // LoginExitoso and UsuarioSistemaActual were reset at the start of the attempt, so
                // a failure here leaves them false and null.
                Mensaje = "Error al iniciar sesión.";
                MessageBox.Show(
                    ex.ToString(),
                    "Error al iniciar sesión",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Private command used only by this view model. CanExecuteChanged forwards to
        /// CommandManager.RequerySuggested, so WPF queries CanExecute again on its own input
        /// events.
        /// </summary>
        private class RelayCommand : ICommand
        {
            private readonly Action<object?> _execute;
            private readonly Func<object?, bool>? _canExecute;

            public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);
            public void Execute(object? parameter) => _execute(parameter);

            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
