/*
 * Holds one row of a year's income tax bracket table as plain values; no calculation happens here.
 */
namespace ROLPAGOS360.Models
{
    public class ImpuestoRentaTramoModel
    {
        public int Id { get; set; }
        public int Anio { get; set; }

        public decimal FraccionBasica { get; set; }
        public decimal ExcesoHasta { get; set; }
        public decimal ImpuestoFraccionBasica { get; set; }
        public decimal PorcentajeExcedente { get; set; }
    }
}
