/*
 * Holds one accounting-entry line with period, type, date, account and description. Debit and
 * credit are stored as double rather than decimal, and it has no account name or reference.
 */
namespace ROLPAGOS360.Models
{
    public class AsientoModel
    {
        public int Id { get; set; }
        public string Periodo { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Fecha { get; set; } = "";
        public string Cuenta { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public double Debe { get; set; }
        public double Haber { get; set; }
    }
}
