/*
 * Evaluates an infix arithmetic expression with + - * / and parentheses, where "$" stands for a
 * single input number and "$n" for the n-th entry of a value array. Split cuts the text into
 * tokens, and Calculate walks them, pushing numbers onto one stack and operators onto another.
 * Process applies the pending operators at each ")" and once more at the end. The two stacks and
 * their top indexes are fields shared by these methods and reset on each Calculate call.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;

namespace IconCtrl {
    //-----------------------------------------------------------------------------
    // Calculator class
    public class Calculator
    {
        /// <summary>
        /// Operand and operator stacks, with top indexes _sp and _opsp, where -1 means empty.
        /// </summary>
        double[] _stack;
        string[] _opstack;
        int _sp;
        int _opsp;

        public double Calculate(Object[] values, string value, string expr)
        {
            // With no value array, the single input string is the "$" value, and an empty one
            // returns 0 at once. With an array, "$" stays 0.
            double symbol = 0;
            if (values == null)
            {
                if (String.IsNullOrEmpty(value))
                    return 0;
                symbol = double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
            }
            //initialize
            _sp = -1;
            _opsp = -1;
            List<string> tokens = Split(expr);
            // Each token pushes at most one value or operator.
            _stack = new double[tokens.Count];
            _opstack = new string[tokens.Count];
            for (int t = 0; t < tokens.Count; t++)
            {
                switch (tokens[t])
                {
                    case "(":
                        _opstack[++_opsp] = tokens[t];
                        break;
                    case ")":
                        Process();
                        break;
                    case "+":
                    case "-":
                    case "*":
                    case "/":
                        _opstack[++_opsp] = tokens[t];
                        break;
                    default:
                        if (tokens[t] == "$")
                        {
                            _stack[++_sp] = symbol;
                        }
                        else if (tokens[t].StartsWith("$"))
                        {
                            // A "$n" token is 1-based, and an n outside 1..values.Length pushes
                            // nothing.
                            int v = Int32.Parse(tokens[t].Substring(1));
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
                            // Any other token must parse as an invariant-culture number; a stray
                            // letter reaches Double.Parse and throws FormatException.
                            _stack[++_sp] = Double.Parse(tokens[t], CultureInfo.InvariantCulture.NumberFormat);
                        }
                        break;
                }
            }
            Process();

            return _stack[_sp];
        }
        
        /// <summary>
        /// Pops and applies operators newest first until the operator stack empties or a "(" is
        /// popped, which also discards that "(". Operators therefore group from the right without
        /// precedence: "2*3+4" is 2*(3+4) = 14, and "5-3-1" is 5-(3-1) = 3.
        /// </summary>
        private void Process()
        {
            while (_opsp >= 0)
            {
                string op = _opstack[_opsp--];
                switch (op)
                {
                    case "*":
                        // Each operator pops its right operand and folds it into the left operand
                        // beneath it.
                        double r = _stack[_sp--];
                        _stack[_sp] *= r;
                        break;
                    case "+":
                        double l = _stack[_sp--];
                        _stack[_sp] += l;
                        break;
                    case "-":
                        double m = _stack[_sp--];
                        _stack[_sp] -= m;
                        break;
                    case "/":
                        double n = _stack[_sp--];
                        _stack[_sp] /= n;
                        break;
                    case "(":
                        return;
                }
            }
        }

        /// <summary>
        /// Runs of digits and "." form numbers, and "$" starts a token that gathers the digits
        /// after it. Spaces and underscores are dropped, and every other character becomes its own
        /// token. So "$2*10" yields "$2", "*", "10", and "1_+_$" yields "1", "+", "$".
        /// </summary>
        private List<string> Split(string expr)
        {
            List<string> l = new List<string>();
            string num = "";
            for (int i = 0; i < expr.Length; i++)
            {
                Char ch = expr[i];
                // A "-" starts a number only at the start or after an operator or "(", so "5-3" and
                // "(5)-3" subtract and "5*-3" multiplies by -3.
                if (Char.IsDigit(ch) || ch == '.' || ((num == "") && ch == '-' && (l.Count == 0 || "(+-*/".Contains(l[l.Count - 1]))))
                {
                    num += ch;
                    continue;
                }
                else
                {
                    if (num != "")
                    {
                        l.Add(num);
                        num = "";
                    }
                    if (ch == '$')
                    {
                        num += ch;
                        continue;
                    }
                    switch (ch)
                    {
                        case ' ':
                        case '_':
                            continue;
                    }

                    l.Add(ch.ToString());
                }
            }
            if (num != "")
                l.Add(num);
            return l;
        }

        }

}
