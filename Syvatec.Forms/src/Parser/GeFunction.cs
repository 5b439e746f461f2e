/*
 * Evaluates a >= comparison between two arguments, each either a single result or a list of
 * results keyed by Hash, and yields Logic results. Compare wraps Result.CompareTo and turns any
 * exception into false. Evaluate parses both arguments from the shared position, then applies
 * Compare to hash-matched pairs, to each list entry against the scalar, or to the two scalars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Result = Syvatec.Forms.Parser.Parser.Result;

namespace Syvatec.Forms.Parser
{
    /// <summary>
    /// GE
    /// Using the >= operator. False for anything that isn't a Number.
    /// 
    /// e.g. 5 >= 10
    /// </summary>
    public class GeFunction : ParserFunction
    {
        public bool Compare(Result a1, Result a2)
        {
            try { return a1.CompareTo(a2) >= 0; }
            catch { return false; }
        }

        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            from++;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            if (arg1.Tuple != null)
            {
                if (arg2.Tuple != null)
                {
                    // Inner join on Hash keeps only hashes present in both lists, e.g. {1,2} with
                    // {2,3} gives a single entry for hash 2.
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => { return new Result(double.NaN) { Hash = a1.Hash, Logic = Compare(a1, a2) }; }).ToList() };
                }
                else
                {
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => { return new Result(double.NaN) { Hash = i.Hash, Logic = Compare(i, arg2) }; }).ToList() };
                }
            }
            else
            {
                if (arg2.Tuple != null)
                {
                    return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => { return new Result(double.NaN) { Hash = i.Hash, Logic = Compare(arg1, i) }; }).ToList() };
                }
                arg1.Logic = Compare(arg1, arg2);
                // The reused arg1 has its Value set to NaN so the result carries only the Logic
                // outcome, not the left operand's number.
                arg1.Value = double.NaN;
                return arg1;
            }
        }
    }
}
