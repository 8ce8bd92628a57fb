/*
 * Carries license data: type, company, expiry text, activation key, signature and flags. Module
 * access is kept as a name-to-flag map, and it starts with all twelve listed modules enabled. Tipo
 * starts as "DEMO" and Activa starts as true.
 */
using System.Collections.Generic;

namespace ROLPAGOS360.Models
{
    public class LicenciaModel
    {
        public string Tipo { get; set; } = "DEMO";
        public string Empresa { get; set; } = "";
        public string Expira { get; set; } = "";
        public bool Activa { get; set; } = true;
        public string ClaveActivacion { get; set; } = "";
        public string Firma { get; set; } = "";
        public bool Permanente { get; set; }
        public bool TieneActualizaciones { get; set; }
        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, and reading an unlisted key
        /// through the indexer throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, bool> Modulos { get; set; } = new()
        {
            { "empleados", true },
            { "rubros", true },
            { "rol", true },
            { "provisiones", true },
            { "individuales", true },
            { "registrocontable", true },
            { "impuestorenta", true },
            { "calculoimpuestorenta", true },
            { "gastospersonales", true },
            { "rdep", true },
            { "prestamos", true },
            { "controlhoras", true },
        };
    }
}
