using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Models
{
    /// <summary>
    /// One day of clock times; editing any input property reruns Recalcular, so the derived hours
    /// stay in step.
    /// </summary>
    public class HoraDiariaModel : INotifyPropertyChanged
    {
        public long Id { get; set; }

        private string _cedula = "";
        public string Cedula
        {
            get => _cedula;
            set { _cedula = value; OnPropertyChanged(); }
        }

        private DateTime _fecha;
        public DateTime Fecha
        {
            get => _fecha;
            // Setting Fecha also triggers a recalculation: Saturday and Sunday split differently.
            set { _fecha = value; OnPropertyChanged(); Recalcular(); }
        }

        // Jornada seleccionada en el combo
        private TipoJornada _jornada;
        public TipoJornada Jornada
        {
            get => _jornada;
            set { _jornada = value; OnPropertyChanged(); Recalcular(); }
        }

        private string _entrada = "";
        public string Entrada
        {
            get => _entrada;
            set { _entrada = value; OnPropertyChanged(); Recalcular(); }
        }

        private string _salida = "";
        public string Salida
        {
            get => _salida;
            set { _salida = value; OnPropertyChanged(); Recalcular(); }
        }

        private string _almuerzoSalida = "";
        public string AlmuerzoSalida
        {
            get => _almuerzoSalida;
            set { _almuerzoSalida = value; OnPropertyChanged(); Recalcular(); }
        }

        private string _almuerzoIngreso = "";
        public string AlmuerzoIngreso
        {
            get => _almuerzoIngreso;
            set { _almuerzoIngreso = value; OnPropertyChanged(); Recalcular(); }
        }

        private decimal _horasTotales;
        public decimal HorasTotales
        {
            get => _horasTotales;
            private set { _horasTotales = value; OnPropertyChanged(); }
        }

        private decimal _horasOrdinarias;
        public decimal HorasOrdinarias
        {
            get => _horasOrdinarias;
            private set { _horasOrdinarias = value; OnPropertyChanged(); }
        }

        private decimal _horasSuplementarias;
        public decimal HorasSuplementarias
        {
            get => _horasSuplementarias;
            private set { _horasSuplementarias = value; OnPropertyChanged(); }
        }

        private decimal _horasExtraordinarias;
        public decimal HorasExtraordinarias
        {
            get => _horasExtraordinarias;
            private set { _horasExtraordinarias = value; OnPropertyChanged(); }
        }


        // Límites por día: 8 h ordinarias y hasta 4 h suplementarias
        public decimal LimiteOrdinarioDia { get; set; } = 8m;
        /// <summary>
        /// Changing either limit does not recalculate by itself; call Recalcular afterwards.
        /// </summary>
        public decimal LimiteSuplementariasDia { get; set; } = 4m;

        private string? _observacion;
        public string? Observacion
        {
            get => _observacion;
            set { _observacion = value; OnPropertyChanged(); Recalcular(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        /// <summary>
        /// Tries the invariant culture first, then the current one; unparsable text counts as
        /// missing.
        /// </summary>
        private static bool TryHora(string s, out TimeSpan t)
        {
            // 1) Cultura invariante: "HH:mm"
            if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out t))
                return true;

            // 2) Cultura actual
            return TimeSpan.TryParse(s, CultureInfo.CurrentCulture, out t);
        }


        private static decimal HorasIntervalo(string? ini, string? fin)
        {
            if (!TryHora(ini ?? "", out var a) || !TryHora(fin ?? "", out var b)) return 0m;
            // An exit at or before the entry is read as the next day, as the Control de horas
            // screen does: 17:00 to 08:00 is 15 h, and equal times count as 24 h.
            if (b <= a) b = b.Add(TimeSpan.FromDays(1));
            // Example: 08:00 to 17:30 is 570 minutes, which gives 9.5 h.
            return (decimal)(b - a).TotalMinutes / 60m;
        }

        /// <summary>
        /// A day counts as a holiday only by keyword in the observation, ignoring case, here and
        /// on the Control de horas screen.
        /// </summary>
        public static bool EsFeriadoPorObservacion(string? observacion)
        {
            var obs = (observacion ?? "").Trim().ToUpperInvariant();
            return obs.Contains("FERIADO") ||
                   obs.Contains("FESTIVO") ||
                   obs.Contains("DESCANSO OBLIGATORIO");
        }

        public void Recalcular()
        {
            // 1) HORAS TOTALES + DESCUENTO DE ALMUERZO
            var brutas = HorasIntervalo(Entrada, Salida);
            // When the lunch times are missing or invalid, the lunch deduction is 0.
            var almuerzo = HorasIntervalo(AlmuerzoSalida, AlmuerzoIngreso);

            decimal totalDia = brutas - almuerzo;
            // Clamp for a lunch span longer than the worked span.
            if (totalDia < 0m) totalDia = 0m;

            totalDia = Math.Round(totalDia, 2);
            HorasTotales = totalDia;

            // 2) REPARTO SEGÚN LÍMITES POR DÍA
            // Sábado, domingo y feriado (por la observación) pasan enteros a extraordinarias,
            // como en la pantalla de Control de horas.
            bool todoExtra = Fecha.DayOfWeek == DayOfWeek.Saturday || Fecha.DayOfWeek == DayOfWeek.Sunday ||
                             EsFeriadoPorObservacion(Observacion);
            decimal ordinarias = todoExtra ? 0m : Math.Min(totalDia, LimiteOrdinarioDia);

            // Example: 13.5 h with limits 8 and 4 gives 8 ordinary, 4 supplementary and 1.5
            // extraordinary.
            decimal exceso = Math.Max(totalDia - LimiteOrdinarioDia, 0m);
            decimal supl = todoExtra ? 0m : Math.Min(exceso, LimiteSuplementariasDia);

            decimal extras = todoExtra ? totalDia : Math.Max(exceso - LimiteSuplementariasDia, 0m);

            // 3) ASIGNACIÓN
            HorasOrdinarias = Math.Round(ordinarias, 2);
            HorasSuplementarias = Math.Round(supl, 2);
            HorasExtraordinarias = Math.Round(extras, 2);
        }

    }
}
