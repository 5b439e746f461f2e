/*
 * Checks the expression parser's Calculate method. Numeric results come back in Value and boolean
 * results in Logic. When the custom function "S" yields a series, each element's result lands in
 * Tuple in the same order. Malformed input must throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syvatec.Forms.Parser;
using Xunit;
using Result = Syvatec.Forms.Parser.Parser.Result;

namespace AlreRa.Tests
{
    public class ParserTests
    {
        /// <summary>A series variable: keys 1, 2, 3 with values 1, 2, 3.</summary>
        class Series : ParserFunction
        {
            protected override Result Evaluate(string data, ref int from, Dictionary<string, ParserFunction> custom)
            {
                // The result's own value is NaN; its Tuple holds three results with values 1, 2
                // and 3, each with a Hash equal to its value.
                return new Result(double.NaN) { Tuple = new[] { 1, 2, 3 }.Select(i => new Result(i) { Hash = i }).ToList() };
            }
        }

        static readonly Dictionary<string, ParserFunction> custom = new Dictionary<string, ParserFunction> { { "S", new Series() } };

        [Fact]
        public void ArithmeticFollowsPrecedenceAndParentheses()
        {
            Assert.Equal(7, Parser.Calculate("1 + 2 * 3").Value);
            Assert.Equal(9, Parser.Calculate("(1 + 2) * 3").Value);
            // 10 / 4 is 2.5, and minus -1 adds 1, giving 3.5, so a unary minus is read after a
            // binary one.
            Assert.Equal(3.5, Parser.Calculate("10 / 4 - -1").Value);
            // Left to right gives ((8-4)-2)-1 = 1; grouping from the right would give 8-(4-(2-1))
            // = 5.
            Assert.Equal(1, Parser.Calculate("8 - 4 - 2 - 1").Value);
            Assert.Equal(2, Parser.Calculate("2 * ((3 + 4) / 7)").Value);
            // Applied per element: 1 becomes 3, 2 becomes 5, 3 becomes 7.
            Assert.Equal(new double[] { 3, 5, 7 }, Parser.Calculate("S * 2 + 1", custom).Tuple.Select(r => r.Value));
        }

        [Fact]
        public void LogicFunctions()
        {
            Assert.True(Parser.Calculate("And(Gt(5, 3), Le(2, 1 + 1))").Logic);
            Assert.False(Parser.Calculate("And(Gt(5, 3), Ge(1, 2))").Logic);
            Assert.True(Parser.Calculate("Or(Gt(1, 3), Ge(3, 3))").Logic);
            Assert.False(Parser.Calculate("Gt(true, 1)").Logic);
            // Case takes condition and value pairs, with a trailing default; the first true
            // condition picks 2.
            Assert.Equal(2, Parser.Calculate("Case(false, 1, true, 2, 3)").Value);
            Assert.Equal(30, Parser.Calculate("Case(Gt(1, 2), 10, 3 * 10)").Value);
            Assert.Equal(new bool?[] { false, true, true }, Parser.Calculate("Ge(S, 2)", custom).Tuple.Select(r => r.Logic));
            // Per element: 1 fails Gt and takes the default 0, while 2 and 3 give 20 and 30.
            Assert.Equal(new double[] { 0, 20, 30 }, Parser.Calculate("Case(Gt(S, 1), S * 10, 0)", custom).Tuple.Select(r => r.Value));
        }

        [Fact]
        public void MalformedExpressionsThrow()
        {
            Assert.Throws<ArgumentException>(() => Parser.Calculate("1 + (2"));
            Assert.Throws<ArgumentException>(() => Parser.Calculate("Foo(1)"));
            Assert.Throws<ArgumentException>(() => Parser.Calculate("1 +"));
            // Gt with three arguments must throw as well.
            Assert.Throws<ArgumentException>(() => Parser.Calculate("Gt(1, 2, 3)"));
        }
    }
}
