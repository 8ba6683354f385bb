/*
 * Evaluates space-separated postfix arithmetic expressions and undoes simple ones. Calculate
 * pushes numbers and applies + - * / as they appear, with "@" for the single input number and "@n"
 * for the n-th entry of a value array. ReverseCalculate takes a result and walks the tokens
 * backwards, applying the inverse of each operator. Both methods share the _stack array and its
 * top index _sp, which each call resets.
 */
using System;
using System.Globalization;

namespace IconCtrl
{
    // Calculator class
    public class RPNCalculator
    {
        /// <summary>
        /// Sized to the tokens of each expression.
        /// </summary>
        double[] _stack;
        int _sp;

        public RPNCalculator()
        {
        // Four slots cover ReverseCalculate, which uses only slot 0; Calculate resizes the array
        // for each expression.
        _stack = new double[4];
        _sp = -1;
        }

        //convert operation
        public double Calculate(Object[] values, string value, string expr)
        {
            double symbol = 0;
            _sp = -1;
            // With no value array, the input number is pushed before any token, so "2 *" alone
            // doubles it: input "3" gives 6. The input is also kept as the "@" value.
            if (values == null)
            {
                if (String.IsNullOrEmpty(value))
                    return 0;
                _stack[++_sp] = double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
                symbol = _stack[0];
                if (String.IsNullOrEmpty(expr))
                    return symbol;
            }
            else
            {
                // With an array, the stack starts empty and "@" reads 0.
                if (String.IsNullOrEmpty(expr))
                    return 0;
            }
            // Tokens are split on single spaces; a doubled space makes an empty token that
            // Double.Parse rejects.
            string[] tokens = expr.Split(' ');
            // One slot more than the token count covers the preloaded input, and Array.Resize
            // copies existing items, so that input survives the resize.
            Array.Resize(ref _stack, tokens.Length + 1);
            for (int t = 0; t < tokens.Length; t++)
            {
                switch (tokens[t])
                {
                    // Pops the right operand and folds it into the left one beneath it, so "7 2 -"
                    // gives 5.
                    case "*":
                        {double i = _stack[_sp--];
                        _stack[_sp] *= i;}
                    break;
                    case "+":
                        {double i = _stack[_sp--];
                        _stack[_sp] += i;}
                    break;
                    case "-":
                        {double i = _stack[_sp--];
                        _stack[_sp] -= i;}
                    break;
                    case "/":
                        {double i = _stack[_sp--];
                        _stack[_sp] /= i;}
                    break;
                    default:
                        if (tokens[t] == "@")
                        {
                            _stack[++_sp] = symbol;
                        }
                        else if (tokens[t].StartsWith("@"))
                        {
                            int v = Int32.Parse(tokens[t].Substring(1));
                            // n is 1-based, and an n out of range pushes nothing.
                            if (v > 0 && v <= values.Length)
                            {
                                string value2 = (string)values[v - 1];
                                double num = 0;
                                if (!String.IsNullOrEmpty(value2))
                                    num = double.Parse(value2, CultureInfo.InvariantCulture.NumberFormat);
                                _stack[++_sp] = num;
                            }
                        }
                        else
                        {
                            _stack[++_sp] = Double.Parse(tokens[t], CultureInfo.InvariantCulture.NumberFormat);
                        }
                    break;
                }
            }
            // The top is returned even when operands remain beneath it. With "@ 2 *", for example,
            // the preloaded input still sits in slot 0.
            return _stack[_sp];
        }

        //convert back operation
        public double ReverseCalculate(Object[] values, string value, string expr)
        {
            // The value is what is undone, also when values feed the "@n" tokens.
            _sp = -1;
            if (String.IsNullOrEmpty(value))
                return 0;

            _stack[++_sp] = double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
            if (String.IsNullOrEmpty(expr))
                return _stack[_sp];

            string op = "";
            string[] tokens = expr.Split(' ');
            // Walking right to left, each operator is held until the operand to its left is
            // reached, and that operand undoes it. For "2 * 1 +", a value 7 becomes 7-1 = 6, then
            // 6/2 = 3. An operand with no operator pending changes nothing.
            for (int t = tokens.Length - 1; t >= 0; t--)
            {
                switch (tokens[t])
                {
                    case "*":
                    case "+":
                    case "-":
                    case "/":
                        op = tokens[t];
                        break;
                    default:
                        {
                            double num = 0;
                            if (tokens[t].StartsWith("@"))
                            {
                                int v = Int32.Parse(tokens[t].Substring(1));
                                if (v > 0 && v <= values.Length)
                                {
                                    string value2 = (string)values[v - 1];
                                    if (!String.IsNullOrEmpty(value2))
                                        num = Double.Parse(value2, CultureInfo.InvariantCulture.NumberFormat);
                                }
                            }
                            else
                            {
                                num =  Double.Parse(tokens[t], CultureInfo.InvariantCulture.NumberFormat);
                            }
                            ApplyReverseOp(num, op);
                            op = "";
                        }
                        break;
                }
            }

            return _stack[_sp];
        }

        /// <summary>
        /// Applies the inverse of op to the top in place: * divides, + subtracts, - adds and /
        /// multiplies. Any other op, including "", leaves the top unchanged.
        /// </summary>
        private void ApplyReverseOp(double value, string op)
        {
            double res = _stack[_sp];
            switch (op)
            {
                case "*":
                    _stack[_sp] = res / value;
                    break;
                case "+":
                    _stack[_sp] = res - value;
                    break;
                case "-":
                    _stack[_sp] = res + value;
                    break;
                case "/":
                    _stack[_sp] = res * value;
                break;
            }
        }
    }


}
