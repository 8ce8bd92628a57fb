namespace ROLPAGOS360.ViewModels
{
    public class PrestamosViewModel : BaseViewModel
    {
    }
}
