/*
 * Evaluates an arithmetic expression string to a double with a recursive-descent parser. Evaluate
 * normalizes the text and hands it to a fresh Evaluator, whose methods share one cursor into the
 * string and call each other from lowest precedence (ParseExpr) to highest (ParsePrimary). Parse
 * throws if text is left after the top-level expression, so trailing characters are an error
 * rather than ignored.
 */
using System;
using System.Globalization;

namespace PrideVio.Handlers;

internal static class MathEvaluator
{
    public static double Evaluate(string expr)
    {
        // Spaces are removed, the multiplication and division signs and the full-width comma
        // become ASCII, and lowercasing lets "PI", "0X1F" and "1E3" parse.
        return new Evaluator(expr.Replace(" ", "").Replace("×", "*").Replace("÷", "/").Replace("，", ",").ToLowerInvariant()).Parse();
    }

    private class Evaluator
    {
        private readonly string _s;
        /// <summary>
        /// Cursor shared by every parse method; each consumes characters by advancing it.
        /// </summary>
        private int _i;

        public Evaluator(string s) { _s = s; _i = 0; }

        public double Parse()
        {
            var v = ParseExpr();
            if (_i < _s.Length)
                throw new InvalidOperationException($"예기치 않은 문자: '{_s[_i]}'");
            return v;
        }

        private double ParseExpr()
        {
            var v = ParseTerm();
            // Left-associative loop: "8-3-2" is (8-3)-2 = 3.
            while (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-'))
            {
                char op = _s[_i++];
                var r = ParseTerm();
                v = op == '+' ? v + r : v - r;
            }
            return v;
        }

        private double ParseTerm()
        {
            var v = ParsePower();
            while (_i < _s.Length && (_s[_i] == '*' || _s[_i] == '/' || _s[_i] == '%'))
            {
                char op = _s[_i++];
                var r = ParsePower();
                // Division by zero follows double rules and yields infinity or NaN instead of
                // throwing.
                v = op switch { '*' => v * r, '/' => v / r, _ => v % r };
            }
            return v;
        }

        private double ParsePower()
        {
            var v = ParseUnary();
            // Only one '^' per operand is taken, so "2^3^2" stops at the second '^' and Parse
            // throws; because unary minus is applied first, "-2^2" is (-2)^2 = 4.
            if (_i < _s.Length && _s[_i] == '^') { _i++; var r = ParseUnary(); return Math.Pow(v, r); }
            return v;
        }

        private double ParseUnary()
        {
            // The sign applies to a primary only, so "--2" throws on the second '-'.
            if (_i < _s.Length && _s[_i] == '-') { _i++; return -ParsePrimary(); }
            if (_i < _s.Length && _s[_i] == '+') { _i++; return ParsePrimary(); }
            return ParsePrimary();
        }

        private double ParsePrimary()
        {
            if (_i >= _s.Length) throw new InvalidOperationException("수식이 불완전합니다.");

            // hex: 0x...
            if (_i + 1 < _s.Length && _s[_i] == '0' && _s[_i + 1] == 'x')
            {
                _i += 2;
                int start = _i;
                while (_i < _s.Length && "0123456789abcdef".Contains(_s[_i])) _i++;
                // Hex digits are read as a 64-bit integer, so "0xff" gives 255.
                return Convert.ToInt64(_s[start.._i], 16);
            }

            // 숫자
            if (char.IsDigit(_s[_i]) || _s[_i] == '.')
            {
                // Digits and dots are collected together and checked by double.Parse, so "1.2.3"
                // throws a format error.
                int start = _i;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;

                // 지수: e or E 앞에 숫자가 있을 때만
                if (_i < _s.Length && _s[_i] == 'e')
                {
                    _i++;
                    // "1e-3" consumes the sign and the exponent digits, giving 0.001.
                    if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
                    while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                }
                return double.Parse(_s[start.._i], NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            // 괄호
            if (_s[_i] == '(')
            {
                _i++;
                var v = ParseExpr();
                // A missing ')' is accepted, so "(1+2" evaluates to 3.
                if (_i < _s.Length && _s[_i] == ')') _i++;
                return v;
            }

            // 함수 / 상수
            if (char.IsLetter(_s[_i]))
            {
                int start = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                var name = _s[start.._i];

                // 상수
                if (name == "pi") return Math.PI;
                if (name == "e") return Math.E;
                if (name == "inf") return double.PositiveInfinity;

                // 함수: name(args...)
                if (_i < _s.Length && _s[_i] == '(')
                {
                    _i++;
                    var arg = ParseExpr();
                    double? arg2 = null;
                    // At most two arguments are read; a further comma is left unconsumed and makes
                    // Parse fail.
                    if (_i < _s.Length && _s[_i] == ',')
                    {
                        _i++;
                        arg2 = ParseExpr();
                    }
                    if (_i < _s.Length && _s[_i] == ')') _i++;

                    // Trig functions work in degrees, so sin(30) is about 0.5; round uses banker's
                    // rounding, so round(2.5) is 2; log takes an optional base, with log(100)
                    // giving 2; min and max with a single argument return that argument.
                    return name switch
                    {
                        "sqrt" => Math.Sqrt(arg),
                        "abs" => Math.Abs(arg),
                        "ceil" => Math.Ceiling(arg),
                        "floor" => Math.Floor(arg),
                        "round" => arg2 is not null ? Math.Round(arg, (int)arg2) : Math.Round(arg),
                        "sin" => Math.Sin(arg * Math.PI / 180),
                        "cos" => Math.Cos(arg * Math.PI / 180),
                        "tan" => Math.Tan(arg * Math.PI / 180),
                        "asin" => Math.Asin(arg) * 180 / Math.PI,
                        "acos" => Math.Acos(arg) * 180 / Math.PI,
                        "atan" => Math.Atan(arg) * 180 / Math.PI,
                        "log" => arg2 is not null ? Math.Log(arg, (double)arg2) : Math.Log10(arg),
                        "log2" => Math.Log2(arg),
                        "ln" => Math.Log(arg),
                        "exp" => Math.Exp(arg),
                        "pow" => arg2 is not null ? Math.Pow(arg, (double)arg2) : throw new InvalidOperationException("pow(x,y) 형식으로 사용하세요."),
                        "min" => arg2 is not null ? Math.Min(arg, (double)arg2) : arg,
                        "max" => arg2 is not null ? Math.Max(arg, (double)arg2) : arg,
                        _ => throw new InvalidOperationException("알 수 없는 함수: " + name + "()"),
                    };
                }

                throw new InvalidOperationException("알 수 없는 식별자: " + name);
            }

            throw new InvalidOperationException($"예기치 않은 문자: '{_s[_i]}'");
        }
    }
}
