/*
 * Formula functions that the parser calls while it evaluates an expression string: each Evaluate
 * reads its arguments with Parser.LoadAndCalculate on the same text, which moves the shared cursor
 * from past what it consumed, and returns a Result that is either a scalar or a Tuple of entries
 * keyed by Hash. SerieFunction builds such tuples from board data without reading the text. The
 * aggregate functions collapse a tuple to one entry per distinct Hash. The arithmetic and
 * comparison functions combine two arguments, either matching tuple entries by Hash or applying a
 * scalar to every entry of a tuple. The two-argument functions read the first argument up to the
 * argument separator, step over it, then read the second argument up to the closing terminator.
 */
using System.Collections.Generic;
using System.Linq;
using Syvatec.Forms.Models;
using Result = Syvatec.Forms.Parser.Parser.Result;

namespace Syvatec.Forms.Parser
{
    /// <summary>
    /// Totals a tuple per Hash; a scalar argument comes back unchanged.
    /// </summary>
    public class SumFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            // The single argument runs to the end-of-arguments terminator, and LoadAndCalculate
            // leaves from past what it read so parsing can continue after this call.
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);
            // Only Tuple is rebuilt and the other fields of arg1 are kept. Groups follow the order
            // of each Hash's first occurrence, e.g. [(h1,2),(h2,5),(h1,3)] becomes
            // [(h1,5),(h2,5)].
            if (arg1.Tuple != null)
                arg1.Tuple =
                    (from i in arg1.Tuple
                     group i by i.Hash into g
                     select new Result(double.NaN)
                     {
                         Hash = g.Key,
                         Value = g.Sum(i => i.Value)
                     }).ToList();
            return arg1;
        }
    }

    /// <summary>
    /// Means per Hash: the input [(h1,2),(h2,5),(h1,3)] gives [(h1,2.5),(h2,5)]. A scalar argument
    /// is returned as is.
    /// </summary>
    public class AvgFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);
            if (arg1.Tuple != null)
                arg1.Tuple =
                    (from i in arg1.Tuple
                     group i by i.Hash into g
                     select new Result(double.NaN)
                     {
                         Hash = g.Key,
                         Value = g.Average(i => i.Value)
                     }).ToList();
            return arg1;
        }
    }

    /// <summary>
    /// Smallest Value per Hash, e.g. [(h1,2),(h2,5),(h1,3)] gives [(h1,2),(h2,5)]; a scalar passes
    /// through.
    /// </summary>
    public class MinFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);
            if (arg1.Tuple != null)
                arg1.Tuple =
                    (from i in arg1.Tuple
                     group i by i.Hash into g
                     select new Result(double.NaN)
                     {
                         Hash = g.Key,
                         Value = g.Min(i => i.Value)
                     }).ToList();
            return arg1;
        }
    }
    /// <summary>
    /// Largest Value per Hash, e.g. [(h1,2),(h2,5),(h1,3)] gives [(h1,3),(h2,5)]; a scalar passes
    /// through.
    /// </summary>
    public class MaxFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);
            if (arg1.Tuple != null)
                arg1.Tuple =
                    (from i in arg1.Tuple
                     group i by i.Hash into g
                     select new Result(double.NaN)
                     {
                         Hash = g.Key,
                         Value = g.Max(i => i.Value)
                     }).ToList();
            return arg1;
        }
    }

    /// <summary>
    /// Counts entries per Hash and ignores their values: [(h1,2),(h2,5),(h1,3)] gives
    /// [(h1,2),(h2,1)]. A scalar argument is returned unchanged rather than counted as 1.
    /// </summary>
    public class CountFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);
            if (arg1.Tuple != null)
                arg1.Tuple =
                    (from i in arg1.Tuple
                     group i by i.Hash into g
                     select new Result(double.NaN)
                     {
                         Hash = g.Key,
                         Value = g.Count()
                     }).ToList();
            return arg1;
        }
    }

    /// <summary>
    /// Turns one column of board data into a tuple, with one entry per row keyed by the row's
    /// key_hash.
    /// </summary>
    public class SerieFunction : ParserFunction
    {
        private readonly jsonBoardsdata Array;
        /// <summary>
        /// Position in each row's values; every row must have more than Index values, or the lookup
        /// throws.
        /// </summary>
        private readonly int Index;

        public SerieFunction(jsonBoardsdata array, int index)
        {
            this.Array = array;
            this.Index = index;
        }

        /// <summary>
        /// Reads nothing from data and leaves from unchanged. Rows whose value at Index is empty
        /// are left out, so their hash is missing from the tuple and drops out of any later join on
        /// Hash.
        /// </summary>
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            return new Result(double.NaN)
            {
                Tuple = Array.data.Where(i => i.values[Index].HasValue).Select(i => new Result(double.NaN) { Hash = i.key_hash, Value = i.values[Index].Value }).ToList()
            };
        }
    }

    /// <summary>
    /// Skips its first argument without evaluating it and returns the value of the second.
    /// </summary>
    public class ToFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            char ch;
            // Consumes characters up to and including the first NEXT_ARG. The first argument must
            // therefore contain no such separator, even inside a nested call. If no separator
            // follows from, indexing past the end of data throws.
            do
                ch = data[from++];
            while (ch != Constants.NEXT_ARG);
            // The second argument is read up to the end-of-arguments terminator, so from ends past
            // it.
            return Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);
        }
    }

    /// <summary>
    /// Divides two arguments; the branches below cover tuple/tuple, tuple/scalar, scalar/tuple and
    /// scalar/scalar.
    /// </summary>
    public class DivFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            // The first read stops on the separator, leaving from on it; the increment steps over
            // it so the second read starts on the next argument.
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            ++from;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            // When at least one side is a tuple, a new Result is built and arg1 is not changed. A
            // scalar is applied to every entry and keeps its side of the operator: [(a,10),(b,4)]
            // with 2 gives [(a,5),(b,2)], while 20 with [(a,10),(b,4)] gives [(a,2),(b,5)].
            if (arg1.Tuple != null)
            {
                // Inner join on Hash: only hashes present in both tuples survive, and a hash
                // repeated on both sides yields every pairing. E.g. [(a,10),(b,4)] with
                // [(b,2),(c,1)] gives [(b,2)].
                if (arg2.Tuple != null)
                    return
                        new Result(double.NaN)
                        {
                            Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => new Result(double.NaN) { Hash = a1.Hash, Value = a1.Value / a2.Value }).ToList()
                        };
                else
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Value = i.Value / arg2.Value }).ToList() };
            }
            else if (arg2.Tuple != null)
                return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Value = arg1.Value / i.Value }).ToList() };
            else
            {
                // Two scalars: arg1 is updated in place and returned. Dividing by zero does not
                // throw; floating-point division gives infinity, or NaN for 0/0.
                arg1.Value /= arg2.Value;
                return arg1;
            }
        }
    }

    /// <summary>
    /// Same argument reading and four-way pairing as DivFunction, with multiplication.
    /// </summary>
    public class MultFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            ++from;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            if (arg1.Tuple != null)
            {
                // Entries whose Hash has no match in the other tuple are dropped, so the product
                // can be shorter than either input.
                if (arg2.Tuple != null)
                    return
                        new Result(double.NaN)
                        {
                            Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => new Result(double.NaN) { Hash = a1.Hash, Value = a1.Value * a2.Value }).ToList()
                        };
                else
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Value = i.Value * arg2.Value }).ToList() };
            }
            else if (arg2.Tuple != null)
                return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Value = arg1.Value * i.Value }).ToList() };
            else
            {
                // Two scalars: arg1 itself is returned, carrying the product.
                arg1.Value *= arg2.Value;
                return arg1;
            }
        }
    }

    /// <summary>
    /// Same argument reading and four-way pairing as DivFunction, with addition.
    /// </summary>
    public class AddFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            ++from;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            if (arg1.Tuple != null)
            {
                // Example: [(a,1),(b,2)] with [(a,10)] gives [(a,11)]; b has no partner and is
                // dropped.
                if (arg2.Tuple != null)
                    return
                        new Result(double.NaN)
                        {
                            Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => new Result(double.NaN) { Hash = a1.Hash, Value = a1.Value + a2.Value }).ToList()
                        };
                else
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Value = i.Value + arg2.Value }).ToList() };
            }
            else if (arg2.Tuple != null)
                return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Value = arg1.Value + i.Value }).ToList() };
            else
            {
                // Two scalars: arg1 itself is returned, carrying the sum.
                arg1.Value += arg2.Value;
                return arg1;
            }
        }
    }

    /// <summary>
    /// Same shape as DivFunction with subtraction, where operand order matters.
    /// </summary>
    public class SubtractFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            ++from;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            if (arg1.Tuple != null)
            {
                if (arg2.Tuple != null)
                    return
                        new Result(double.NaN)
                        {
                            Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => new Result(double.NaN) { Hash = a1.Hash, Value = a1.Value - a2.Value }).ToList()
                        };
                else
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Value = i.Value - arg2.Value }).ToList() };
            }
            else if (arg2.Tuple != null)
                return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Value = arg1.Value - i.Value }).ToList() };
            else
            {
                // Two scalars: arg1 itself is returned, carrying the difference.
                arg1.Value -= arg2.Value;
                return arg1;
            }
        }
    }

    /// <summary>
    /// Equality test in the same four argument shapes as the arithmetic functions, producing Logic
    /// flags instead of numbers.
    /// </summary>
    public class EqFunction : ParserFunction
    {
        /// <summary>
        /// Relies on Result.CompareTo and turns any exception it throws into false, so values that
        /// cannot be compared count as not equal.
        /// </summary>
        public bool Compare(Result a1, Result a2)
        {
            try
            {
                return a1.CompareTo(a2) == 0;
            }
            catch
            {
                return false;
            }
        }

        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            ++from;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            if (arg1.Tuple != null)
            {
                // Pairs tuples by Hash as the arithmetic joins do; each joined entry gets its
                // answer in Logic, and its Value is the NaN passed to the constructor.
                if (arg2.Tuple != null)
                    return
                        new Result(double.NaN)
                        {
                            Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => new Result(double.NaN) { Hash = a1.Hash, Logic = Compare(a1, a2) }).ToList()
                        };
                else
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Logic = Compare(i, arg2) }).ToList() };
            }
            else if (arg2.Tuple != null)
                return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Logic = Compare(arg1, i) }).ToList() };
            else
            {
                // Scalar case: Logic holds the answer and Value is set to NaN so the result
                // carries no leftover number from the first argument.
                arg1.Logic = Compare(arg1, arg2);
                arg1.Value = double.NaN;
                return arg1;
            }
        }
    }

    /// <summary>
    /// Inequality test in the same four argument shapes as EqFunction.
    /// </summary>
    public class NeFunction : ParserFunction
    {
        /// <summary>
        /// An exception from CompareTo also yields false here, so for values that cannot be
        /// compared both EqFunction and NeFunction report false; Ne is not simply the negation of
        /// Eq.
        /// </summary>
        public bool Compare(Result a1, Result a2)
        {
            try
            {
                return a1.CompareTo(a2) != 0;
            }
            catch
            {
                return false;
            }
        }

        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            ++from;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            if (arg1.Tuple != null)
            {
                if (arg2.Tuple != null)
                    return
                        new Result(double.NaN)
                        {
                            Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => new Result(double.NaN) { Hash = a1.Hash, Logic = Compare(a1, a2) }).ToList()
                        };
                else
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Logic = Compare(i, arg2) }).ToList() };
            }
            else if (arg2.Tuple != null)
                return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Logic = Compare(arg1, i) }).ToList() };
            else
            {
                // Scalar case: as in EqFunction, only Logic carries the answer and Value is
                // cleared to NaN.
                arg1.Logic = Compare(arg1, arg2);
                arg1.Value = double.NaN;
                return arg1;
            }
        }
    }

    /// <summary>
    /// Less-than test in the same four argument shapes as EqFunction.
    /// </summary>
    public class LtFunction : ParserFunction
    {
        /// <summary>
        /// True only when CompareTo ranks a1 before a2, so argument order decides the direction; an
        /// exception counts as false.
        /// </summary>
        public bool Compare(Result a1, Result a2)
        {
            try
            {
                return a1.CompareTo(a2) < 0;
            }
            catch
            {
                return false;
            }
        }
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            ++from;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            // In every branch the first argument stays on the left of Compare, so a scalar first
            // argument is tested as Compare(arg1, entry) against each entry of the second.
            if (arg1.Tuple != null)
            {
                if (arg2.Tuple != null)
                    return
                        new Result(double.NaN)
                        {
                            Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => new Result(double.NaN) { Hash = a1.Hash, Logic = Compare(a1, a2) }).ToList()
                        };
                else
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Logic = Compare(i, arg2) }).ToList() };
            }
            else if (arg2.Tuple != null)
                return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => new Result(double.NaN) { Hash = i.Hash, Logic = Compare(arg1, i) }).ToList() };
            else
            {
                // Scalar case: Logic holds the answer and Value is cleared to NaN, matching the
                // tuple branches.
                arg1.Logic = Compare(arg1, arg2);
                arg1.Value = double.NaN;
                return arg1;
            }
        }
    }
}
