/*
 * Checks a remote version.json for a newer release, downloads its installer to a shared updates
 * folder, and launches that installer elevated before shutting the application down. The three
 * commands are meant to run in order by user action. The search fills VersionDisponible and the
 * private installer URL. The download needs that URL and writes a Setup file named after the
 * version. The install then takes the newest Setup file in the folder, whichever search produced
 * it. Every step reports through EstadoActualizacion and Mensaje and adds an entry to Historial.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// One row of the update log shown to the user; all four fields are display text, with Fecha
    /// already formatted as yyyy-MM-dd HH:mm.
    /// </summary>
    public class ActualizacionHistorialItem
    {
        public string Fecha { get; set; } = "";
        public string Version { get; set; } = "";
        public string Estado { get; set; } = "";
        public string Detalle { get; set; } = "";
    }

    public class ActualizarViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fetched on each search and read case-insensitively into UpdateInfo, so keys such as
        /// version or urlInstalador match its properties.
        /// </summary>
        private const string VersionJsonUrl = "https://updates.example/nomina360/updates/version.json";

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// Under CommonApplicationData, so it is shared by all users of the machine; the download
        /// writes here and the install searches here, so a file left by an earlier run can still be
        /// installed.
        /// </summary>
        private readonly string _updateDir =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Nomina360Pro",
                "Updates");

        /// <summary>
        /// Set by a search that finds a URL and cleared by each failed one; the download refuses to
        /// run while it is blank, which is what makes search come before download.
        /// </summary>
        private string _urlInstalador = "";

        /// <summary>
        /// Field initializers run before the constructor, so the seeded history entry already sees
        /// the assembly version.
        /// </summary>
        private string _versionInstalada = ObtenerVersionInstalada();
        private string _versionDisponible = "--";
        private string _estadoActualizacion = "Pendiente";
        private string _mensaje = "Presiona “Buscar actualización” para consultar si existe una nueva versión disponible.";

        public ObservableCollection<ActualizacionHistorialItem> Historial { get; } = new();

        public string VersionInstalada
        {
            get => _versionInstalada;
            set { _versionInstalada = value; OnPropertyChanged(nameof(VersionInstalada)); }
        }

        public string VersionDisponible
        {
            get => _versionDisponible;
            set { _versionDisponible = value; OnPropertyChanged(nameof(VersionDisponible)); }
        }

        public string EstadoActualizacion
        {
            get => _estadoActualizacion;
            set { _estadoActualizacion = value; OnPropertyChanged(nameof(EstadoActualizacion)); }
        }

        public string Mensaje
        {
            get => _mensaje;
            set { _mensaje = value; OnPropertyChanged(nameof(Mensaje)); }
        }

        public ICommand BuscarActualizacionCommand { get; }
        public ICommand DescargarActualizacionCommand { get; }
        public ICommand InstalarActualizacionCommand { get; }

        /// <summary>
        /// Seeds Historial with the installed version; later entries are inserted in front of it,
        /// so this one stays at the bottom.
        /// </summary>
        public ActualizarViewModel()
        {
            BuscarActualizacionCommand = new RelayCommand(async _ => await BuscarActualizacionAsync());
            DescargarActualizacionCommand = new RelayCommand(async _ => await DescargarActualizacionAsync());
            InstalarActualizacionCommand = new RelayCommand(_ => InstalarActualizacion());

            Historial.Add(new ActualizacionHistorialItem
            {
                Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Version = VersionInstalada,
                Estado = "Instalada",
                Detalle = "Versión actual instalada en este equipo."
            });
        }

        /// <summary>
        /// Every path through this method ends in exactly one history entry. VersionDisponible and
        /// _urlInstalador are reset together on every failure, so the two never describe different
        /// lookups.
        /// </summary>
        private async Task BuscarActualizacionAsync()
        {
            try
            {
                EstadoActualizacion = "Consultando...";
                Mensaje = "Conectando con el servidor de actualizaciones...";

                // A new client per search with a 15-second limit; exceeding it surfaces as the
                // TaskCanceledException caught below.
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(15);

                var json = await http.GetStringAsync(VersionJsonUrl);

                var opciones = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var info = JsonSerializer.Deserialize<UpdateInfo>(json, opciones);

                // Deserialize yields null for a JSON null literal, and a missing version key
                // leaves the "" default, so both count as no data.
                if (info == null || string.IsNullOrWhiteSpace(info.Version))
                {
                    VersionDisponible = "--";
                    _urlInstalador = "";
                    EstadoActualizacion = "Sin información";
                    Mensaje = "No se pudo leer correctamente la información de actualización.";

                    AgregarHistorial("--", "Error", "El archivo version.json no tiene datos válidos.");
                    return;
                }

                VersionDisponible = info.Version.Trim();
                // The property defaults to "", so the ?? only matters when the JSON holds an
                // explicit null.
                _urlInstalador = info.UrlInstalador?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(_urlInstalador))
                {
                    EstadoActualizacion = "Sin instalador";
                    Mensaje = "El archivo version.json no contiene una URL válida del instalador.";
                    AgregarHistorial(VersionDisponible, "Error", "Falta urlInstalador en version.json.");
                    return;
                }

                // Example: available "2.1" against installed "2.0.5" normalizes to 2.1.0 and
                // 2.0.5, the comparison is positive, and the new version is announced; equal or
                // lower goes to the else branch.
                if (CompararVersiones(VersionDisponible, VersionInstalada) > 0)
                {
                    EstadoActualizacion = "Nueva versión disponible";
                    // If Descripcion came back null, the message simply ends after the version,
                    // while the history entry uses a default text instead.
                    Mensaje = "Hay una nueva versión disponible: " + VersionDisponible + ". " + info.Descripcion;

                    AgregarHistorial(VersionDisponible, "Disponible", info.Descripcion ?? "Nueva versión disponible.");
                }
                else
                {
                    // The installer URL stays set here, so the download command still works even
                    // when the available version is not newer.
                    EstadoActualizacion = "Actualizado";
                    Mensaje = "Ya tienes instalada la última versión disponible.";

                    AgregarHistorial(VersionDisponible, "Actualizado", "No se requiere actualizar.");
                }
            }
            catch (HttpRequestException ex)
            {
                // Covers an unreachable server and non-success status codes from GetStringAsync;
                // clearing the URL keeps a later download from using data from an earlier lookup.
                VersionDisponible = "--";
                _urlInstalador = "";
                EstadoActualizacion = "Error de conexión";
                Mensaje = "No se pudo conectar con el servidor de actualizaciones.\n\n" +
                          "Verifica que exista este archivo:\n" +
                          VersionJsonUrl + "\n\n" +
                          ex.Message;

                AgregarHistorial("--", "Error", "No se pudo consultar el servidor de actualizaciones.");
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its 15-second timeout as this exception, not as
                // HttpRequestException.
                VersionDisponible = "--";
                _urlInstalador = "";
                EstadoActualizacion = "Tiempo agotado";
                Mensaje = "La consulta de actualización tardó demasiado.\n\n" +
                          "Verifica la conexión a Internet o intenta nuevamente.\n\n" +
                          ex.Message;

                AgregarHistorial("--", "Error", "Tiempo agotado al consultar actualizaciones.");
            }
            catch (JsonException ex)
            {
                VersionDisponible = "--";
                _urlInstalador = "";
                EstadoActualizacion = "JSON inválido";
                Mensaje = "El archivo version.json existe, pero tiene un formato incorrecto.\n\n" + ex.Message;

                AgregarHistorial("--", "Error", "El archivo version.json no tiene formato JSON válido.");
            }
            catch (Exception ex)
            {
                VersionDisponible = "--";
                _urlInstalador = "";
                EstadoActualizacion = "Error";
                Mensaje = "No se pudo consultar la actualización.\n\n" + ex.Message;

                AgregarHistorial("--", "Error", "No se pudo consultar el servidor de actualizaciones.");
            }
        }

        /// <summary>
        /// Requires a prior search that set _urlInstalador, then stores the installer under
        /// _updateDir with the name pattern the install step looks for.
        /// </summary>
        private async Task DescargarActualizacionAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_urlInstalador))
                {
                    MessageBox.Show(
                        "Primero busca una actualización disponible.",
                        "Actualizar Nómina 360 Pro",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                Directory.CreateDirectory(_updateDir);

                // After a successful search VersionDisponible is never blank, so the timestamp is
                // only a fallback. Example: "2.1" gives Nomina360Pro_Setup_2.1.exe.
                string versionSegura = string.IsNullOrWhiteSpace(VersionDisponible)
                    ? DateTime.Now.ToString("yyyyMMddHHmmss")
                    : VersionDisponible.Trim();

                string destino = Path.Combine(_updateDir, "Nomina360Pro_Setup_" + versionSegura + ".exe");

                EstadoActualizacion = "Descargando...";
                Mensaje = "Descargando instalador de actualización. Por favor espera...";

                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromMinutes(10);

                // The whole installer is held in memory before writing, with a 10-minute limit; a
                // file of the same name from an earlier download is overwritten.
                var bytes = await http.GetByteArrayAsync(_urlInstalador);

                // An empty body writes no file, so the install step cannot later pick up a
                // zero-byte installer from this download.
                if (bytes.Length == 0)
                {
                    EstadoActualizacion = "Descarga inválida";
                    Mensaje = "El instalador descargado está vacío.";
                    AgregarHistorial(VersionDisponible, "Error", "El archivo descargado está vacío.");
                    return;
                }

                await File.WriteAllBytesAsync(destino, bytes);

                EstadoActualizacion = "Descargado";
                Mensaje = "Actualización descargada correctamente:\n" + destino;

                AgregarHistorial(VersionDisponible, "Descargado", destino);
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout or a file-write error, lands here and is logged
                // against the version from the last search.
                EstadoActualizacion = "Error de descarga";
                Mensaje = "No se pudo descargar la actualización.\n\n" + ex.Message;

                AgregarHistorial(VersionDisponible, "Error", "Fallo al descargar instalador.");
            }
        }

        /// <summary>
        /// Takes no version input; it works only from what is on disk in _updateDir and asks for
        /// confirmation before handing control to the installer.
        /// </summary>
        private void InstalarActualizacion()
        {
            try
            {
                if (!Directory.Exists(_updateDir))
                {
                    MessageBox.Show(
                        "No existe carpeta de actualizaciones descargadas.",
                        "Actualizar Nómina 360 Pro",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Newest by last write time wins. Example: if both _2.0.exe and _2.1.exe exist,
                // the one written last is run, whatever its version.
                var instalador = Directory.GetFiles(_updateDir, "Nomina360Pro_Setup_*.exe")
                    .OrderByDescending(File.GetLastWriteTime)
                    .FirstOrDefault();

                // FirstOrDefault gives null when no file matches the pattern.
                if (string.IsNullOrWhiteSpace(instalador) || !File.Exists(instalador))
                {
                    MessageBox.Show(
                        "No se encontró un instalador descargado.",
                        "Actualizar Nómina 360 Pro",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var respuesta = MessageBox.Show(
                    "Se ejecutará el instalador de actualización.\n\n" +
                    "Guarda tu trabajo antes de continuar. La aplicación se cerrará para reemplazar los archivos del sistema.\n\n" +
                    "¿Deseas continuar?",
                    "Instalar actualización",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (respuesta != MessageBoxResult.Yes)
                    return;

                // The runas verb needs UseShellExecute and asks Windows for elevation; if the user
                // declines, Process.Start throws, the catch below reports it, and the application
                // stays open.
                Process.Start(new ProcessStartInfo
                {
                    FileName = instalador,
                    UseShellExecute = true,
                    Verb = "runas"
                });

                // Reached only after the installer process has started, so the application closes
                // only when the hand-off has begun.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudo ejecutar el instalador.\n\n" + ex.Message,
                    "Actualizar Nómina 360 Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Inserting at index 0 keeps the newest entry first in the bound list.
        /// </summary>
        private void AgregarHistorial(string version, string estado, string detalle)
        {
            Historial.Insert(0, new ActualizacionHistorialItem
            {
                Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Version = version,
                Estado = estado,
                Detalle = detalle
            });
        }

        /// <summary>
        /// Returns the sign of a compared with b; if either side fails to parse (for example
        /// "2.0-beta"), it falls back to a case-insensitive ordinal string comparison.
        /// </summary>
        private static int CompararVersiones(string a, string b)
        {
            try
            {
                var va = new Version(NormalizarVersion(a));
                var vb = new Version(NormalizarVersion(b));
                return va.CompareTo(vb);
            }
            catch
            {
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// System.Version needs at least two parts, so a bare "2" would throw; padding gives
        /// "2.0.0", "2.5" becomes "2.5.0", and three or four parts pass unchanged. A null input
        /// becomes "0.0.0".
        /// </summary>
        private static string NormalizarVersion(string v)
        {
            v = (v ?? "0.0.0").Trim();

            var partes = v.Split('.');

            if (partes.Length == 1)
                return v + ".0.0";

            if (partes.Length == 2)
                return v + ".0";

            return v;
        }

        private static string ObtenerVersionInstalada()
        {
            try
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;

                if (v == null)
                    return "1.0.0";

                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// Shape of version.json; the "" defaults apply for keys the file leaves out.
        /// </summary>
        private class UpdateInfo
        {
            public string Version { get; set; } = "";
            public string Fecha { get; set; } = "";
            public string Descripcion { get; set; } = "";
            public string UrlInstalador { get; set; } = "";
        }

        /// <summary>
        /// CanExecute is always true and CanExecuteChanged drops its handlers, so bound buttons
        /// stay enabled even while a search or download runs. Execute returns at the first await of
        /// the async lambdas.
        /// </summary>
        private class RelayCommand : ICommand
        {
            private readonly Action<object?> _execute;

            public RelayCommand(Action<object?> execute)
            {
                _execute = execute;
            }

            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter)
            {
                _execute(parameter);
            }

            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }
        }
    }
}
