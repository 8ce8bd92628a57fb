/*
 * Computes seniority between a hire date and a cut-off date as a years/months/days tuple. The
 * total-month count and the one-year check are derived from those same two dates, and every method
 * is stateless.
 */
using System;

namespace ROLPAGOS360.Services
{
    public static class AntiguedadService
    {
        /// <summary>
        /// Calcula antigüedad en años/meses/días (aprox laboral)
        /// </summary>
        public static (int Years, int Months, int Days) Calcular(DateTime fechaIngreso, DateTime fechaCorte)
        {
            // A cut-off earlier than the hire date yields zero seniority rather than negative
            // parts.
            if (fechaCorte < fechaIngreso)
                return (0, 0, 0);

            int years = fechaCorte.Year - fechaIngreso.Year;
            int months = fechaCorte.Month - fechaIngreso.Month;
            int days = fechaCorte.Day - fechaIngreso.Day;

            // Borrows the length of the month before the cut-off; e.g. hire 20 Jan 2024 and
            // cut-off 5 Mar 2024 give months 2 and days -15, and February's 29 days turn that into
            // 1 month 14 days.
            if (days < 0)
            {
                var prevMonthDate = fechaCorte.AddMonths(-1);
                int daysInPrevMonth = DateTime.DaysInMonth(prevMonthDate.Year, prevMonthDate.Month);
                days += daysInPrevMonth;
                months--;
            }
            // Month borrow, e.g. hire Nov 2023 and cut-off Feb 2024 give months -9, which becomes
            // 3 with years 0.
            if (months < 0)
            {
                months += 12;
                years--;
            }
            if (years < 0) years = 0;

            return (years, months, days);
        }

        /// <summary>
        /// Drops the days part, so only whole months count.
        /// </summary>
        public static int MesesTotales(DateTime fechaIngreso, DateTime fechaCorte)
        {
            var (y, m, _) = Calcular(fechaIngreso, fechaCorte);
            return y * 12 + m;
        }

        public static bool CumpleUnAnio(DateTime fechaIngreso, DateTime fechaCorte)
        {
            return fechaIngreso.AddYears(1) <= fechaCorte.Date;
        }
    }
}
