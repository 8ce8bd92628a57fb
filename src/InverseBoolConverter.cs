/*
 * Inverts a boolean for WPF bindings, and when the target type is Visibility maps true to
 * Collapsed and false to Visible. Input that is not a bool counts as false, so null converts to
 * true or Visible; ConvertBack reverses both forms.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ROLPAGOS360
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool valor = value is bool b && b;

            if (targetType == typeof(Visibility))
                return valor ? Visibility.Collapsed : Visibility.Visible;

            return !valor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibilidad)
                return visibilidad != Visibility.Visible;

            if (value is bool b)
                return !b;

            return false;
        }
    }
}
