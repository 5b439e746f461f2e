/*
 * Computes a two-argument logical AND where each argument is either a single result or a list of
 * results keyed by Hash. The result is a list whenever either side is one. Both arguments are
 * parsed in turn from the shared position in data.
 */
using System.Collections.Generic;
using System.Linq;
using Result = Syvatec.Forms.Parser.Parser.Result;

namespace Syvatec.Forms.Parser
{
    /// <summary>
    /// AND
    /// Returns true if both are Logic, number won't work.
    /// </summary>
    public class AndFunction : ParserFunction
    {
        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            Result arg1 = Parser.LoadAndCalculate(data, ref from, Constants.NEXT_ARG_ARRAY, custom);
            // Moves one character past where the first argument's parse stopped, so the second
            // parse starts after that point.
            from++;
            Result arg2 = Parser.LoadAndCalculate(data, ref from, Constants.END_ARG_ARRAY, custom);

            if (arg1.Tuple != null)
            {
                if (arg2.Tuple != null)
                {
                    // Inner join on Hash keeps only hashes found in both lists, e.g. {1,2,3} with
                    // {2,3,4} gives entries for 2 and 3.
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Join(arg2.Tuple, a1 => a1.Hash, a2 => a2.Hash, (a1, a2) => { return new Result(double.NaN) { Hash = a1.Hash, Logic = a1.Logic.Value && a2.Logic.Value }; }).ToList() };
                }
                else
                {
                    return new Result(double.NaN) { Tuple = arg1.Tuple.Select(i => { return new Result(double.NaN) { Hash = i.Hash, Logic = i.Logic.Value && arg2.Logic.Value }; }).ToList() };
                }
            }
            else
            {
                if (arg2.Tuple != null)
                {
                    return new Result(double.NaN) { Tuple = arg2.Tuple.Select(i => { return new Result(double.NaN) { Hash = i.Hash, Logic = arg1.Logic.Value && i.Logic.Value }; }).ToList() };
                }
                // The scalar case reuses arg1, keeping its Value and replacing Logic; a null Logic
                // on either side makes .Value throw.
                arg1.Logic = arg1.Logic.Value && arg2.Logic.Value;
                return arg1;
            }
        }
    }
}
