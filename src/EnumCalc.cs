/*
 * Shows an element only when the bound string equals the converter parameter exactly, case
 * included, and collapses it otherwise; converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace IconCtrl
{
    public class EnumCalc : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            // Both sides are cast to string, so a bound value of another type throws
            // InvalidCastException.
            String intvalue = (String)parameter;
            if (intvalue == (String)value)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
