/*
 * Keeps an in-memory observable list of payroll items and seeds it with a fixed bonus and a
 * percentage IESS deduction. Seed does nothing if the list already contains any item.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Services
{
    public static class RubroService
    {
        public static ObservableCollection<RubroModel> Rubros { get; } = new();

        public static void Seed()
        {
            if (Rubros.Any()) return;

            Rubros.Add(new RubroModel { Id = 1, Nombre = "Bono fijo", Tipo = "Ingreso", Valor = 50m, EsPorcentaje = false, Activo = true });
            Rubros.Add(new RubroModel { Id = 2, Nombre = "IESS (personal)", Tipo = "Descuento", Valor = 9.45m, EsPorcentaje = true, Activo = true });
        }
    }
}
