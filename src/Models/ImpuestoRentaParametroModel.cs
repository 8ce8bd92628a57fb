/*
 * Holds one year's income tax parameters: Cfb and the general and catastrophic rebate percentages.
 */
namespace ROLPAGOS360.Models
{
    public class ImpuestoRentaParametroModel
    {
        public int Anio { get; set; }
        public decimal Cfb { get; set; }
        public decimal RebajaGeneralPct { get; set; }
        public decimal RebajaCatastroPct { get; set; }
    }
}
