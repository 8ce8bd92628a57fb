namespace ROLPAGOS360.ViewModels
{
    public class ConsultasViewModel : BaseViewModel
    {
    }
}
