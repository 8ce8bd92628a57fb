using System;
using System.Collections.Generic;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    public class ExportDialogViewModel : BaseViewModel
    {
        public Action? CloseAction { get; set; }

        public ExportDialogViewModel()
        {
        }

        public ExportDialogViewModel(EmpleadoModel empleado, string periodo, List<IndividualesViewModel.RolIndividualItem> items,
            decimal totalIngresos, decimal totalEgresos, decimal netoAPagar)
        {
        }

        public static ExportDialogViewModel CreateRegistroContable(string periodo, string tipo, List<AsientoContableModel> asientos)
        {
            return new ExportDialogViewModel();
        }
    }
}
