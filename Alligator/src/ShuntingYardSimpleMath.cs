using System;
using System.Collections.Generic;
using System.Globalization;

namespace Alligator
{
    /// <summary>
    /// Evaluates the infix tokens that PredictionNew.SY_Prepare emits: numbers (signed ones
    /// included), + - * / % ^, "a r b" (a-th root of b), "a g b" (logarithm of b to base a),
    /// "a l b" (natural logarithm of b) and parentheses. A "-" or "+" at the start, after an
    /// operator or after "(" is a sign. Empty tokens are skipped; any other token throws.
    /// </summary>
    public class ShuntingYardSimpleMath
    {
        private static int Precedence(string op)
        {
            switch (op)
            {
                case "+": case "-": return 1;
                case "*": case "/": case "%": return 2;
                case "neg": return 3;
                case "^": return 4;
                default: return 5; // r g l
            }
        }

        private static bool IsBinary(string t)
        {
            return t == "+" || t == "-" || t == "*" || t == "/" || t == "%" || t == "^" || t == "r" || t == "g" || t == "l";
        }

        /// <summary>
        /// Numbers come from the formula text and from values the engine writes into it with the
        /// current culture, so both the current and the invariant decimal separator are read.
        /// </summary>
        private static bool TryNumber(string t, out double v)
        {
            return Double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v)
                || Double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        public double Execute(List<string> tokens, object tag)
        {
            List<string> output = new List<string>();
            Stack<string> ops = new Stack<string>();
            bool expectOperand = true;
            foreach (string raw in tokens)
            {
                string t = raw.Trim();
                if (t.Length == 0) continue;
                double v;
                if (TryNumber(t, out v))
                {
                    output.Add(t);
                    expectOperand = false;
                }
                else if (t == "(")
                {
                    ops.Push(t);
                    expectOperand = true;
                }
                else if (t == ")")
                {
                    while (ops.Count > 0 && ops.Peek() != "(")
                        output.Add(ops.Pop());
                    if (ops.Count == 0) throw new FormatException("unbalanced ')'");
                    ops.Pop();
                    expectOperand = false;
                }
                else if (expectOperand && (t == "-" || t == "+"))
                {
                    if (t == "-") ops.Push("neg");
                }
                else if (IsBinary(t))
                {
                    bool right = t == "^" || t == "r" || t == "g" || t == "l";
                    while (ops.Count > 0 && ops.Peek() != "(" &&
                        (Precedence(ops.Peek()) > Precedence(t) || (!right && Precedence(ops.Peek()) == Precedence(t))))
                        output.Add(ops.Pop());
                    ops.Push(t);
                    expectOperand = true;
                }
                else
                    throw new FormatException("unknown token '" + t + "'");
            }
            while (ops.Count > 0)
            {
                string op = ops.Pop();
                if (op == "(") throw new FormatException("unbalanced '('");
                output.Add(op);
            }

            Stack<double> stack = new Stack<double>();
            foreach (string t in output)
            {
                double v;
                if (TryNumber(t, out v))
                {
                    stack.Push(v);
                    continue;
                }
                if (t == "neg")
                {
                    stack.Push(-stack.Pop());
                    continue;
                }
                double b = stack.Pop();
                double a = stack.Pop();
                switch (t)
                {
                    case "+": stack.Push(a + b); break;
                    case "-": stack.Push(a - b); break;
                    case "*": stack.Push(a * b); break;
                    case "/": stack.Push(a / b); break;
                    case "%": stack.Push(a % b); break;
                    case "^": stack.Push(Math.Pow(a, b)); break;
                    case "r": stack.Push(Math.Pow(b, 1 / a)); break;
                    case "g": stack.Push(Math.Log(b) / Math.Log(a)); break;
                    case "l": stack.Push(Math.Log(b)); break;
                }
            }
            if (stack.Count != 1) throw new FormatException("incomplete expression");
            return stack.Pop();
        }
    }
}
