using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Syvatec.Forms.Parser
{
    /// <summary>
    /// Split-and-merge expression evaluator. The text is split into operands (numbers, groups in
    /// parentheses, function calls, variables) and the operators between them, up to a stop
    /// character; the list is then merged, * and / before + and -, left to right.
    /// Operands are numbers, logic flags or series (a Tuple of values keyed by Hash); between two
    /// series an operator works key by key (keys found in both), between a series and a single
    /// value it is applied to every entry, as the functions of this folder do.
    /// Errors in the text (unknown name, unbalanced parenthesis, missing operand) throw an
    /// ArgumentException.
    /// </summary>
    public static class Parser
    {
        /// <summary>
        /// The value of an expression or of a part of it: a number (Value), a logic flag (Logic,
        /// Value NaN), or a series (Tuple) whose entries carry the key (Hash) of their row. A
        /// value type, so FirstOrDefault on a series that lacks a key gives an entry with no
        /// Logic and no Hash.
        /// </summary>
        public struct Result : IComparable<Result>
        {
            public double Value { get; set; }
            public bool? Logic { get; set; }
            public int? Hash { get; set; }
            public List<Result> Tuple { get; set; }

            public Result(double value)
            {
                Value = value;
                Logic = null;
                Hash = null;
                Tuple = null;
            }

            /// <summary>
            /// Compares the numbers; throws when either side is not a number (a logic flag, a
            /// series or NaN), which the comparison functions read as false.
            /// </summary>
            public int CompareTo(Result other)
            {
                if (Tuple != null || other.Tuple != null || double.IsNaN(Value) || double.IsNaN(other.Value))
                    throw new InvalidOperationException("Only numbers can be compared");
                return Value.CompareTo(other.Value);
            }
        }

        /// <summary>
        /// Evaluates a whole expression. custom holds the caller's own names (series, variables or
        /// functions); they are looked up before the built-in functions.
        /// </summary>
        public static Result Calculate(string expression, Dictionary<string, ParserFunction> custom = null)
        {
            if (string.IsNullOrWhiteSpace(expression))
                throw new ArgumentException("Empty expression");
            int from = 0;
            return LoadAndCalculate(expression, ref from, Constants.END_LINE_ARRAY, custom);
        }

        public static Result LoadAndCalculate(string data, ref int from, char[] to, Dictionary<string, ParserFunction> custom)
        {
            bool isLastArg = false;
            return LoadAndCalculate(data, ref from, to, custom, ref isLastArg);
        }

        /// <summary>
        /// Evaluates data from position from up to the first character of to found outside
        /// parentheses (or the end of the text), and leaves from on that character. isLastArg
        /// tells whether it was the closing parenthesis (or the end), i.e. no argument follows.
        /// </summary>
        public static Result LoadAndCalculate(string data, ref int from, char[] to, Dictionary<string, ParserFunction> custom, ref bool isLastArg)
        {
            var items = new List<Result>();
            var actions = new List<char>();
            while (true)
            {
                items.Add(LoadItem(data, ref from, custom));
                SkipSpaces(data, ref from);
                if (from >= data.Length)
                {
                    isLastArg = true;
                    break;
                }
                char ch = data[from];
                if (Array.IndexOf(to, ch) >= 0)
                {
                    isLastArg = ch == Constants.END_ARG;
                    break;
                }
                if (Priority(ch) == 0)
                    throw new ArgumentException($"Unexpected '{ch}' at position {from} in \"{data}\"");
                actions.Add(ch);
                from++;
            }

            // Merge: the pairs joined by * and / first, then those joined by + and -.
            for (int priority = 2; priority > 0; priority--)
            {
                for (int i = 0; i < actions.Count;)
                {
                    if (Priority(actions[i]) != priority)
                    {
                        i++;
                        continue;
                    }
                    items[i] = Apply(items[i], items[i + 1], actions[i]);
                    items.RemoveAt(i + 1);
                    actions.RemoveAt(i);
                }
            }
            return items[0];
        }

        /// <summary>
        /// Reads one operand: a signed operand, a group in parentheses, a number, a function call
        /// Name(...), a variable from custom, or true/false.
        /// </summary>
        private static Result LoadItem(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            SkipSpaces(data, ref from);
            if (from >= data.Length)
                throw new ArgumentException($"Missing operand at the end of \"{data}\"");
            char ch = data[from];
            if (ch == '-' || ch == '+')
            {
                from++;
                Result item = LoadItem(data, ref from, custom);
                return ch == '-' ? Apply(new Result(0), item, '-') : item;
            }
            if (ch == Constants.START_ARG)
            {
                int end = ClosingArg(data, from);
                from++;
                Result group = LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);
                from = end + 1;
                return group;
            }

            int start = from;
            while (from < data.Length && (char.IsLetterOrDigit(data[from]) || data[from] == '_' || data[from] == '.' || data[from] == '~'))
                from++;
            string token = data.Substring(start, from - start);
            if (token.Length == 0)
                throw new ArgumentException($"Unexpected '{ch}' at position {start} in \"{data}\"");
            if (char.IsDigit(token[0]) || token[0] == '.')
            {
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    throw new ArgumentException($"Invalid number \"{token}\" in \"{data}\"");
                return new Result(number);
            }

            int nameEnd = from;
            SkipSpaces(data, ref from);
            if (from < data.Length && data[from] == Constants.START_ARG)
            {
                ParserFunction function = ParserFunction.GetFunction(token, custom);
                if (function == null)
                    throw new ArgumentException($"Unknown function \"{token}\" in \"{data}\"");
                int end = ClosingArg(data, from);
                from++;
                Result value = function.GetValue(data, ref from, custom);
                // A function stops on its closing parenthesis or steps past it; text still left
                // before it is an argument too many.
                SkipSpaces(data, ref from);
                if (from < end)
                    throw new ArgumentException($"Too many arguments for \"{token}\" in \"{data}\"");
                from = end + 1;
                return value;
            }

            from = nameEnd;
            if (string.Equals(token, Constants.TRUE, StringComparison.OrdinalIgnoreCase))
                return new Result(double.NaN) { Logic = true };
            if (string.Equals(token, Constants.FALSE, StringComparison.OrdinalIgnoreCase))
                return new Result(double.NaN) { Logic = false };
            if (custom != null && custom.TryGetValue(token, out ParserFunction variable))
                return variable.GetValue(data, ref from, custom);
            throw new ArgumentException($"Unknown variable \"{token}\" in \"{data}\"");
        }

        /// <summary>
        /// Applies an operator: key by key between two series (keys in both), to each entry
        /// between a series and a single value, plainly between two numbers.
        /// </summary>
        private static Result Apply(Result a, Result b, char action)
        {
            Func<double, double, double> op;
            switch (action)
            {
                case '+': op = (x, y) => x + y; break;
                case '-': op = (x, y) => x - y; break;
                case '*': op = (x, y) => x * y; break;
                default: op = (x, y) => x / y; break;
            }
            if (a.Tuple != null)
            {
                if (b.Tuple != null)
                    return new Result(double.NaN) { Tuple = a.Tuple.Join(b.Tuple, a1 => a1.Hash, b1 => b1.Hash, (a1, b1) => new Result(op(a1.Value, b1.Value)) { Hash = a1.Hash }).ToList() };
                return new Result(double.NaN) { Tuple = a.Tuple.Select(i => new Result(op(i.Value, b.Value)) { Hash = i.Hash }).ToList() };
            }
            if (b.Tuple != null)
                return new Result(double.NaN) { Tuple = b.Tuple.Select(i => new Result(op(a.Value, i.Value)) { Hash = i.Hash }).ToList() };
            return new Result(op(a.Value, b.Value));
        }

        private static int Priority(char action)
        {
            switch (action)
            {
                case '*':
                case '/':
                    return 2;
                case '+':
                case '-':
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Position of the parenthesis that closes the one at open.
        /// </summary>
        private static int ClosingArg(string data, int open)
        {
            int depth = 0;
            for (int i = open; i < data.Length; i++)
            {
                if (data[i] == Constants.START_ARG)
                    depth++;
                else if (data[i] == Constants.END_ARG && --depth == 0)
                    return i;
            }
            throw new ArgumentException($"Missing '{Constants.END_ARG}' for the '{Constants.START_ARG}' at position {open} in \"{data}\"");
        }

        private static void SkipSpaces(string data, ref int from)
        {
            while (from < data.Length && char.IsWhiteSpace(data[from]))
                from++;
        }
    }
}
