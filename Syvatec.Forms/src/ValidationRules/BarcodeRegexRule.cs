using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Regex validation
    /// </summary>
    public class BarcodeRegexRule<T> : IValidationRule<T>
    {
        public string ValidationMessage { get; set; }
        public string WarningMessage => null;

        Regex _regex;

        /// <summary>
        /// Sets the regex value to validate
        /// </summary>
        /// <param name="regex">Regex</param>
        public BarcodeRegexRule(string regex)
        {
            // The pattern is compiled once per rule instance and reused on every check.
            _regex = new Regex(regex);
        }

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        public async Task<bool> Check(T value)
        {
            var vs = value as string;
            // Blank or non-string input passes, so an optional field left empty is not flagged;
            // pair with IsNotNullOrEmptyRule when a value is required.
            return string.IsNullOrWhiteSpace(vs) || _regex.IsMatch(vs);
        }
    }
}
