// Example for add-ins: evaluates each command-line argument with the expression parser of Syvatec.Forms, as a KPI
// tile does with its series formulas. Two board series are offered as variables (enrollments, activations by hour,
// the shape RetrieveBoardData returns): e.g.  "1 + 2 * 3"  "Div(activations, enrollments) * 100"  "Case(Gt(enrollments, 5), 1, 0)"
using System;
using System.Collections.Generic;
using System.Linq;
using Syvatec.Forms.Models;
using Syvatec.Forms.Parser;
using Result = Syvatec.Forms.Parser.Parser.Result;

namespace AlreRa.Examples
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ParserExample <expression> [<expression> ...]\n  variables: enrollments, activations (by hour 9-12)");
                return 2;
            }
            var board = new jsonBoardsdata
            {
                name = "enrollments", series = new[] { "enrollments", "activations" },
                data = new[] { (9, 4.0, 1.0), (10, 6.0, 3.0), (11, 2.0, 2.0), (12, 8.0, 5.0) }
                    .Select(r => new jsonBoarddata { key_hash = r.Item1, keys = new[] { r.Item1.ToString("00") }, values = new double?[] { r.Item2, r.Item3 } }).ToArray()
            };
            var variables = new Dictionary<string, ParserFunction>(StringComparer.OrdinalIgnoreCase)
            {
                { "enrollments", new SerieFunction(board, 0) },
                { "activations", new SerieFunction(board, 1) }
            };
            int failed = 0;
            foreach (var expression in args)
            {
                try { Console.WriteLine($"{expression} = {Show(Parser.Calculate(expression, variables))}"); }
                catch (ArgumentException ex) { failed++; Console.WriteLine($"{expression} : error: {ex.Message}"); }
            }
            return failed == 0 ? 0 : 1;
        }

        static string Show(Result r) =>
            r.Tuple != null ? "[" + string.Join(", ", r.Tuple.Select(t => (t.Hash is int h ? h + ": " : "") + Show(t))) + "]"
            : r.Logic.HasValue ? (r.Logic.Value ? "true" : "false")
            : r.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
