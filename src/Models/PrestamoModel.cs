/*
 * Tracks one loan to an employee: amounts, installments, balance and state. Estado is normalized
 * on every write so that Activo can compare it with a fixed uppercase value. FechaFinEstimada
 * estimates the month of the last installment. The alias properties read and write the same fields
 * under other names.
 */
using System;

namespace ROLPAGOS360.Models
{
    public class PrestamoModel
    {
        public int Id { get; set; }
        public string Cedula { get; set; } = "";
        public string Tipo { get; set; } = "";
        public DateTime FechaPrestamo { get; set; } = DateTime.Today;
        public DateTime Inicio { get; set; } = DateTime.Today;
        public decimal MontoTotal { get; set; }
        public int NumCuotas { get; set; }
        public decimal CuotaMensual { get; set; }
        public int Pagadas { get; set; }

        private string _estado = "ABIERTO";
        public string Estado
        {
            get => _estado;
            // Null becomes "ABIERTO", and other text is trimmed and uppercased, so " cerrado " is
            // stored as "CERRADO".
            set => _estado = (value ?? "ABIERTO").Trim().ToUpperInvariant();
        }

        public decimal Saldo { get; set; }
        public string Observacion { get; set; } = "";

        // Utilidad para la UI
        public DateTime FechaFinEstimada
        {
            get
            {
                // With zero or negative cuotas, the result is the start date itself, or today when
                // unset, rather than a first-of-month date.
                if (NumCuotas <= 0) return Inicio == default ? DateTime.Today : Inicio;
                var baseDate = Inicio == default ? DateTime.Today : Inicio;
                var first = new DateTime(baseDate.Year, baseDate.Month, 1);
                // Example: an Inicio on the 15th of March with 3 cuotas gives March 1 plus 2
                // months, which is May 1.
                return first.AddMonths(Math.Max(0, NumCuotas - 1));
            }
        }

        // ----- Alias de compatibilidad -----
        public DateTime FechaInicio { get => Inicio; set => Inicio = value; }
        public decimal Monto { get => MontoTotal; set => MontoTotal = value; }
        public int PlazoMeses { get => NumCuotas; set => NumCuotas = value; }
        public int CuotasPagadas { get => Pagadas; set => Pagadas = value; }
        /// <summary>
        /// Any state other than "ABIERTO", not only "CERRADO", reads as inactive.
        /// </summary>
        public bool Activo { get => Estado == "ABIERTO"; set => Estado = value ? "ABIERTO" : "CERRADO"; }
    }
}
