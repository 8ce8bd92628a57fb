namespace ROLPAGOS360.Models
{
    /// <summary>
    /// One worker's annual tax-return line; the numbered comments are the form's box numbers.
    /// </summary>
    public class RdepDetalleModel
    {
        // ----------------- Datos del trabajador -----------------
        public string TipoIdentificacion { get; set; } = "05";

        public string NumeroIdentificacion { get; set; } = "";

        public string ApellidosNombres { get; set; } = "";

        public string TipoTrabajador { get; set; } = "01";

        public int SistemaSalarioNeto { get; set; } = 1;

        // Discapacidad
        public bool TieneDiscapacidad { get; set; }

        public bool EsSustituto { get; set; }

        // ----------------- INGRESOS MATERIA GRAVADA -----------------
        // 101..103
        public decimal Sueldo { get; set; }
        public decimal HorasExtras { get; set; }
        public decimal DecimoTercero { get; set; }
        // 104..106
        public decimal DecimoCuarto { get; set; }
        /// <summary>
        /// Part of the taxed total below, alongside the other earnings.
        /// </summary>
        public decimal OtrosIngresos { get; set; }
        public decimal FondosReserva { get; set; }
        // 108..110
        public decimal Utilidades { get; set; }
        public decimal IngresosGravadosOtrosEmpleadores { get; set; }
        /// <summary>
        /// Not added to TotalIngresosGravadosEsteEmpleador.
        /// </summary>
        public decimal ImpuestoRentaAsumidoPorEsteEmpleador { get; set; }
        // Compensación Salario Digno
        public decimal CompensacionSalarioDigno { get; set; }

        // No gravados
        public decimal OtrosIngresosNoGravados { get; set; }
        /// <summary>
        /// Not-taxed amounts and IESS contributions are excluded from the taxed totals.
        /// </summary>
        public decimal AporteIessPersonal { get; set; }
        public decimal AporteIessOtrosEmpleadores { get; set; }

        // ----------------- GASTOS PERSONALES (desglose) -----------------

        public decimal GastosVivienda { get; set; }
        public decimal GastosSalud { get; set; }
        public decimal GastosEducacion { get; set; }
        public decimal GastosAlimentacion { get; set; }
        public decimal GastosVestimenta { get; set; }
        public decimal GastosTurismo { get; set; }

        /// <summary>
        /// Computed from the six categories, so it cannot drift from them.
        /// </summary>
        public decimal TotalGastosPersonales =>
            GastosVivienda + GastosSalud + GastosEducacion +
            GastosAlimentacion + GastosVestimenta + GastosTurismo;

        // ----------------- Exoneraciones -----------------
        public decimal ExoneracionDiscapacidad { get; set; }
        public decimal ExoneracionTerceraEdad { get; set; }

        // ----------------- Cálculo de renta -----------------
        public decimal BaseImponible { get; set; }
        public decimal ImpuestoRentaCausado { get; set; }
        public decimal RebajaGastosPersonales { get; set; }
        public decimal ImpuestoRentaDespuesRebaja { get; set; }

        // 111
        public decimal ImpuestoRetenidoAsumidoOtrosEmpleadores { get; set; }

        // 112
        public decimal ImpuestoAsumidoEsteEmpleador { get; set; }

        // 113 Impuesto Retenido
        public decimal RetencionRenta { get; set; }

        // ==========================================================
        //  CAMPOS CALCULADOS PARA EL F105 (cuadro de ingresos)
        // ==========================================================

        /// <summary>
        /// Total de ingresos GRAVADOS registrados con ESTE empleador
        /// (101..103, 104..106, 108..110, incluyendo Salario Digno).
        /// </summary>
        public decimal TotalIngresosGravadosEsteEmpleador
        {
            get
            {
                // Covers this employer only; income from other employers is kept separate in
                // IngresosGravadosOtrosEmpleadores.
                return Sueldo + HorasExtras + DecimoTercero +
                       DecimoCuarto + OtrosIngresos + FondosReserva +
                       Utilidades + CompensacionSalarioDigno;
            }
        }

        /// <summary>
        /// F105 - 2.01: Ingresos materia gravada para la determinación de la contribución.
        /// Coincide con lo gravado con ESTE empleador.
        /// </summary>
        public decimal IngresosMateriaGravadaContribucionEsteEmpleador
        {
            get
            {
                // Same value as the total above; kept as its own property for the form field.
                return TotalIngresosGravadosEsteEmpleador;
            }
        }

        /// <summary>
        /// F105 - 3.03: Ingresos materia gravada para la determinación de la contribución
        /// de OTROS EMPLEADORES (queda en 0 si no hay datos manuales).
        /// </summary>
        public decimal IngresosMateriaGravadaContribucionOtrosEmpleadores
        {
            get
            {
                // Comes from the manually entered amount, so it is 0 unless one was set.
                return IngresosGravadosOtrosEmpleadores;
            }
        }
    }
}
