/*
 * Holds one week's total hours with optional start and end dates and a note. Titulo turns week
 * numbers 1 to 5 into Spanish ordinal labels, and any other number, such as 0 or 6, into "Semana"
 * followed by that number.
 */
using System;

namespace ROLPAGOS360.Models
{
    public class SemanaHorasModel
    {
        public int NumeroSemana { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFin { get; set; }
        public decimal Horas { get; set; }              // total de horas de la semana
        public string Observacion { get; set; } = "";

        // Ayudita para mostrar algo como "Primera semana"
        public string Titulo => NumeroSemana switch
        {
            1 => "Primera semana",
            2 => "Segunda semana",
            3 => "Tercera semana",
            4 => "Cuarta semana",
            5 => "Quinta semana",
            _ => $"Semana {NumeroSemana}"
        };
    }
}
