/*
 * Holds one employee's payroll record. Most members are plain settable values, and the rest derive
 * display text and eligibility flags from them. The two décimo flags are stored as 0/1 integers
 * and can also be written together through MensualizaDecimos. The eligibility checks compare
 * FechaIngreso with today's date each time they are read.
 */
using System;

namespace ROLPAGOS360.Models
{
    public class EmpleadoModel
    {
        public int Id { get; set; }


        public string CodigoTrabajador { get; set; } = "";
        public string Cedula { get; set; } = "";
        public string Nombres { get; set; } = "";
        public string Apellidos { get; set; } = "";
        public string Departamento { get; set; } = "";
        public string Cargo { get; set; } = "";
        public string Correo { get; set; } = "";
        public DateTime FechaIngreso { get; set; } = DateTime.Today;

        public decimal Sueldo { get; set; }

        public bool Activo { get; set; } = true;

        public int CargasFamiliares { get; set; }
        public bool PagaProvisionesMensual { get; set; }


        public int MensualizaDecimos
        {
            // Reads 1 when either flag is 1, so setting only MensualizaDecimoCuarto to 1 still
            // makes this report 1.
            get => (MensualizaDecimoTercero == 1 || MensualizaDecimoCuarto == 1) ? 1 : 0;
            set
            {
                // Any value other than 1, such as 2 or -1, clears both flags to 0.
                int v = (value == 1) ? 1 : 0;
                MensualizaDecimoTercero = v;
                MensualizaDecimoCuarto = v;
            }
        }
        public int MensualizaDecimoTercero { get; set; }

        public int MensualizaDecimoCuarto { get; set; }

        /// <summary>
        /// A hire date exactly one year before today already counts; the décimos and fondos de
        /// reserva checks both reuse this test.
        /// </summary>
        public bool CumpleUnAnio => FechaIngreso <= DateTime.Today.AddYears(-1);
        public bool PuedeMensualizarDecimos => CumpleUnAnio;
        public int MensualizaFondosReserva { get; set; }

        public bool PuedeMensualizarFondosReserva => CumpleUnAnio;
        /// <summary>
        /// Surname comes first, and Trim drops the leftover space when one part is empty; when both
        /// parts are empty, ToString shows "(Sin nombre)" instead.
        /// </summary>
        public string NombreCompleto => $"{Apellidos} {Nombres}".Trim();
        public string EtiquetaRdep => $"{Cedula} - {NombreCompleto}".Trim();
        public override string ToString()
        {
            var n = NombreCompleto;
            return string.IsNullOrWhiteSpace(n) ? "(Sin nombre)" : n;
        }
    }
}
