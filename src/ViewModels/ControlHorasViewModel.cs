/*
 * The view model drives a weekly time sheet. It splits the month held in _mesBase into consecutive
 * ranges of up to seven days starting on the 1st, builds one DiaSemanaRow per day of the chosen
 * week, overlays the stored entries for the chosen employee, and writes all rows back through Db
 * on save. Changing either the employee or the week runs RefrescarSemana, which rebuilds blank
 * rows, loads stored data and reapplies the read-only state, in that order. Each row normalises
 * typed times and recomputes its hours on every property set. Those hours split worked minutes
 * into ordinary, supplementary and extraordinary minutes, plus the minutes that fall between 19:00
 * and 06:00. Editing is gated by a manual-mode flag and an edit toggle, and saving is refused
 * while both are off.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// The constructor selects the employee before the week, so the first refresh runs with no
    /// week, clears the rows and stops; only the later week assignment loads real data.
    /// </summary>
    public class ControlHorasViewModel : BaseViewModel
    {
        // =========================
        // EMPLEADOS
        // =========================
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;

        /// <summary>
        /// The setter does not compare against the old value, so reassigning the same employee
        /// still rebuilds the week and discards unsaved row edits.
        /// </summary>
        private EmpleadoModel? _empleadoSeleccionado;

        // =========================
        // TEXTO VISIBLE DEL EMPLEADO EN WPF
        // =========================
        public string EmpleadoSeleccionadoTexto
        {
            // The property values are read by name, in priority order: NombreCompleto, then
            // Nombres plus Apellidos, then Cedula.
            get
            {
                if (EmpleadoSeleccionado == null)
                    return "Seleccione un empleado";

                // Each lookup yields "" rather than failing when EmpleadoModel lacks that property
                // or its value is null.
                var nombreCompleto = ObtenerTextoPropiedad(EmpleadoSeleccionado, "NombreCompleto");
                var nombres = ObtenerTextoPropiedad(EmpleadoSeleccionado, "Nombres");
                var apellidos = ObtenerTextoPropiedad(EmpleadoSeleccionado, "Apellidos");
                var cedula = ObtenerTextoPropiedad(EmpleadoSeleccionado, "Cedula");

                // Joining Nombres and Apellidos with a space and trimming means a missing surname
                // or first name leaves no stray space; if both are missing the result is "".
                var nombreFinal = !string.IsNullOrWhiteSpace(nombreCompleto)
                    ? nombreCompleto
                    : (nombres + " " + apellidos).Trim();

                // A name and a cédula are joined with a padded bar; either alone is returned as
                // is.
                if (!string.IsNullOrWhiteSpace(nombreFinal) && !string.IsNullOrWhiteSpace(cedula))
                    return $"{nombreFinal}  |  {cedula}";

                if (!string.IsNullOrWhiteSpace(nombreFinal))
                    return nombreFinal;

                if (!string.IsNullOrWhiteSpace(cedula))
                    return cedula;

                // This is reached only when the employee has a non-null object but none of the
                // four properties gives any text.
                return "Empleado seleccionado";
            }
        }

        /// <summary>
        /// The method returns the trimmed ToString of a public property, or "" for a null object, a
        /// missing property, a null value or any exception thrown while reading it.
        /// </summary>
        private static string ObtenerTextoPropiedad(object? obj, string propiedad)
        {
            try
            {
                // GetProperty returns null for an absent name, and the null-conditional chain then
                // turns that into a null value instead of an exception.
                var valor = obj?.GetType()
                    .GetProperty(propiedad)?
                    .GetValue(obj);

                return valor?.ToString()?.Trim() ?? "";
            }
            catch
            {
                return "";
            }
        }

        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            set
            {
                // The display text is notified before the refresh so the bound label updates even
                // if the refresh leaves the grid empty.
                _empleadoSeleccionado = value;
                OnPropertyChanged(nameof(EmpleadoSeleccionado));
                OnPropertyChanged(nameof(EmpleadoSeleccionadoTexto));
                // The rows are rebuilt from the template and reloaded from Db for the new
                // employee.
                RefrescarSemana();
            }
        }

        // =========================
        // SEMANAS
        // =========================
        public ObservableCollection<SemanaItem> Semanas { get; } = new ObservableCollection<SemanaItem>();

        /// <summary>
        /// This is cleared implicitly only when reassigned; CargarSemanasMes empties Semanas but
        /// leaves this reference pointing at the old item until the caller sets a new one.
        /// </summary>
        private SemanaItem? _semanaSeleccionada;
        public SemanaItem? SemanaSeleccionada
        {
            get => _semanaSeleccionada;
            set
            {
                // As with the employee, there is no equality check, so selecting the current week
                // again reloads it from Db.
                _semanaSeleccionada = value;
                OnPropertyChanged(nameof(SemanaSeleccionada));
                OnPropertyChanged(nameof(SemanaSeleccionadaTexto));
                // This rebuilds DiasSemana for the new date range and reloads the stored hours for
                // the current employee.
                RefrescarSemana();
            }
        }
        /// <summary>
        /// The text falls back to a prompt while no week is selected; otherwise it shows the item's
        /// Descripcion, for example "Primera semana" followed by the dd/MM range.
        /// </summary>
        public string SemanaSeleccionadaTexto
        {
            get
            {
                if (SemanaSeleccionada != null)
                    return SemanaSeleccionada.Descripcion;

                return "Seleccione una semana";
            }
        }

        /// <summary>
        /// The first letter is upper-cased with the es-EC culture because .NET returns Spanish
        /// month names in lower case.
        /// </summary>
        public string MesActualTexto
        {
            get
            {
                // The month and year are formatted with the shared es-EC culture.
                var txt = _mesBase.ToString("MMMM yyyy", _es);
                if (string.IsNullOrWhiteSpace(txt)) return "";
                return char.ToUpper(txt[0], _es) + txt.Substring(1);
            }
        }
        /// <summary>
        /// This culture instance is also handed to every DiaSemanaRow so weekday names use the same
        /// culture.
        /// </summary>
        private readonly CultureInfo _es = new CultureInfo("es-EC");
        /// <summary>
        /// The field always holds the first day of a month, and both navigation methods
        /// re-normalise to day 1 after moving.
        /// </summary>
        private DateTime _mesBase = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        // =========================
        // 7 DÍAS DE LA SEMANA
        // =========================
        public ObservableCollection<DiaSemanaRow> DiasSemana { get; } = new ObservableCollection<DiaSemanaRow>();

        // Control de bloqueo
        private bool _isReadOnlyGrid = true;
        /// <summary>
        /// This is set only through AplicarBloqueoEdicion and starts as true, so the grid opens
        /// locked.
        /// </summary>
        public bool IsReadOnlyGrid
        {
            get => _isReadOnlyGrid;
            set
            {
                _isReadOnlyGrid = value;
                OnPropertyChanged(nameof(IsReadOnlyGrid));
            }
        }

        /// <summary>
        /// While this is true the grid stays editable and saving is allowed regardless of the edit
        /// toggle.
        /// </summary>
        private bool _modoManualSemana = false;
        public bool ModoManualSemana
        {
            get => _modoManualSemana;
            set
            {
                // The lock is reapplied immediately so the grid reflects the new mode without
                // waiting for a week change.
                _modoManualSemana = value;
                OnPropertyChanged(nameof(ModoManualSemana));
                AplicarBloqueoEdicion();
            }
        }

        /// <summary>
        /// This is flipped by ToggleEdicion and cleared only after a successful save; changing the
        /// week or the employee does not reset it.
        /// </summary>
        private bool _enEdicion = false;

        // Botones/comandos (no depender de eventos XAML ocultos)
        public ICommand ToggleEdicionCommand { get; }
        /// <summary>
        /// RelayCommand ignores the parameter in all four commands; each wraps one private method.
        /// </summary>
        public ICommand GuardarSemanaCommand { get; }
        public ICommand MesAnteriorCommand { get; }
        public ICommand MesSiguienteCommand { get; }

        /// <summary>
        /// The commands are built first, then storage is prepared, then the weeks are loaded, and
        /// finally the employee and week are selected, each selection triggering a refresh.
        /// </summary>
        public ControlHorasViewModel()
        {
            // Comandos
            ToggleEdicionCommand = new RelayCommand(_ => ToggleEdicion());
            GuardarSemanaCommand = new RelayCommand(_ => GuardarSemana());
            MesAnteriorCommand = new RelayCommand(_ => IrMesAnterior());
            MesSiguienteCommand = new RelayCommand(_ => IrMesSiguiente());

            // Inicializar BD + cargar bloque empleados
            try
            {
                // The three calls share one try, so an exception in any of them skips the rest and
                // is swallowed. Empleados then holds whatever Db already exposes, possibly
                // nothing.
                Db.Initialize();
                Db.RefreshEmpleados();
                Db.EnsureHorasDiarias();
            }
            catch
            {
                // fallback silencioso
            }

            // This is raised so bindings re-read the Db collection after the refresh above.
            OnPropertyChanged(nameof(Empleados));

            // Cargar semanas del mes actual
            CargarSemanasMes(_mesBase);

            // Selección inicial
            if (Empleados.Any())
                EmpleadoSeleccionado = Empleados.First();

            // The first week is chosen only when the month produced weeks, which is every real
            // month; this assignment is what loads the first employee's data.
            if (Semanas.Any())
                SemanaSeleccionada = Semanas.First();
        }

        /// <summary>
        /// The month is cut into seven-day blocks from the 1st, with the last block clipped to the
        /// month end. A 31-day month gives 1–7, 8–14, 15–21, 22–28 and 29–31; a 28-day month gives
        /// exactly four blocks. There are therefore at most five weeks.
        /// </summary>
        private void CargarSemanasMes(DateTime mes)
        {
            Semanas.Clear();

            // Only the year and month of the argument are used, so any day inside the month gives
            // the same weeks.
            var inicioMes = new DateTime(mes.Year, mes.Month, 1);
            var finMes = new DateTime(mes.Year, mes.Month, DateTime.DaysInMonth(mes.Year, mes.Month));

            int numero = 1;
            var cursor = inicioMes;

            // Each iteration starts the day after the previous block ended, so the blocks never
            // overlap and never leave a gap.
            while (cursor <= finMes)
            {
                var hasta = cursor.AddDays(6);
                // The last block is clipped so that no week spills into the next month.
                if (hasta > finMes)
                    hasta = finMes;

                Semanas.Add(new SemanaItem
                {
                    Numero = numero,
                    Desde = cursor,
                    Hasta = hasta
                });

                numero++;
                cursor = hasta.AddDays(1);
            }

            // The month label is refreshed here because every caller changes _mesBase before
            // calling this method.
            OnPropertyChanged(nameof(MesActualTexto));
        }

        /// <summary>
        /// Only backward navigation asks for confirmation; IrMesSiguiente moves without a prompt.
        /// </summary>
        private void IrMesAnterior()
        {
            // =========================================================
            // MENSAJE DE ADVERTENCIA AL CAMBIAR DE MES
            // =========================================================

            var mensaje =
                "Vas a regresar al mes anterior:\n\n" +
                FormatearMes(_mesBase.AddMonths(-1)) +
                "\n\n¿Deseas continuar?";

            // The dialog blocks until it is answered, and any answer other than Yes, including
            // closing the dialog, leaves the month unchanged.
            var result = System.Windows.MessageBox.Show(
                mensaje,
                "Advertencia de navegación",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            // =========================================================
            // INFORMATIVO:
            // El sistema se mueve exactamente 1 mes hacia atrás
            // manteniendo el calendario coherente.
            // =========================================================

            // Uso de AddMonths(-1) para avanzar exactamente 1 mes hacia atrás
            var nuevoMes = _mesBase.AddMonths(-1);
            // _mesBase is already day 1, so AddMonths never has to clamp the day; rebuilding from
            // year and month keeps the day-1 rule explicit.
            _mesBase = new DateTime(nuevoMes.Year, nuevoMes.Month, 1);

            CargarSemanasMes(_mesBase);
            // Assigning the first week triggers a refresh for the current employee, so the grid
            // shows the new month's first week straight away.
            SemanaSeleccionada = Semanas.FirstOrDefault();
        }

        private void IrMesSiguiente()
        {
            // =========================================================
            // INFORMATIVO:
            // El sistema se mueve exactamente 1 mes hacia adelante
            // manteniendo el calendario coherente.
            // =========================================================

            var nuevoMes = _mesBase.AddMonths(1);
            // The month moves one forward and is held on day 1, the same as the backward move.
            _mesBase = new DateTime(nuevoMes.Year, nuevoMes.Month, 1);

            CargarSemanasMes(_mesBase);
            // Semanas is never empty here, so the first week of the new month is always selected
            // and loaded.
            SemanaSeleccionada = Semanas.FirstOrDefault();
        }
        /// <summary>
        /// The month is formatted the same way as MesActualTexto, but for an arbitrary date, so the
        /// prompt can name the target month before _mesBase changes.
        /// </summary>
        private string FormatearMes(DateTime fecha)
        {
            // =========================================================
            // FORMATO DEL MES PARA EL MENSAJE DE ADVERTENCIA
            // =========================================================

            var txt = fecha.ToString("MMMM yyyy", _es);
            if (string.IsNullOrWhiteSpace(txt)) return "";
            return char.ToUpper(txt[0], _es) + txt.Substring(1);
        }


        /// <summary>
        /// The order matters. The rows must exist before CargarSemanaDesdeDb can overlay stored
        /// values, and the lock is applied last. Unsaved edits in the previous rows are lost.
        /// </summary>
        private void RefrescarSemana()
        {
            GenerarDiasSemana();
            CargarSemanaDesdeDb();
            AplicarBloqueoEdicion();
        }

        /// <summary>
        /// One row is built per calendar day from Desde to Hasta inclusive, so a clipped last week
        /// can have fewer than seven rows.
        /// </summary>
        private void GenerarDiasSemana()
        {
            DiasSemana.Clear();

            // With no week selected the grid is left empty, which is the state during the
            // constructor's first refresh.
            if (SemanaSeleccionada == null) return;

            var cur = SemanaSeleccionada.Desde.Date;
            var end = SemanaSeleccionada.Hasta.Date;

            while (cur <= end)
            {
                // Each initialiser setter recomputes the hours; with empty times every total ends
                // at zero.
                DiasSemana.Add(new DiaSemanaRow(_es)
                {
                    Fecha = cur,
                    Jornada = "Diurna",
                    Entrada = "",
                    AlmuerzoSalida = "",
                    AlmuerzoIngreso = "",
                    Salida = "",
                    Observacion = ""
                });

                cur = cur.AddDays(1);
            }
        }

        /// <summary>
        /// Stored records are copied onto the rows already generated. Days without a record keep
        /// their blank template values, and any failure or empty result leaves the whole template
        /// untouched.
        /// </summary>
        private void CargarSemanaDesdeDb()
        {
            if (EmpleadoSeleccionado == null || SemanaSeleccionada == null) return;

            // The cédula is found by reflection, so an employee without any of the expected
            // identifier properties gets no stored data.
            var cedula = GetCedulaEmpleado(EmpleadoSeleccionado);
            if (string.IsNullOrWhiteSpace(cedula)) return;

            List<HoraDiariaModel> horas;
            try
            {
                // The week's Desde and Hasta are passed as the date range for the query.
                horas = Db.GetHorasDiarias(cedula, SemanaSeleccionada.Desde, SemanaSeleccionada.Hasta);
            }
            catch
            {
                return; // si falla lectura, mantenemos plantilla
            }

            // A null or empty result leaves every row blank, including the default "Diurna" shift.
            if (horas == null || horas.Count == 0) return;

            // The records are grouped by calendar date, and the first record is kept when several
            // share a day, so duplicates cannot make ToDictionary throw.
            var map = horas
                .GroupBy(x => x.Fecha.Date)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var d in DiasSemana)
            {
                // Days not in the map are skipped rather than cleared, which keeps their template
                // values.
                if (!map.TryGetValue(d.Fecha.Date, out var h)) continue;

                // Each assignment triggers RecalcularHoras. Observacion is set last, so the final
                // recalculation sees the stored note and its holiday marker.
                d.Jornada = JornadaToText(h.Jornada);
                d.Entrada = (h.Entrada ?? "").Trim();
                d.AlmuerzoSalida = (h.AlmuerzoSalida ?? "").Trim();
                d.AlmuerzoIngreso = (h.AlmuerzoIngreso ?? "").Trim();
                d.Salida = (h.Salida ?? "").Trim();
                // The note is copied untrimmed, unlike the times, so its spacing is kept in the
                // grid.
                d.Observacion = h.Observacion ?? "";
            }
        }

        /// <summary>
        /// The grid is read-only only when manual mode and the edit toggle are both off; either one
        /// unlocks it.
        /// </summary>
        private void AplicarBloqueoEdicion()
        {
            IsReadOnlyGrid = !(_modoManualSemana) && !_enEdicion;
        }

        /// <summary>
        /// Each call flips edit mode, so the same command both unlocks and relocks the grid.
        /// </summary>
        private void ToggleEdicion()
        {
            _enEdicion = !_enEdicion;
            AplicarBloqueoEdicion();
        }

        /// <summary>
        /// The checks run in order: both selections, then an identifier, then the edit lock. Only
        /// after all of them does every row of the week get upserted, blank days included with
        /// empty time strings.
        /// </summary>
        private void GuardarSemana()
        {
            // A missing employee or week stops the save here, before anything is written.
            if (EmpleadoSeleccionado == null || SemanaSeleccionada == null)
            {
                MessageBox.Show("Selecciona un empleado y una semana.", "NÓMINA 360",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var cedula = GetCedulaEmpleado(EmpleadoSeleccionado);
            // An employee with no identifier cannot be saved, since the cédula keys each stored
            // day.
            if (string.IsNullOrWhiteSpace(cedula))
            {
                MessageBox.Show("No se encontró la cédula/identificación del empleado seleccionado.",
                    "NÓMINA 360", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Si estaba bloqueado y no está editando, no guardemos (evitar overwrite accidental)
            if (!_modoManualSemana && !_enEdicion)
            {
                // The same two flags as AplicarBloqueoEdicion are tested, so saving is possible
                // exactly when the grid is editable.
                MessageBox.Show("Activa “Editar” para modificar y guardar esta semana.",
                    "NÓMINA 360", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The try covers the whole loop, so one failing day stops it and reports the error.
            try
            {
                foreach (var d in DiasSemana)
                {
                    // asegurar cálculo antes de guardar
                    d.NormalizarHoras();

                    // Days upserted before a failure stay written, and edit mode stays on so the
                    // user can retry.
                    Db.UpsertHoraDiaria(new HoraDiariaModel
                    {
                        Cedula = cedula.Trim(),
                        Fecha = d.Fecha.Date,
                        Jornada = TextToJornada(d.Jornada),
                        Entrada = (d.Entrada ?? "").Trim(),
                        AlmuerzoSalida = (d.AlmuerzoSalida ?? "").Trim(),
                        AlmuerzoIngreso = (d.AlmuerzoIngreso ?? "").Trim(),
                        Salida = (d.Salida ?? "").Trim(),
                        Observacion = string.IsNullOrWhiteSpace(d.Observacion) ? null : d.Observacion.Trim()
                    });
                }

                // Edit mode is cleared after a successful save, relocking the grid unless manual
                // mode is on.
                _enEdicion = false;
                AplicarBloqueoEdicion();

                MessageBox.Show("Semana guardada correctamente ✅", "NÓMINA 360",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar la semana:\n" + ex.Message, "NÓMINA 360",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This public entry point goes through the property, so it triggers the same refresh as a
        /// binding change.
        /// </summary>
        public void SeleccionarSemana(SemanaItem semana)
        {
            SemanaSeleccionada = semana;
        }

        // =========================
        // Helpers empleado/jornada (sin romper la BD)
        // =========================

        /// <summary>
        /// Intenta obtener el identificador del empleado de forma tolerante a nombres de propiedad.
        /// </summary>
        private static string GetCedulaEmpleado(EmpleadoModel emp)
        {
            // Reflection segura: evita errores si cambia el nombre de la propiedad
            var t = emp.GetType();
            // The identifier is looked up by name, trying Cedula first, then Identificacion, then
            // CodigoTrabajador; when none exists the result is "".
            var p = t.GetProperty("Cedula") ?? t.GetProperty("Identificacion") ?? t.GetProperty("CodigoTrabajador");
            return (p?.GetValue(emp)?.ToString() ?? "").Trim();
        }

        /// <summary>
        /// Any enum value other than Nocturna or Mixta is shown as "Diurna".
        /// </summary>
        private static string JornadaToText(TipoJornada jornada) => jornada switch
        {
            TipoJornada.Nocturna => "Nocturna",
            TipoJornada.Mixta => "Mixta",
            _ => "Diurna"
        };

        /// <summary>
        /// The match is a case-insensitive substring check, so "Nocturna", "noct" and "MIXTA" all
        /// map back, and blank or unknown text becomes Diurna. Round-tripping JornadaToText output
        /// returns the same value.
        /// </summary>
        private static TipoJornada TextToJornada(string? text)
        {
            var t = (text ?? "").Trim().ToUpperInvariant();

            if (t.Contains("NOCT")) return TipoJornada.Nocturna;
            if (t.Contains("MIX")) return TipoJornada.Mixta;
            return TipoJornada.Diurna;
        }
    }

    // =========================
    // Item de semana (para ComboBox)
    // =========================
    public class SemanaItem
    {
        /// <summary>
        /// This is the 1-based position of the week within its month, as assigned by
        /// CargarSemanasMes.
        /// </summary>
        public int Numero { get; set; }

        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }

        /// <summary>
        /// Day and month only are shown, with no year, since every week lies inside one month.
        /// </summary>
        public string Rango => $"{Desde:dd/MM} - {Hasta:dd/MM}";

        /// <summary>
        /// Numbers 1 to 5 get Spanish ordinal names, and any other number falls back to "Semana N";
        /// either way the dd/MM range follows in parentheses.
        /// </summary>
        public string Descripcion =>
            (Numero switch
            {
                1 => "Primera semana",
                2 => "Segunda semana",
                3 => "Tercera semana",
                4 => "Cuarta semana",
                5 => "Quinta semana",
                _ => $"Semana {Numero}"
            }) + $" ({Rango})";
    }

    // =========================
    // Fila de día semanal
    // =========================
    public class DiaSemanaRow : BaseViewModel
    {
        /// <summary>
        /// This culture, supplied by the view model, is used only to name and capitalise the
        /// weekday.
        /// </summary>
        private readonly CultureInfo _es;
        // =========================================================
        // REGLAS BASE CÓDIGO DEL TRABAJO
        // 8 HORAS = 480 MINUTOS ORDINARIAS
        // LO QUE EXCEDA DEBE CLASIFICARSE y SUMARSE CORRECTAMENTE
        // =========================================================
        private const int MINUTOS_ORDINARIOS_DIA = 480;
        /// <summary>
        /// Suplementary time is capped at 240 minutes a day; working minutes beyond 480 + 240 = 720
        /// become extraordinary.
        /// </summary>
        private const int MINUTOS_SUPLEMENTARIAS_MAX = 240;

        public DiaSemanaRow(CultureInfo es)
        {
            _es = es;
        }

        // -------------------------
        // Inputs
        // -------------------------
        private DateTime _fecha;
        /// <summary>
        /// The date drives both the weekend rule and the anchoring of times, so the hours are
        /// recomputed on every change.
        /// </summary>
        public DateTime Fecha
        {
            get => _fecha;
            set
            {
                _fecha = value;
                OnPropertyChanged(nameof(Fecha));
                OnPropertyChanged(nameof(DiaSemanaFecha));
                RecalcularHoras();
            }
        }

        /// <summary>
        /// The weekday name is capitalised and followed by the full date, for example "Lunes" plus
        /// dd/MM/yyyy.
        /// </summary>
        public string DiaSemanaFecha
        {
            get
            {
                var dia = Fecha.ToString("dddd", _es);
                if (!string.IsNullOrEmpty(dia))
                    dia = char.ToUpper(dia[0], _es) + dia.Substring(1);

                return $"{dia} {Fecha:dd/MM/yyyy}";
            }
        }

        private string _jornada = "";
        public string Jornada
        {
            get => _jornada;
            set
            {
                // A null value is stored as "", so the property never returns null.
                _jornada = value ?? "";
                OnPropertyChanged(nameof(Jornada));
                RecalcularHoras();
            }
        }

        private string _entrada = "";
        public string Entrada
        {
            get => _entrada;
            set
            {
                // Recognised times are stored as HH:mm, and unrecognised text is stored trimmed as
                // typed; that text then makes RecalcularHoras give zero hours if it is the entry
                // or exit time.
                _entrada = PrepararHora(value);
                OnPropertyChanged(nameof(Entrada));
                RecalcularHoras();
            }
        }

        private string _almuerzoSalida = "";
        public string AlmuerzoSalida
        {
            get => _almuerzoSalida;
            set
            {
                _almuerzoSalida = PrepararHora(value);
                OnPropertyChanged(nameof(AlmuerzoSalida));
                RecalcularHoras();
            }
        }

        private string _almuerzoIngreso = "";
        public string AlmuerzoIngreso
        {
            get => _almuerzoIngreso;
            set
            {
                _almuerzoIngreso = PrepararHora(value);
                OnPropertyChanged(nameof(AlmuerzoIngreso));
                RecalcularHoras();
            }
        }

        private string _salida = "";
        public string Salida
        {
            get => _salida;
            set
            {
                _salida = PrepararHora(value);
                OnPropertyChanged(nameof(Salida));
                RecalcularHoras();
            }
        }

        private string _observacion = "";
        public string Observacion
        {
            get => _observacion;
            set
            {
                // The note takes part in the calculation because a holiday marker in it turns the
                // whole day into extraordinary hours.
                _observacion = value ?? "";
                OnPropertyChanged(nameof(Observacion));
                RecalcularHoras();
            }
        }

        // -------------------------
        // Outputs (horas)
        // -------------------------

        private decimal _horasTotales;
        /// <summary>
        /// The setters here are private; the outputs are written only by SetHoras, as hours rounded
        /// to two decimals.
        /// </summary>
        public decimal HorasTotales
        {
            get => _horasTotales;
            private set { _horasTotales = value; OnPropertyChanged(nameof(HorasTotales)); }
        }

        private decimal _horasOrdinarias;
        public decimal HorasOrdinarias
        {
            get => _horasOrdinarias;
            private set { _horasOrdinarias = value; OnPropertyChanged(nameof(HorasOrdinarias)); }
        }

        private decimal _horasSuplementarias;
        public decimal HorasSuplementarias
        {
            get => _horasSuplementarias;
            private set { _horasSuplementarias = value; OnPropertyChanged(nameof(HorasSuplementarias)); }
        }

        private decimal _horasExtraordinarias;
        public decimal HorasExtraordinarias
        {
            get => _horasExtraordinarias;
            private set { _horasExtraordinarias = value; OnPropertyChanged(nameof(HorasExtraordinarias)); }
        }

        private decimal _horasNocturnas;
        public decimal HorasNocturnas
        {
            get => _horasNocturnas;
            private set { _horasNocturnas = value; OnPropertyChanged(nameof(HorasNocturnas)); }
        }

        /// <summary>
        /// The times normally are already normalised by their setters, so reapplying PrepararHora
        /// is idempotent. It only guarantees the final form before saving, and it triggers one more
        /// recalculation.
        /// </summary>
        public void NormalizarHoras()
        {
            Entrada = PrepararHora(Entrada);
            AlmuerzoSalida = PrepararHora(AlmuerzoSalida);
            AlmuerzoIngreso = PrepararHora(AlmuerzoIngreso);
            Salida = PrepararHora(Salida);
            RecalcularHoras();
        }

        /// <summary>
        /// Blank input becomes "", a recognised time becomes HH:mm, and anything else is kept as
        /// the trimmed original.
        /// </summary>
        private static string PrepararHora(string? valor)
        {
            var t = (valor ?? "").Trim();
            if (string.IsNullOrWhiteSpace(t))
                return "";

            return NormalizarHora(t, out var normalizada)
                ? normalizada
                : t;
        }

        /// <summary>
        /// Separators '.', ',' and ';' become ':', spaces are removed and a trailing h is dropped,
        /// so "9.30", "9,30 h" and "9:30" all yield "09:30". Inputs without ':' fall to digit
        /// counting.
        /// </summary>
        private static bool NormalizarHora(string input, out string normalizada)
        {
            normalizada = "";

            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();

            // Quitar caracteres comunes de edición manual
            t = t.Replace(".", ":")
                 .Replace(",", ":")
                 .Replace(";", ":")
                 .Replace(" ", "");

            // Quitar sufijo h si usuario escribe 9h o 9:30h
            if (t.EndsWith("h", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(0, t.Length - 1);

            // Caso 1: formato con dos puntos: H:mm o HH:mm
            if (t.Contains(":"))
            {
                // A trailing colon such as "12:" splits into "12" and "", which the minutes check
                // below treats as zero minutes, giving "12:00".
                var parts = t.Split(':');
                // Three parts, as in "7:30:00", are rejected here; TryParseHora then tries its
                // other parsers.
                if (parts.Length < 1 || parts.Length > 2)
                    return false;

                if (!int.TryParse(parts[0], out int h))
                    return false;

                int m = 0;
                // Single-digit minutes are allowed, so "7:5" becomes "07:05".
                if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1]))
                {
                    if (!int.TryParse(parts[1], out m))
                        return false;
                }

                // The allowed range is 00:00 to 23:59; "24:00" is rejected.
                if (h < 0 || h > 23 || m < 0 || m > 59)
                    return false;

                normalizada = $"{h:00}:{m:00}";
                return true;
            }

            // Caso 2: solo dígitos
            var digits = new string(t.Where(char.IsDigit).ToArray());

            // Only digits count from here on, so other characters are discarded before the length
            // test; text with no digits at all is rejected.
            if (string.IsNullOrWhiteSpace(digits))
                return false;

            // "9"   -> 09:00
            // "9:30" -> ya resuelto arriba
            // "930" -> 09:30
            // "0930" -> 09:30
            if (digits.Length <= 2)
            {
                // One or two digits mean whole hours, so "7" gives "07:00" and "17" gives "17:00".
                if (!int.TryParse(digits, out int h))
                    return false;

                if (h < 0 || h > 23)
                    return false;

                normalizada = $"{h:00}:00";
                return true;
            }

            if (digits.Length == 3)
            {
                // With three digits the first is the hour and the last two the minutes: "930"
                // gives 9 and 30, which becomes "09:30", while "960" fails because 60 minutes is
                // out of range.
                if (!int.TryParse(digits.Substring(0, 1), out int h))
                    return false;

                if (!int.TryParse(digits.Substring(1, 2), out int m))
                    return false;

                if (h < 0 || h > 23 || m < 0 || m > 59)
                    return false;

                normalizada = $"{h:00}:{m:00}";
                return true;
            }

            if (digits.Length == 4)
            {
                // With four digits the first two are the hour and the last two the minutes: "0730"
                // gives "07:30" and "2359" gives "23:59".
                if (!int.TryParse(digits.Substring(0, 2), out int h))
                    return false;

                if (!int.TryParse(digits.Substring(2, 2), out int m))
                    return false;

                if (h < 0 || h > 23 || m < 0 || m > 59)
                    return false;

                normalizada = $"{h:00}:{m:00}";
                return true;
            }

            // Five or more digits are not read as a time.
            return false;
        }

        /// <summary>
        /// Here is a weekday trace for 08:00 to 19:30 with lunch from 13:00 to 14:00. The span is
        /// 690 minutes, minus 60 for lunch, leaving 630. That splits into 480 ordinary and 150
        /// supplementary minutes, with 0 extraordinary. The 30 minutes from 19:00 to 19:30 are
        /// nocturnal. The result is 10.5 total, 8, 2.5 and 0 hours, with 0.5 nocturnal.
        /// </summary>
        private void RecalcularHoras()
        {
            // =========================================================
            // MOTOR DE CÁLCULO DE HORAS
            // - Respeta 8 horas ordinarias diarias
            // - El exceso pasa a suplementarias (máximo 4 horas) y el resto a extraordinarias
            // - Sábado, domingo y feriados/festivos pasan a extraordinarias
            // - La nocturna se calcula SOLO si realmente se labora
            // =========================================================

            if (!TryParseHora(Entrada, out var t1) || !TryParseHora(Salida, out var t2))
            {
                // Without both an entry and an exit time, every output is zero, whatever the lunch
                // fields hold.
                SetHoras(0, 0, 0, 0, 0);
                return;
            }

            var inicio = Fecha.Date.Add(t1);
            var fin = Fecha.Date.Add(t2);
            // An exit at or before the entry is taken as the next day. 22:00 to 06:00 gives 480
            // minutes, and equal times give a full 1440-minute span.
            if (fin <= inicio) fin = fin.AddDays(1);

            // Descanso de almuerzo (se descuenta SIEMPRE; no es hora laborada)
            var breakDur = TimeSpan.Zero;
            // Lunch is deducted only when both lunch times parse and the whole lunch interval lies
            // inside the shift.
            if (TryParseHora(AlmuerzoSalida, out var almSalida) && TryParseHora(AlmuerzoIngreso, out var almIngreso))
            {
                var s = Fecha.Date.Add(almSalida);
                var e = Fecha.Date.Add(almIngreso);
                if (e <= s) e = e.AddDays(1);

                // Solo se descuenta si el almuerzo está dentro de la jornada
                if (s >= inicio && e <= fin)
                    breakDur = e - s;
            }

            var total = (fin - inicio) - breakDur;
            // The cast drops fractional minutes, for example from times with seconds, and the
            // floor keeps the count from going negative.
            var minTotal = (int)Math.Max(0, total.TotalMinutes);

            var esSabado = Fecha.DayOfWeek == DayOfWeek.Saturday;
            var esDomingo = Fecha.DayOfWeek == DayOfWeek.Sunday;
            // Holiday detection is delegated to HoraDiariaModel, based on the note text.
            var esFeriado = EsFeriadoPorObservacion();

            int minOrd = 0, minSup = 0, minExt = 0;

            // =========================================================
            // REGLAS DE CÁLCULO SALARIAL
            // - SÁBADO / DOMINGO / FERIADO-FESTIVO: TODAS EXTRAORDINARIAS
            // - NOCTURNA: SOLO LO EFECTIVAMENTE TRABAJADO
            // =========================================================

            if (esSabado || esDomingo || esFeriado)
            {
                // On Saturdays, Sundays and holidays every worked minute is extraordinary, while
                // nocturnal minutes are still counted separately below.
                minOrd = 0;
                minSup = 0;
                minExt = minTotal;
            }
            else
            {
                // 8 HORAS ORDINARIAS DIARIAS
                minOrd = Math.Min(MINUTOS_ORDINARIOS_DIA, minTotal);

                // Here is a trace for 06:00 to 22:00 with no lunch: 960 minutes give 480 ordinary
                // and a remainder of 480. That remainder splits into 240 supplementary and 240
                // extraordinary.
                var resto = Math.Max(0, minTotal - minOrd);

                // MÁXIMO 4 HORAS SUPLEMENTARIAS CADA DÍA
                minSup = Math.Min(MINUTOS_SUPLEMENTARIAS_MAX, resto);

                // What is left after the supplementary cap becomes extraordinary.
                resto = Math.Max(0, resto - minSup);

                // EXTRAORDINARIAS DEL DÍA
                minExt = resto;
            }

            // Nocturna SOLO si realmente se labora dentro de 19:00–06:00
            var minNoc = CalcularMinutosNocturnos(inicio, fin);

            // Nocturnal minutes inside a deducted lunch are removed. For 18:00 to 02:00 with lunch
            // from 23:00 to 23:30, 420 nocturnal minutes become 390.
            if (breakDur > TimeSpan.Zero && TryParseHora(AlmuerzoSalida, out var almSalidaNoct) && TryParseHora(AlmuerzoIngreso, out var almIngresoNoct))
            {
                var bs = Fecha.Date.Add(almSalidaNoct);
                var be = Fecha.Date.Add(almIngresoNoct);
                if (be <= bs) be = be.AddDays(1);

                minNoc -= CalcularMinutosNocturnos(bs, be);
                // The clamp keeps the nocturnal count at zero or above after the lunch
                // subtraction.
                if (minNoc < 0) minNoc = 0;
            }

            // The nocturnal minutes are an extra measure that overlaps the three categories; they
            // are not added to the total.
            SetHoras(minTotal, minOrd, minSup, minExt, minNoc);
        }

        /// <summary>
        /// The note is passed to the shared rule in HoraDiariaModel, so the grid and the stored
        /// model detect holidays the same way.
        /// </summary>
        private bool EsFeriadoPorObservacion() => HoraDiariaModel.EsFeriadoPorObservacion(Observacion);

        /// <summary>
        /// Each output setter raises its own change notification, so the grid updates all five
        /// columns.
        /// </summary>
        private void SetHoras(int minTotal, int minOrd, int minSup, int minExt, int minNoc)
        {
            HorasTotales = RoundHoras(minTotal);
            HorasOrdinarias = RoundHoras(minOrd);
            HorasSuplementarias = RoundHoras(minSup);
            HorasExtraordinarias = RoundHoras(minExt);
            HorasNocturnas = RoundHoras(minNoc);
        }

        /// <summary>
        /// Minutes become hours rounded to two decimals: 50 minutes give 0.83 and 25 minutes give
        /// 0.42.
        /// </summary>
        private static decimal RoundHoras(int minutos)
            => decimal.Round(minutos / 60.0m, 2, MidpointRounding.AwayFromZero);

        // -------------------------
        // Parsing hora (por si llega formato distinto al binding)
        // -------------------------
        private static bool TryParseHora(string? s, out TimeSpan ts)
        {
            // Three parsers are tried in turn. The shared normaliser comes first, then
            // TimeSpan.TryParse, then exact invariant formats. The later ones are reached only for
            // text the normaliser rejects, such as "7:30:00".
            ts = default;
            if (string.IsNullOrWhiteSpace(s)) return false;

            // Primero aceptar horas rápidas como 7, 730, 0730 -> 07:30
            if (NormalizarHora(s, out var normalizada))
            {
                // A successful normalisation always gives "HH:mm", so this split yields exactly
                // hour and minute.
                var parts = normalizada.Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int h) &&
                    int.TryParse(parts[1], out int m))
                {
                    ts = new TimeSpan(h, m, 0);
                    return true;
                }
            }

            // Acepta "07:30", "7:30:00", etc. A bare "24" parses as 24 days, so anything of a day
            // or more is no time of day.
            if (TimeSpan.TryParse(s, out ts) && ts < TimeSpan.FromDays(1))
                return true;

            // Acepta "7:5" => 07:05
            if (DateTime.TryParseExact(s,
                new[] { "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var dt))
            {
                // Only the time of day is kept; the date that DateTime.TryParseExact fills in is
                // ignored.
                ts = dt.TimeOfDay;
                return true;
            }

            return false;
        }

        // Nocturna: 19:00 - 06:00, separa bloques por día (maneja turnos que cruzan medianoche)
        private static readonly TimeSpan NOCHE_INICIO = new TimeSpan(19, 0, 0);
        /// <summary>
        /// The night window is 19:00 to 06:00 the next morning; CalcularMinutosNocturnos treats it
        /// as two same-day blocks.
        /// </summary>
        private static readonly TimeSpan NOCHE_FIN = new TimeSpan(6, 0, 0);

        /// <summary>
        /// Each calendar day the range touches adds two overlaps: the range against 19:00 to
        /// midnight and against midnight to 06:00. For 22:00 to 06:00 the next day, the first day
        /// gives 120 and the second day gives 360, so 480 minutes in total.
        /// </summary>
        private static int CalcularMinutosNocturnos(DateTime desde, DateTime hasta)
        {
            // An empty or reversed range gives zero nocturnal minutes.
            if (hasta <= desde) return 0;

            int minutos = 0;
            var cursor = desde;

            while (cursor < hasta)
            {
                var dia = cursor.Date;

                // bloque nocturno en el mismo día
                var nocheDesde = dia.Add(NOCHE_INICIO);
                var nocheHasta = dia.AddDays(1);

                // bloque nocturno que cruza medianoche (00:00 - 06:00)
                var madrugadaDesde = dia;
                var madrugadaHasta = dia.Add(NOCHE_FIN);

                // overlap con rango trabajado
                minutos += OverlapMinutes(desde, hasta, nocheDesde, nocheHasta);
                minutos += OverlapMinutes(desde, hasta, madrugadaDesde, madrugadaHasta);

                // The cursor jumps to the next midnight, so the loop runs once per calendar day
                // the range touches.
                cursor = dia.AddDays(1);
            }

            return minutos;
        }

        /// <summary>
        /// The overlap is the intersection of the two ranges, rounded to whole minutes away from
        /// zero, and it is zero when they do not meet or only touch.
        /// </summary>
        private static int OverlapMinutes(DateTime aStart, DateTime aEnd, DateTime bStart, DateTime bEnd)
        {
            var start = aStart > bStart ? aStart : bStart;
            var end = aEnd < bEnd ? aEnd : bEnd;

            if (end <= start) return 0;

            var dur = end - start;
            return (int)Math.Round(dur.TotalMinutes, MidpointRounding.AwayFromZero);
        }
    }
}
