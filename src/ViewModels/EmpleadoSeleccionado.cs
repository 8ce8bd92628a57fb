/*
 * Declares two empty internal classes with no members or behaviour.
 */
using ROLPAGOS360.Models;
using ROLPAGOS360.Data;



namespace ROLPAGOS360.ViewModels
{
    internal class Empleados
    {
    }

    internal class EmpleadoSeleccionado
    {
    }
}
