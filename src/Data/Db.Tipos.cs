/*
 * Property-only data shapes nested in the static Db class. They hold an accounting line, a
 * discount line, per-company account settings, an income-tax result and a system user. None has
 * behavior, and every string property starts as an empty string, so readers never get null from a
 * fresh instance.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Data.Sqlite;
using ROLPAGOS360.Models;
using ClosedXML.Excel;

namespace ROLPAGOS360.Data
{
    public static partial class Db
    {
        private partial class RolItemAsiento
        {
            public string Rubro { get; set; } = "";
            public string Cuenta { get; set; } = "";
            public string NombreCuenta { get; set; } = "";
            public bool EsIngreso { get; set; }
        }

        /// <summary>
        /// Same label and account fields as RolItemAsiento, with Monto holding the amount instead
        /// of a direction flag.
        /// </summary>
        private class DescuentoItem
        {
            public string Rubro { get; set; } = "";
            public string Cuenta { get; set; } = "";
            public string NombreCuenta { get; set; } = "";
            public decimal Monto { get; set; }
        }

        /// <summary>
        /// One row per company holds three account code and name pairs for payable salaries,
        /// employer contribution expense and employer contribution payable.
        /// </summary>
        private class ConfigContableEmpresaRow
        {
            public int EmpresaId { get; set; }
            public string CuentaSueldosPorPagar { get; set; } = "";
            public string NombreSueldosPorPagar { get; set; } = "";
            public string CuentaGastoAportePatronal { get; set; } = "";
            public string NombreGastoAportePatronal { get; set; } = "";
            public string CuentaAportePatronalPorPagar { get; set; } = "";
            public string NombreAportePatronalPorPagar { get; set; } = "";
        }

        /// <summary>
        /// BaseImponible, ImpuestoCausado, RebajaAplicada and ImpuestoAPagar are among the names
        /// RdepService.GetDecimal looks up, so renaming them changes what that lookup finds when
        /// handed this type.
        /// </summary>
        public class ImpuestoRentaResultado
        {
            public int Anio { get; set; }
            public decimal SueldoAnual { get; set; }
            public decimal GastosPersonalesTotal { get; set; }
            public int CargasFamiliares { get; set; }
            public decimal BaseImponible { get; set; }
            public decimal ImpuestoCausado { get; set; }
            public decimal RebajaAplicada { get; set; }
            public decimal ImpuestoAPagar { get; set; }
            public string CodigoTrabajador { get; set; } = "";
            public string TramoUsado { get; set; } = "";
        }

        public class UsuarioSistema
        {
            public int Id { get; set; }
            public string Usuario { get; set; } = "";
            public string Contrasena { get; set; } = "";
            public string Rol { get; set; } = "";
            /// <summary>
            /// A null EmpresaId means the user row carries no company id.
            /// </summary>
            public int? EmpresaId { get; set; }
            public bool Activo { get; set; }
        }
    }
}
