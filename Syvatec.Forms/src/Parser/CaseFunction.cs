using System;
using System.Collections.Generic;
using System.Linq;
using Result = Syvatec.Forms.Parser.Parser.Result;

namespace Syvatec.Forms.Parser
{
    /// <summary>
    /// Case
    /// 
    /// If the first arg equals any of the even numbered args following it, grab the next item you find and return it.
    /// if even numbered args has nothing left, default to the single last arg to the function
    /// 
    /// Arguments MUST be in Pairs or a single default argument at the last index of the function.  i.e. Case(~Var~, 1, 2, 2, 5, 3, 3, 4) would return 5
    /// 
    /// This function is greedy and will calculate all values until it reaches its solution.  Commas inside Case(arg1, ...) will also be treated as new function arguments
    /// </summary>
    public class CaseFunction : ParserFunction
    {
        /// <summary>
        /// Resolves the case for one key: the first condition whose entry for this key is true
        /// picks its paired value, otherwise the last argument is used.
        /// </summary>
        public Result EngageCase(int? hash, List<Result> Params)
        {
            // Stepping by two over Count - 1 visits condition positions only; with an odd count
            // the final argument is left as the default.
            for (int i = 0; i < Params.Count - 1; i += 2)
            {
                // A list condition is looked up by key and a single-value condition applies to every
                // key; an entry with no matching key comes back as FirstOrDefault's default.
                var condResult = Params[i].Tuple != null ? Params[i].Tuple.Where(k => k.Hash == hash).FirstOrDefault() : Params[i];
                if (condResult.Logic != null && condResult.Logic == true)
                {
                    if (Params[i + 1].Tuple != null)
                    {
                        return Params[i + 1].Tuple.Where(k => k.Hash == hash).FirstOrDefault();
                    }
                    // A single-value result gets the current key attached so it lines up with the
                    // other per-key entries.
                    return new Result(double.NaN) { Hash = hash, Value = Params[i + 1].Value, Logic = Params[i + 1].Logic };
                }
            }
            var defaultCase = Params[Params.Count - 1];
            if (defaultCase.Tuple != null)
            {
                return defaultCase.Tuple.Where(k => k.Hash == hash).FirstOrDefault();
            }
            else
            {
                return new Result(double.NaN) { Hash = hash, Value = defaultCase.Value, Logic = defaultCase.Logic };
            }
        }

        protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            List<Result> args = new List<Result>();
            // Set by LoadAndCalculate when the end-of-arguments character is reached, ending the
            // loop.
            bool isLastArg = false;

            while (!isLastArg)
            {
                args.Add(Parser.LoadAndCalculate(data, ref from, Constants.NEXT_OR_END_ARRAY, custom, ref isLastArg));
                // Steps past the separator or closing character just consumed.
                from++;
            }

            // When the first condition is a list, the result is built key by key from that list's
            // keys, so keys absent from it never appear.
            if (args[0].Tuple != null)
            {
                var result = new Result(double.NaN) { Tuple = new List<Result>() };

                foreach (var arg in args[0].Tuple)
                {
                    result.Tuple.Add(EngageCase(arg.Hash, args));
                }
                return result;
            }

            // Scalar form: returns the value after the first true condition, e.g. (false, 1, true,
            // 2, 3) gives 2; with no true condition the last argument is returned.
            for (int i = 0; i < args.Count - 1; i += 2)
            {
                if (args[i].Logic != null && args[i].Logic == true)
                {
                    return args[i + 1];
                }
            }
            return args[args.Count - 1];
        }
    }
}
