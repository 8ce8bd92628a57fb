using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ROLPAGOS360.ViewModels;

/// <summary>
/// Base for view models. IsBusy and ErrorMessage raise PropertyChanged only when the value actually
/// changes, so repeated assignments of the same value cause no UI refresh.
/// </summary>
public class BaseViewModel : INotifyPropertyChanged
{
    private bool _isBusy;
    private string _errorMessage = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Style for the first parse of a typed number: a thousands separator counts only beside a
    /// decimal one, so a lone "." or "," is left as a decimal point, "9.45" never becoming 945.
    /// </summary>
    protected static NumberStyles EstiloNumero(string? texto)
        => (texto ?? "").Contains('.') && (texto ?? "").Contains(',') ? NumberStyles.Any : NumberStyles.Any & ~NumberStyles.AllowThousands;

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                OnPropertyChanged();
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value;
                OnPropertyChanged();
            }
        }
    }
}
