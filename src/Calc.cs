/*
 * Converts one bound number string through an arithmetic expression passed as the converter
 * parameter. A parameter containing "$" goes to the infix Calculator, and any other goes to the
 * postfix RPNCalculator. The result is returned as an invariant-culture string.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace IconCtrl
{
    public class Calc : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            double result;
            string expr = (String)parameter;
            if (expr.Contains("$"))
            {
                Calculator c = new Calculator();
                result = c.Calculate(null, (String)value, expr);
            }
            else
            {
                RPNCalculator c = new RPNCalculator();
                result = c.Calculate(null, (String)value, (string)parameter);
            }
            return result.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  CultureInfo culture)
        {
            // Undoing always uses the postfix reader and returns a double: with parameter "2 *", a
            // value "6" comes back as 3.
            RPNCalculator c = new RPNCalculator();
            double result = c.ReverseCalculate(null, (String)value, (string)parameter);
            return result;
        }
    }
}
