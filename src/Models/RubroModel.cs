/*
 * Defines a payroll rubro with its type, accounting account and value. Porcentaje and Variable are
 * aliases over Valor and EsVariable, so the percentage and the amount share one stored number.
 */
namespace ROLPAGOS360.Models
{
    public class RubroModel
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = "";

        public string Tipo { get; set; } = "INGRESO";

        public string CuentaContable { get; set; } = "";
        public string NombreCuenta { get; set; } = "";
        public decimal Valor { get; set; }
        public bool EsPorcentaje { get; set; }
        public bool EsVariable { get; set; }

        /// <summary>
        /// Writing Porcentaje overwrites Valor; EsPorcentaje alone marks how that number is meant.
        /// </summary>
        public decimal Porcentaje
        {
            get => Valor;
            set => Valor = value;
        }
        public bool Variable
        {
            get => EsVariable;
            set => EsVariable = value;
        }
        public bool Activo { get; set; } = true;
    }
}
