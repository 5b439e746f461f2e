/*
 * Accepts empty or whitespace input and otherwise checks it against a case-insensitive email
 * pattern; a non-string value counts as empty because the as-cast yields null.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Email
    /// </summary>
    public class EmailRule<T> : IValidationRule<T>
    {
        public string ValidationMessage { get; set; }
        public string WarningMessage => null;

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        public async Task<bool> Check(T value)
        {
            var vs = value as string;
            if (!string.IsNullOrWhiteSpace(vs))
            {
                var regex = new Regex(@"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$", RegexOptions.IgnoreCase);
                return regex.IsMatch(vs);
            }
            return true;
        }
    }
}
