using System;

namespace ROLPAGOS360.Services
{
    /// <summary>
    /// Monthly benefit amounts, each rounded to 2 decimals with banker's rounding (Math.Round
    /// default). For example, 800 / 12 = 66.67.
    /// </summary>
    public static class BeneficiosService
    {
        /// <summary>
        /// Décimo tercero = Sueldo / 12 (mensual)
        /// </summary>
        public static decimal DecimoTerceroMensual(decimal sueldo) => Math.Round(sueldo / 12m, 2);

        /// <summary>
        /// Décimo cuarto = SBU / 12 (mensual)
        /// </summary>
        public static decimal DecimoCuartoMensual(decimal sbu) => Math.Round(sbu / 12m, 2);

        /// <summary>
        /// Fondos de reserva = mensual aprox Sueldo / 12
        /// Solo si tiene >= 1 año de antigüedad.
        /// </summary>
        public static decimal FondosReservaMensual(decimal sueldo, DateTime fechaIngreso, DateTime fechaCorte)
        {
            // Pays nothing until a full year of service, using the same test as CumpleUnAnio.
            if (fechaIngreso.AddYears(1) > fechaCorte.Date) return 0m;
            return Math.Round(sueldo / 12m, 2);
        }

        /// <summary>
        /// Vacaciones: 15 días/año (versión simple).
        /// </summary>
        public static int VacacionesDiasPorAnio() => 15;

        /// <summary>
        /// Vacaciones acumuladas aprox por antigüedad:
        /// 1.25 días por mes trabajado (15/12)
        /// </summary>
        public static decimal VacacionesDiasAcumulados(DateTime fechaIngreso, DateTime fechaCorte)
        {
            // Partial months earn nothing. Ten months gives 10 × 1.25 = 12.5 days.
            var meses = AntiguedadService.MesesTotales(fechaIngreso, fechaCorte);
            return Math.Round(meses * 1.25m, 2);
        }

        /// <summary>
        /// Provisión vacaciones = (Sueldo/30) * Días acumulados
        /// </summary>
        public static decimal ProvisionVacaciones(decimal sueldo, DateTime fechaIngreso, DateTime fechaCorte)
        {
            var dias = VacacionesDiasAcumulados(fechaIngreso, fechaCorte);
            // 800 / 30 × 12.5 = 333.33. Division happens before multiplication, so the unrounded
            // daily rate carries through.
            return Math.Round((sueldo / 30m) * dias, 2);
        }
    }
}
