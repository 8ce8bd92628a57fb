/*
 * Holds one accounting-entry line for a period: type, date, account code and name, description,
 * reference, and decimal debit and credit amounts. Glosa is a second name for Descripcion.
 */
namespace ROLPAGOS360.Models
{
    public class AsientoContableModel
    {
        public int Id { get; set; }

        public string Periodo { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Fecha { get; set; } = "";

        public string Cuenta { get; set; } = "";
        public string NombreCuenta { get; set; } = "";

        public string Descripcion { get; set; } = "";

        /// <summary>
        /// Reads and writes the same value as Descripcion, and assigning null stores an empty
        /// string instead.
        /// </summary>
        public string Glosa
        {
            get => Descripcion;
            set => Descripcion = value ?? "";
        }

        public string Referencia { get; set; } = "";

        public decimal Debe { get; set; }
        public decimal Haber { get; set; }
    }
}
