/*
 * One employee's row in a provisions listing: identity, hire date, salary and four provision
 * amounts. Total adds only the four provisions and leaves out Sueldo.
 */
using System;

namespace ROLPAGOS360.Models
{
    public class ProvisionDetalleModel
    {
        public string Cedula { get; set; } = "";
        public string EmpleadoNombre { get; set; } = "";
        public string Cargo { get; set; } = "";

        public DateTime FechaIngreso { get; set; } = DateTime.Today;

        public decimal Sueldo { get; set; }

        public decimal DecimoTercero { get; set; }
        public decimal DecimoCuarto { get; set; }
        public decimal FondosReserva { get; set; }
        public decimal Vacaciones { get; set; }


        public decimal Total => DecimoTercero + DecimoCuarto + FondosReserva + Vacaciones;
    }
}
