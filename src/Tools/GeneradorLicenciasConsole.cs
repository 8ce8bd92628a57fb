/*
 * Builds a sample map of module permissions and passes it, with a fixed company name and the
 * permanent flag, to GenerarClave. It then prints the returned key under a fixed header on the
 * console. Nothing is returned or stored.
 */
using System;
using System.Collections.Generic;
using ROLPAGOS360.Services;

namespace ROLPAGOS360.Tools
{
    public static class GeneradorLicenciasConsole
    {
        public static void ProbarGeneracion()
        {
            // True = permitido, False = bloqueado
            var modulos = new Dictionary<string, bool>
            {
                ["empleados"] = true,
                ["rubros"] = true,
                ["rol"] = true,
                ["provisiones"] = true,
                ["individuales"] = true,
                ["registrocontable"] = true,
                ["impuestorenta"] = true,
                ["calculoimpuestorenta"] = true,
                ["gastospersonales"] = false,
                ["rdep"] = true,
                ["prestamos"] = true,
                ["controlhoras"] = true
            };

            // The map is passed as is, so its twelve keys and their flags are exactly what the
            // generator receives.
            string clave = GeneradorLicenciaService.GenerarClave(
                empresa: "CLIENTE PRUEBA",
                permanente: true,
                modulos: modulos
            );

            Console.WriteLine("====================================");
            Console.WriteLine(" LICENCIA GENERADA - NÓMINA 360 PRO ");
            Console.WriteLine("====================================");
            Console.WriteLine();
            // These header lines are literals, not read from the call's arguments, so they must be
            // edited along with it to stay consistent.
            Console.WriteLine("Empresa: CLIENTE PRUEBA");
            Console.WriteLine("Tipo: PRO PERMANENTE");
            Console.WriteLine("Actualizaciones: NO");
            Console.WriteLine();
            Console.WriteLine("CLAVE:");
            Console.WriteLine(clave);
            Console.WriteLine();
        }
    }
}
