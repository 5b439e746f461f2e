using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Date
    /// Validates a date of birth and an expiration dates
    /// </summary>
    public class DateRule<T> : IValidationRule<T>
    {
        public string ValidationMessage { get; set; }
        public string WarningMessage => null;

        /// <summary>
        /// Rule Type 
        /// - DateOfBirth the value is between 1900 and the current year;
        /// - Expired the value shouldn't be lower than today;
        /// </summary>
        public TypeRuleEnum RuleType { get; set; }

        /// <summary>
        /// Rule Types
        /// </summary>
        public enum TypeRuleEnum
        {
            DateOfBirth,
            Expired
        }

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        public async Task<bool> Check(T value)
        {
            var vs = value as string;
            if (!string.IsNullOrWhiteSpace(vs))
            {
                DateTime vdt;
                // Only the exact Syvatec.ShortDatePattern layout in invariant culture is
                // accepted; any other layout fails instead of being guessed.
                if (DateTime.TryParseExact(vs, Syvatec.ShortDatePattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out vdt))
                {
                    switch (RuleType)
                    {
                        case TypeRuleEnum.DateOfBirth:
                            // Both year bounds are inclusive, so 1900 and any date in the current
                            // year pass.
                            if (vdt.Year < 1900 || vdt.Year > DateTime.Now.Year) return false;
                            break;
                        case TypeRuleEnum.Expired:
                            // Compared with today's date at midnight, so today itself still counts
                            // as not expired.
                            if (vdt.CompareTo(DateTime.Now.Date) < 0) return false;
                            break;
                    }
                    return true;
                }
                return false;
            }
            // Blank or non-string input passes, leaving required checks to other rules.
            return true;
        }
    }
}
