/*
 * Holds an app-wide observable list of employees for UI binding and fills it with two sample
 * employees on the first Seed call.
 */
using System;
using System.Collections.ObjectModel;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Services
{
    public static class EmpleadoService
    {
        private static bool _seeded = false;

        public static ObservableCollection<EmpleadoModel> Empleados { get; } = new();

        public static void Seed()
        {
            // The flag turns repeated Seed calls into no-ops, so the samples are not added twice.
            if (_seeded) return;
            _seeded = true;

            // Hire dates are relative to today, so the samples always show two years and ten
            // months of seniority.
            Empleados.Add(new EmpleadoModel
            {
                Cedula = "0102030405",
                Nombres = "Juan Pérez",
                Cargo = "Administrador",
                Sueldo = 800m,
                FechaIngreso = DateTime.Today.AddYears(-2)
            });

            Empleados.Add(new EmpleadoModel
            {
                Cedula = "0912345678",
                Nombres = "María López",
                Cargo = "Contadora",
                Sueldo = 950m,
                FechaIngreso = DateTime.Today.AddMonths(-10)
            });
        }
    }
}
