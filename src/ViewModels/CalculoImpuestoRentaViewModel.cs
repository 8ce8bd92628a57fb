using System;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    public class CalculoImpuestoRentaViewModel : BaseViewModel
    {
        public Action<EmpleadoModel, int, decimal>? OnGuardarRubroImpuestoRenta { get; set; }
    }
}
