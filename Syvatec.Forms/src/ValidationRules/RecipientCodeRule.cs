/*
 * Accepts empty or whitespace input; otherwise the value must be exactly 6 or 7 letters or digits.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Recipient Code 
    /// </summary>
    public class RecipientCodeRule<T> : IValidationRule<T>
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
                // IgnoreCase lets lowercase letters match the A-Z class, so "abc123" passes.
                var regex = new Regex(@"^[0-9A-Z]{6,7}$", RegexOptions.IgnoreCase);
                return regex.IsMatch(vs);
            }
            return true;
        }
    }
}
