using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Verifies whether a phone number is really a mobile phone number
    /// Useful when SMS are charged
    /// 0039 - +39
    /// 3 - Mobile phone number
    /// / - - or space
    /// </summary>
    public class MobilePhoneRule<T> : IValidationRule<T>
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
                if (vs.StartsWith("00") || vs.StartsWith("+"))
                {
                    // Any non-39 international prefix longer than four characters passes
                    // unchecked; 0039 and +39 numbers fall through to the pattern.
                    if (!vs.StartsWith("0039") && !vs.StartsWith("+39") && vs.Length > 4) return true;
                }
                else if (!vs.StartsWith("3"))
                    return false;
                // Needs 3, one or two digits, an optional separator, then 6-8 digits; anchored
                // only at the start, so trailing characters are allowed.
                var regex = new Regex(@"^(0039)?(\+39)?[ ]?([3]{1}[0-9]{1,2}(\/|-| )?[0-9]{6,8})", RegexOptions.IgnoreCase);
                return regex.IsMatch(vs);
            }
            return true;
        }
    }
}
