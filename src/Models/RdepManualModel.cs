/*
 * Holds hand-entered values for one worker and Anio: income, IESS contributions and tax withheld
 * from other employers, plus two exemption amounts. SistemaSalarioNeto defaults to 1.
 */
namespace ROLPAGOS360.Models
{
    public class RdepManualModel
    {
        public int Anio { get; set; }
        public string CodigoTrabajador { get; set; } = "";

        public int SistemaSalarioNeto { get; set; } = 1;

        public decimal IngresosOtrosEmpleadores { get; set; }
        public decimal AporteIessOtrosEmpleadores { get; set; }
        public decimal ImpuestoRetenidoAsumidoOtrosEmpleadores { get; set; }
        public decimal ExoneracionDiscapacidad { get; set; }
        public decimal ExoneracionTerceraEdad { get; set; }
    }
}
