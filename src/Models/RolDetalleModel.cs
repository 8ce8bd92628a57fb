/*
 * One payroll line linking an employee and a rubro to a value for a Mes and Anio. Rubro and
 * Periodo are alternate views over RubroNombre and Mes/Anio, so writing either one changes those
 * fields. Tipo defaults to "Ingreso".
 */
using System;

namespace ROLPAGOS360.Models
{
    public class RolDetalleModel
    {

        public int Id { get; set; }
        public string Cedula { get; set; } = "";
        public string EmpleadoNombre { get; set; } = "";
        public int RubroId { get; set; }
        public string RubroNombre { get; set; } = "";
        public string Rubro
        {
            get => RubroNombre;
            // Null is stored as an empty string.
            set => RubroNombre = value ?? "";
        }
        public decimal Valor { get; set; }
        public int Mes { get; set; }
        public string MesNombre
        {
            // Months outside 1 to 12 show the number itself; for example, 0 shows "0".
            get => Mes switch
            {
                1 => "Enero",
                2 => "Febrero",
                3 => "Marzo",
                4 => "Abril",
                5 => "Mayo",
                6 => "Junio",
                7 => "Julio",
                8 => "Agosto",
                9 => "Septiembre",
                10 => "Octubre",
                11 => "Noviembre",
                12 => "Diciembre",
                _ => Mes.ToString()
            };
        }
        public int Anio { get; set; }
        public string Periodo // "2025-12"
        {
            // The year is padded to 4 digits and the month to 2, so Anio 2025 with Mes 3 gives
            // "2025-03".
            get => $"{Anio:D4}-{Mes:D2}";
            set
            {
                // acepta "2025-12"
                if (!string.IsNullOrWhiteSpace(value) && value.Contains("-"))
                {
                    // Only text with exactly one hyphen is applied; anything else leaves Anio and
                    // Mes unchanged.
                    var parts = value.Split('-');
                    if (parts.Length == 2)
                    {
                        // A part that fails to parse becomes 0, so "2025-xx" sets Anio to 2025 and
                        // Mes to 0.
                        int.TryParse(parts[0], out int y);
                        int.TryParse(parts[1], out int m);
                        Anio = y;
                        Mes = m;
                    }
                }
            }
        }

        public string Tipo { get; set; } = "Ingreso";

        /// <summary>
        /// Matches "Sueldo Base" after trimming and ignoring case, so " sueldo base " counts.
        /// </summary>
        public bool EsSueldoBase => string.Equals((RubroNombre ?? "").Trim(), "Sueldo Base", StringComparison.OrdinalIgnoreCase);
    }
}
