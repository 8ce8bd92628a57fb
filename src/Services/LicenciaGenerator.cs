/*
 * Turns a company name and an expiry date into a PRO key through
 * GeneradorLicenciaService.GenerarClavePro, formatting the date as yyyy-MM-dd. A test routine
 * generates a sample key, copies it to the clipboard and shows a confirmation box.
 */
using System;
using System.Windows;

namespace ROLPAGOS360.Services
{
    public static class LicenciaGenerator
    {
        public static string GenerarClave(string empresa, DateTime fechaExpiracion)
        {
            return GeneradorLicenciaService.GenerarClavePro(
                empresa,
                fechaExpiracion.ToString("yyyy-MM-dd")
            );
        }

        public static void ProbarGeneracion()
        {
            string empresa = "EMPRESA EJEMPLO (0000000000)";
            DateTime fecha = new DateTime(2026, 12, 31);

            string clave = GenerarClave(empresa, fecha);

            Clipboard.SetText(clave);

            MessageBox.Show(
                "Clave copiada al portapapeles ✔",
                "CLAVE PRO"
            );
        }
    }
}
