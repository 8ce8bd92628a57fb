/*
 * Maps an Anio and a number of CargasFamiliares to a count of canastas.
 */
namespace ROLPAGOS360.Models
{
    public class ImpuestoRentaRebajaModel
    {
        public int Id { get; set; }
        public int Anio { get; set; }
        public int CargasFamiliares { get; set; }
        public int NumeroCanastas { get; set; }
    }
}
