/*
 * Describes a company by its two names, RUC and address, and derives one name and a header from
 * them. Nombre prefers the trade name and falls back to the legal name. Writing Nombre always sets
 * the trade name, and it sets the legal name only while that is blank.
 */
using System;

namespace ROLPAGOS360.Models
{
    public class EmpresaModel
    {
        public int Id { get; set; }

        public string RazonSocial { get; set; } = "";
        public string NombreComercial { get; set; } = "";
        public string Ruc { get; set; } = "";
        public string Direccion { get; set; } = "";

        // Compatibilidad: código viejo usa Nombre
        public string Nombre
        {
            // A whitespace-only trade name counts as missing, so "  " falls back to the trimmed
            // RazonSocial.
            get => (NombreComercial ?? "").Trim() is { Length: > 0 } nc ? nc :
                   (RazonSocial ?? "").Trim();
            set
            {
                // Si me asignan Nombre, lo guardo en ambos para no perder
                var v = value ?? "";
                NombreComercial = v;
                // An existing legal name is kept, so assigning Nombre to a loaded company changes
                // only NombreComercial.
                if (string.IsNullOrWhiteSpace(RazonSocial)) RazonSocial = v;
            }
        }

        public bool Activo { get; set; } = true;

        public string DisplayHeader
        {
            get
            {
                // Header: "Nombre (RUC)"
                var n = Nombre;
                var ruc = (Ruc ?? "").Trim();
                // With a blank RUC the header is the name alone, without empty parentheses.
                return string.IsNullOrWhiteSpace(ruc) ? n : $"{n} ({ruc})";
            }
        }

        public override string ToString() => DisplayHeader;
    }
}
