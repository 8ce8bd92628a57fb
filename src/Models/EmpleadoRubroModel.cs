/*
 * Assigns a rubro value to an employee, identified by Cedula, for one Mes and Anio, and also keeps
 * the rubro's name.
 */
namespace ROLPAGOS360.Models
{
    public class EmpleadoRubroModel
    {
        public int Id { get; set; }
        public string EmpleadoCedula { get; set; } = "";
        public int RubroId { get; set; }
        public string RubroNombre { get; set; } = "";
        public decimal Valor { get; set; }
        public int Mes { get; set; }
        public int Anio { get; set; }
    }
}
