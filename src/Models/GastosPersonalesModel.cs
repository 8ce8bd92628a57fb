/*
 * Holds one worker's personal-expense amounts for one Anio, split by category and keyed by
 * CodigoTrabajador, plus the EsCatastrofica flag.
 */
namespace ROLPAGOS360.Models
{
    public class GastosPersonalesModel
    {
        public string CodigoTrabajador { get; set; } = "";
        public int Anio { get; set; }
        public decimal Vivienda { get; set; }
        public decimal Salud { get; set; }
        public decimal Educacion { get; set; }
        public decimal Alimentacion { get; set; }
        public decimal Vestimenta { get; set; }
        public decimal Turismo { get; set; }
        public bool EsCatastrofica { get; set; }
    }
}
