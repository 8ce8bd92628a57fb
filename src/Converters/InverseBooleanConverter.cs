/*
 * WPF binding converter that flips a bool both ways; a non-bool value becomes true toward the view
 * and false coming back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ROLPAGOS360.Converters
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b ? !b : true;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b ? !b : false;
    }
}
