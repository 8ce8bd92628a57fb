/*
 * Keeps the application's current license in a static property and saves it as indented JSON in
 * the machine-wide application data folder. Inicializar must run first: it loads the saved file
 * and checks its signature, falls back to a fresh 30-day DEMO license when the file is missing,
 * unreadable or fails the check, and then saves the result back. Queries such as EsPro and
 * ModuloHabilitado go through LicenciaValida, which re-checks the signature and expiry on every
 * call. ActivarConClave reads a key through GeneradorLicenciaService, normalizes the license,
 * saves it and makes it current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Services
{
    public static class LicenciaService
    {
        /// <summary>
        /// Placed under CommonApplicationData, so one license file is shared by every user on the
        /// machine.
        /// </summary>
        private static readonly string CarpetaLicencia =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Nomina360Pro"
            );

        private static readonly string RutaLicencia =
            Path.Combine(CarpetaLicencia, "licencia.json");

        /// <summary>
        /// Holds a default model until Inicializar, GuardarLicencia or VolverADemo replaces it; the
        /// private setter limits assignment to this class.
        /// </summary>
        public static LicenciaModel LicenciaActual { get; private set; } = new LicenciaModel();

        public static void Inicializar()
        {
            try
            {
                if (!Directory.Exists(CarpetaLicencia))
                    Directory.CreateDirectory(CarpetaLicencia);

                if (!File.Exists(RutaLicencia))
                {
                    LicenciaActual = CrearLicenciaDemo();
                    GuardarLicencia(LicenciaActual);
                    return;
                }

                string json = File.ReadAllText(RutaLicencia);

                var lic = JsonSerializer.Deserialize<LicenciaModel>(json);

                // A file whose Firma does not match its fields, for example one edited by hand, is
                // discarded and replaced by a new DEMO, and the previous license is overwritten.
                if (lic == null || !GeneradorLicenciaService.ValidarFirma(lic))
                {
                    LicenciaActual = CrearLicenciaDemo();
                    GuardarLicencia(LicenciaActual);
                    return;
                }

                // Normalization changes modules and re-signs, and the result is saved back so the
                // file matches the normalized license.
                NormalizarLicencia(lic);

                LicenciaActual = lic;
                GuardarLicencia(LicenciaActual);
            }
            catch
            {
                // Any failure while reading, parsing or validating the file ends in a fresh DEMO;
                // an exception thrown by GuardarLicencia inside this block is not caught.
                LicenciaActual = CrearLicenciaDemo();
                GuardarLicencia(LicenciaActual);
            }
        }

        /// <summary>
        /// Checks run in this order: null, inactive, bad signature. Permanent licenses then pass
        /// without a date check; others need an Expira that parses with the current culture and is
        /// today or later.
        /// </summary>
        public static bool LicenciaValida()
        {
            if (LicenciaActual == null)
                return false;

            if (!LicenciaActual.Activa)
                return false;

            if (!GeneradorLicenciaService.ValidarFirma(LicenciaActual))
                return false;

            if (LicenciaActual.Permanente)
                return true;

            if (!DateTime.TryParse(LicenciaActual.Expira, out DateTime fecha))
                return false;

            return fecha.Date >= DateTime.Today;
        }

        /// <summary>
        /// Both type checks require LicenciaValida first and compare Tipo case-insensitively, so an
        /// expired license is reported as neither DEMO nor PRO.
        /// </summary>
        public static bool EsDemoVigente()
        {
            return LicenciaValida() &&
                   string.Equals(LicenciaActual.Tipo, "DEMO", StringComparison.OrdinalIgnoreCase);
        }

        public static bool EsPro()
        {
            return LicenciaValida() &&
                   string.Equals(LicenciaActual.Tipo, "PRO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The name is converted to the catalog key form before lookup; for example,
        /// "Registro_Contable" is lowercased and stripped of the underscore to give
        /// "registrocontable". Unknown names or a null module map return false.
        /// </summary>
        public static bool ModuloHabilitado(string nombreModulo)
        {
            if (!LicenciaValida())
                return false;

            string key = NormalizarKey(nombreModulo);

            if (LicenciaActual.Modulos == null)
                return false;

            return LicenciaActual.Modulos.TryGetValue(key, out bool activo) && activo;
        }

        /// <summary>
        /// On failure, mensaje keeps the message from TryLeerClave. On success, the trimmed key is
        /// stored on the license, NormalizarLicencia applies the PRO catalog and re-signs, and
        /// GuardarLicencia writes the license and makes it current.
        /// </summary>
        public static bool ActivarConClave(string clave, out string mensaje)
        {
            if (!GeneradorLicenciaService.TryLeerClave(clave, out LicenciaModel lic, out mensaje))
                return false;

            lic.ClaveActivacion = clave.Trim();

            NormalizarLicencia(lic);
            GuardarLicencia(lic);

            mensaje = lic.Permanente
                ? "Licencia PRO permanente activada para " + lic.Empresa
                : "Licencia PRO activada para " + lic.Empresa + " hasta " + lic.Expira;

            return true;
        }

        /// <summary>
        /// Re-signs before writing, so field changes made by callers stay consistent with Firma.
        /// The in-memory license is replaced only after the file write succeeds, so a write
        /// exception leaves LicenciaActual unchanged.
        /// </summary>
        public static void GuardarLicencia(LicenciaModel licencia)
        {
            if (!Directory.Exists(CarpetaLicencia))
                Directory.CreateDirectory(CarpetaLicencia);

            licencia.Firma = GeneradorLicenciaService.GenerarFirma(licencia);

            string json = JsonSerializer.Serialize(
                licencia,
                new JsonSerializerOptions { WriteIndented = true }
            );

            File.WriteAllText(RutaLicencia, json);

            LicenciaActual = licencia;
        }

        public static void VolverADemo()
        {
            LicenciaActual = CrearLicenciaDemo();
            GuardarLicencia(LicenciaActual);
        }

        public static string ObtenerRutaLicencia()
        {
            return RutaLicencia;
        }

        /// <summary>
        /// A DEMO license runs for 30 days from today. It is signed here and signed again when
        /// GuardarLicencia writes it.
        /// </summary>
        private static LicenciaModel CrearLicenciaDemo()
        {
            var lic = new LicenciaModel
            {
                Tipo = "DEMO",
                Empresa = "DEMO NÓMINA 360",
                Expira = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"),
                Activa = true,
                Permanente = false,
                TieneActualizaciones = false,
                Modulos = CrearModulosDemo()
            };

            lic.Firma = GeneradorLicenciaService.GenerarFirma(lic);

            return lic;
        }

        /// <summary>
        /// Overwrites each catalog key with the catalog value for the license's type and keeps any
        /// extra keys. It forces Activa to true, so a saved inactive license is reactivated, and
        /// fills a blank PRO expiry. It re-signs last because every earlier step changes signed
        /// fields.
        /// </summary>
        private static void NormalizarLicencia(LicenciaModel licencia)
        {
            if (licencia.Modulos == null)
                licencia.Modulos = new Dictionary<string, bool>();

            bool esPro = string.Equals(licencia.Tipo, "PRO", StringComparison.OrdinalIgnoreCase);

            var catalogo = esPro ? CrearModulosPro() : CrearModulosDemo();

            foreach (var item in catalogo)
            {
                licencia.Modulos[item.Key] = item.Value;
            }

            licencia.Activa = true;

            if (esPro && string.IsNullOrWhiteSpace(licencia.Expira))
            {
                licencia.Expira = licencia.Permanente
                    ? "2099-12-31"
                    : DateTime.Today.AddYears(1).ToString("yyyy-MM-dd");
            }

            licencia.Firma = GeneradorLicenciaService.GenerarFirma(licencia);
        }

        private static string NormalizarKey(string nombreModulo)
        {
            return (nombreModulo ?? "")
                .ToLower()
                .Replace(" ", "")
                .Replace("_", "")
                .Replace("-", "");
        }

        /// <summary>
        /// Has the same entries as CrearModulosPro; editing one list affects only DEMO or only PRO
        /// licenses once they are normalized.
        /// </summary>
        private static Dictionary<string, bool> CrearModulosDemo()
        {
            return new Dictionary<string, bool>
            {
                ["empleados"] = true,
                ["rubros"] = true,
                ["rol"] = true,
                ["provisiones"] = true,
                ["individuales"] = true,
                ["registrocontable"] = true,
                ["impuestorenta"] = true,
                ["calculoimpuestorenta"] = true,
                ["gastospersonales"] = true,
                ["rdep"] = true,
                ["prestamos"] = true,
                ["controlhoras"] = true
            };
        }

        private static Dictionary<string, bool> CrearModulosPro()
        {
            return new Dictionary<string, bool>
            {
                ["empleados"] = true,
                ["rubros"] = true,
                ["rol"] = true,
                ["provisiones"] = true,
                ["individuales"] = true,
                ["registrocontable"] = true,
                ["impuestorenta"] = true,
                ["calculoimpuestorenta"] = true,
                ["gastospersonales"] = true,
                ["rdep"] = true,
                ["prestamos"] = true,
                ["controlhoras"] = true
            };
        }
    }
}
