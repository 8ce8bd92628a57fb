namespace ROLPAGOS360.Models
{
    /// <summary>
    /// Per-company hour limits; the daily values default to the same 8 and 4 used in
    /// HoraDiariaModel.
    /// </summary>
    public class PoliticaHorasEmpresa
    {
        // Nombre de la empresa o clave
        public string NombreEmpresa { get; set; } = "DEFAULT";

        // Horas que consideras "normales" en la jornada diaria (ej. 8)
        public decimal LimiteOrdinarioDia { get; set; } = 8m;

        // Horas permitidas en 25% / suplementarias diarias (ej. 4)
        public decimal LimiteSuplementariasDia { get; set; } = 4m;

        // Máximo semanal permitido
        public decimal LimiteHorasSemana { get; set; } = 40m;

        // Mensaje de advertencia si se supera
        public string MensajeAdvertencia { get; set; } =
            "Advertencia: las horas ingresadas superan lo permitido por la normativa configurada.";
    }
}
