/*
 * Builds and reads PRO license keys of the form N360-PRO-payload.signature. The payload is a
 * Base64url-encoded JSON LicenciaModel, and the signature is an HMAC-SHA256 of that payload text.
 * Each license also carries an inner Firma: an HMAC over pipe-joined text built from its type,
 * company, expiry, active and permanent flags, and sorted modules, which LicenciaService
 * recomputes to check saved licenses. TryLeerClave checks the outer signature before decoding,
 * then completes the modules, checks the inner Firma, and finally checks the expiry date. All
 * hashing uses the single key constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Services
{
    public static class GeneradorLicenciaService
    {
        /// <summary>
        /// HMAC key used by FirmarTexto for both the outer key signature and the inner Firma;
        /// changing it makes every previously issued key and saved license fail signature checks.
        /// </summary>
        private const string LlavePrivada = "LLAVE-PRIVADA-PLACEHOLDER";

        // ============================================================
        // GENERA LICENCIA PRO
        // permanente = true  -> licencia sin fecha de vencimiento
        // permanente = false -> vence en 365 días
        // ============================================================
        public static string GenerarClave(string empresa, bool permanente, Dictionary<string, bool> modulos)
        {
            // A blank company falls back to a generic name. A permanent license gets a fixed
            // far-future expiry string so date parsing still succeeds; otherwise the expiry is
            // today plus one year.
            var licencia = new LicenciaModel
            {
                Tipo = "PRO",
                Empresa = string.IsNullOrWhiteSpace(empresa) ? "CLIENTE PRO" : empresa.Trim(),
                Expira = permanente ? "2099-12-31" : DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"),
                Activa = true,
                Permanente = permanente,
                TieneActualizaciones = false,
                Modulos = NormalizarModulosPro(modulos)
            };

            // Firma must be set after every other field, because GenerarFirma reads them; any
            // later change to a signed field would make ValidarFirma fail.
            licencia.Firma = GenerarFirma(licencia);

            string json = JsonSerializer.Serialize(licencia);
            string payloadBase64 = Base64UrlEncode(Encoding.UTF8.GetBytes(json));
            // The outer signature covers the encoded payload text exactly as it appears in the
            // key, so TryLeerClave can verify it before decoding anything.
            string firma = FirmarTexto(payloadBase64);

            return "N360-PRO-" + payloadBase64 + "." + firma;
        }
        // Compatibilidad con versiones anteriores de la app.
        // Genera una licencia PRO con fecha de vencimiento (un año si no se indica).
        public static string GenerarClavePro(string empresa, string expira)
        {
            // Unlike GenerarClave, it takes the expiry as given text without parsing it and always
            // grants the full module catalog; a blank expiry defaults to one year from today.
            var licencia = new LicenciaModel
            {
                Tipo = "PRO",
                Empresa = string.IsNullOrWhiteSpace(empresa) ? "CLIENTE PRO" : empresa.Trim(),
                Expira = string.IsNullOrWhiteSpace(expira) ? DateTime.Today.AddYears(1).ToString("yyyy-MM-dd") : expira.Trim(),
                Activa = true,
                Permanente = false,
                TieneActualizaciones = false,
                Modulos = CrearModulosTodo()
            };

            licencia.Firma = GenerarFirma(licencia);

            string json = JsonSerializer.Serialize(licencia);
            string payloadBase64 = Base64UrlEncode(Encoding.UTF8.GetBytes(json));
            string firma = FirmarTexto(payloadBase64);

            return "N360-PRO-" + payloadBase64 + "." + firma;
        }

        /// <summary>
        /// On any failure it returns false with a reason in mensaje and leaves licencia as an empty
        /// model. Any exception, such as malformed Base64 or JSON, is caught and reported as
        /// "Error: " plus its message.
        /// </summary>
        public static bool TryLeerClave(string clave, out LicenciaModel licencia, out string mensaje)
        {
            licencia = new LicenciaModel();
            mensaje = "";

            try
            {
                if (string.IsNullOrWhiteSpace(clave))
                {
                    mensaje = "Clave vacía.";
                    return false;
                }

                clave = clave.Trim();

                if (!clave.StartsWith("N360-PRO-"))
                {
                    mensaje = "Formato inválido.";
                    return false;
                }

                // Base64url text never contains '.', so a well-formed key splits into exactly two
                // parts; any other count is rejected.
                string[] partes = clave.Substring("N360-PRO-".Length).Split('.');
                if (partes.Length != 2)
                {
                    mensaje = "Clave incompleta.";
                    return false;
                }

                string payloadBase64 = partes[0];
                string firma = partes[1];

                // The signature is checked on the still-encoded payload, so altered payloads are
                // rejected before their JSON is parsed.
                string firmaCalculada = FirmarTexto(payloadBase64);
                if (!CompararSeguro(firma, firmaCalculada))
                {
                    mensaje = "Clave inválida.";
                    return false;
                }

                byte[] bytes = Base64UrlDecode(payloadBase64);
                string json = Encoding.UTF8.GetString(bytes);

                var leida = JsonSerializer.Deserialize<LicenciaModel>(json);

                if (leida == null)
                {
                    mensaje = "Error leyendo licencia.";
                    return false;
                }

                // Modules are completed before ValidarFirma runs, so the inner signature is
                // recomputed over the completed module set rather than the one that was decoded.
                CompletarModulos(leida);

                if (!ValidarFirma(leida))
                {
                    mensaje = "Firma inválida.";
                    return false;
                }

                // Permanent licenses skip the date check. Otherwise Expira is parsed with the
                // current culture, and the license stays valid through its whole expiry day,
                // because only dates strictly before today are rejected.
                if (!leida.Permanente)
                {
                    if (!DateTime.TryParse(leida.Expira, out DateTime fecha))
                    {
                        mensaje = "Fecha inválida.";
                        return false;
                    }

                    if (fecha.Date < DateTime.Today)
                    {
                        mensaje = "Licencia vencida.";
                        return false;
                    }
                }

                licencia = leida;
                mensaje = leida.Permanente ? "Licencia PRO permanente válida" : "Licencia PRO válida";
                return true;
            }
            catch (Exception ex)
            {
                mensaje = "Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// HMAC of the text from ConstruirTextoFirma; fields left out of that text, such as
        /// TieneActualizaciones and ClaveActivacion, do not affect the result.
        /// </summary>
        public static string GenerarFirma(LicenciaModel licencia)
        {
            return FirmarTexto(ConstruirTextoFirma(licencia));
        }

        /// <summary>
        /// Recomputes the signature from the license's current fields and compares it with the
        /// stored Firma. A null Firma is compared as empty, and an empty value never matches a
        /// 43-character HMAC.
        /// </summary>
        public static bool ValidarFirma(LicenciaModel licencia)
        {
            if (licencia == null)
                return false;

            string firmaCalculada = GenerarFirma(licencia);
            return CompararSeguro(licencia.Firma, firmaCalculada);
        }

        /// <summary>
        /// Modules are sorted by key so the text does not depend on dictionary order, and booleans
        /// format as True or False. Example: a DEMO license with modules {rol:true, empleados:true}
        /// yields DEMO|empresa|expira|True|False|empleados:True|rol:True.
        /// </summary>
        private static string ConstruirTextoFirma(LicenciaModel licencia)
        {
            string modulos = licencia.Modulos == null
                ? ""
                : string.Join("|", licencia.Modulos
                    .OrderBy(x => x.Key)
                    .Select(x => $"{x.Key}:{x.Value}"));

            return $"{licencia.Tipo}|{licencia.Empresa}|{licencia.Expira}|{licencia.Activa}|{licencia.Permanente}|{modulos}";
        }

        /// <summary>
        /// Changes the license in place. A null module map becomes empty, catalog keys that are
        /// missing are added with their catalog value, and for type PRO (compared
        /// case-insensitively) every key, including keys outside the catalog, is set to true.
        /// </summary>
        private static void CompletarModulos(LicenciaModel licencia)
        {
            if (licencia.Modulos == null)
                licencia.Modulos = new Dictionary<string, bool>();

            var todos = CrearModulosTodo();

            foreach (var item in todos)
            {
                if (!licencia.Modulos.ContainsKey(item.Key))
                    licencia.Modulos[item.Key] = item.Value;
            }

            if (string.Equals(licencia.Tipo, "PRO", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var key in new List<string>(licencia.Modulos.Keys))
                {
                    licencia.Modulos[key] = true;
                }
            }
        }

        /// <summary>
        /// Starts from the full all-true catalog and overlays the caller's entries. Omitted modules
        /// stay enabled, caller keys outside the catalog are added, and null input yields the full
        /// catalog.
        /// </summary>
        private static Dictionary<string, bool> NormalizarModulosPro(Dictionary<string, bool> modulos)
        {
            var resultado = CrearModulosTodo();

            if (modulos != null)
            {
                foreach (var item in modulos)
                {
                    resultado[item.Key] = item.Value;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Returns a new dictionary on each call, so callers can change it without affecting one
        /// another.
        /// </summary>
        private static Dictionary<string, bool> CrearModulosTodo()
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

        /// <summary>
        /// Returns the HMAC-SHA256 of the UTF-8 text as Base64url. The 32-byte hash encodes to 44
        /// characters with one '=', which leaves 43 once the padding is trimmed.
        /// </summary>
        private static string FirmarTexto(string texto)
        {
            byte[] key = Encoding.UTF8.GetBytes(LlavePrivada);
            byte[] data = Encoding.UTF8.GetBytes(texto);

            using var hmac = new HMACSHA256(key);
            byte[] hash = hmac.ComputeHash(data);

            return Base64UrlEncode(hash);
        }

        /// <summary>
        /// Null is treated as empty. Inputs of different byte lengths return false early, and
        /// equal-length inputs go to FixedTimeEquals, whose running time does not depend on where
        /// the bytes differ.
        /// </summary>
        private static bool CompararSeguro(string a, string b)
        {
            byte[] aBytes = Encoding.UTF8.GetBytes(a ?? "");
            byte[] bBytes = Encoding.UTF8.GetBytes(b ?? "");

            if (aBytes.Length != bBytes.Length)
                return false;

            return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
        }

        /// <summary>
        /// Standard Base64 with the padding removed and '+' and '/' replaced by '-' and '_'. The
        /// output never contains '.', which TryLeerClave relies on when it splits a key.
        /// </summary>
        private static string Base64UrlEncode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Reverses Base64UrlEncode by restoring '+' and '/' and re-adding padding based on the
        /// length mod 4: remainder 2 adds '==', remainder 3 adds '=', and remainder 0 adds nothing.
        /// Remainder 1 is left unchanged, so FromBase64String throws. Example: 43 characters leaves
        /// remainder 3 and gets one '=' to reach 44.
        /// </summary>
        private static byte[] Base64UrlDecode(string texto)
        {
            string s = texto.Replace('-', '+').Replace('_', '/');

            switch (s.Length % 4)
            {
                case 2:
                    s += "==";
                    break;
                case 3:
                    s += "=";
                    break;
            }

            return Convert.FromBase64String(s);
        }
    }
}
