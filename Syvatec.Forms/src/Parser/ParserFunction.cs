using System;
using System.Collections.Generic;
using System.Linq;
using Result = Syvatec.Forms.Parser.Parser.Result;

namespace Syvatec.Forms.Parser
{
    /// <summary>
    /// Base of every function of the expression language. When the parser meets Name( it hands
    /// the text over to the function found under that name, with from just past the opening
    /// parenthesis; the function reads its own arguments through Parser.LoadAndCalculate and
    /// returns its value. A name written without parentheses (a variable, e.g. a board series)
    /// is evaluated the same way with nothing to read.
    /// </summary>
    public abstract class ParserFunction
    {
        /// <summary>
        /// Built-in functions by name, names matched ignoring case: every function class of this
        /// assembly that can be made without arguments, named after its class less "Function"
        /// (AndFunction is And). The others (SerieFunction) come in through custom.
        /// </summary>
        private static readonly Dictionary<string, ParserFunction> functions = typeof(ParserFunction).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(ParserFunction)) && !t.IsAbstract && t.Name.EndsWith("Function") && t.GetConstructor(Type.EmptyTypes) != null)
            .ToDictionary(t => t.Name.Substring(0, t.Name.Length - "Function".Length), t => (ParserFunction)Activator.CreateInstance(t), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Finds a function: the caller's own (custom) names first, then the built-in ones.
        /// Returns null when the name is unknown.
        /// </summary>
        public static ParserFunction GetFunction(string name, Dictionary<string, ParserFunction> custom)
        {
            if (custom != null && custom.TryGetValue(name, out ParserFunction function))
                return function;
            return functions.TryGetValue(name, out function) ? function : null;
        }

        internal Result GetValue(string data, ref int from, Dictionary<string, ParserFunction> custom)
        {
            return Evaluate(data, ref from, custom);
        }

        protected abstract Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom);
    }
}
