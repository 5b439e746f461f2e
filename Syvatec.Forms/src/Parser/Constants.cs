namespace Syvatec.Forms.Parser
{
    /// <summary>
    /// Separators and tokens of the expression language: function arguments are written
    /// Name(arg1, arg2), groups in parentheses, operators + - * / with the usual precedence.
    /// </summary>
    public static class Constants
    {
        public const char START_ARG = '(';
        public const char END_ARG = ')';
        public const char NEXT_ARG = ',';

        /// <summary>
        /// Stops an argument at the separator before the next one.
        /// </summary>
        public static readonly char[] NEXT_ARG_ARRAY = { NEXT_ARG };
        /// <summary>
        /// Stops the last argument of a function (or a group) at its closing parenthesis.
        /// </summary>
        public static readonly char[] END_ARG_ARRAY = { END_ARG };
        /// <summary>
        /// Stops at whichever comes first, for functions with a variable number of arguments.
        /// </summary>
        public static readonly char[] NEXT_OR_END_ARRAY = { NEXT_ARG, END_ARG };
        /// <summary>
        /// A whole expression runs to the end of the text.
        /// </summary>
        public static readonly char[] END_LINE_ARRAY = { };

        public const string TRUE = "true";
        public const string FALSE = "false";
    }
}
