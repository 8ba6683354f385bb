/*
 * Evaluates the converter parameter as an expression over several bound strings, picked out
 * 1-based as "$n" for the infix Calculator or "@n" for the postfix RPNCalculator. Unlike Calc, it
 * returns a double and passes an empty single value, so a bare "$" or "@" reads 0.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace IconCtrl
{
    public class MCalc : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
                              CultureInfo culture)
        {
            // A first value that is not a string yields 0.0 without evaluating.
            if (!(values[0] is string))
                return 0.0;

            string expr = (String)parameter;
            if (expr.Contains("$"))
            {
                Calculator c = new Calculator();
                return c.Calculate(values, "", expr);
            }
            else
            {
                RPNCalculator c = new RPNCalculator();
                return c.Calculate(values, "", (string)parameter);
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
