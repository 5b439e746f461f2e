/*
 * Checks that a value's string form parses as a double within optional inclusive bounds; null or
 * empty values pass and unparsable ones fail. Bounds are converted to double lazily on the first
 * check and cached, and assigning a bound clears its cache.
 */
using System;
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Double value between two bounds, inclusive
    /// </summary>
    public class RangeRule<T> : IValidationRule<T>
    {
        private T minValue;
        private T maxValue;
        /// <summary>
        /// Cached double form of each bound; null means not yet converted or no bound to apply.
        /// </summary>
        private double? dbl_min;
        private double? dbl_max;
        /// <summary>
        /// Record that a setter ran, separately from the assigned value, which may be null or
        /// default.
        /// </summary>
        private bool minSet;
        private bool maxSet;

        public T MinValue
        {
            get { return minValue; }
            set
            {
                minValue = value;
                minSet = true;
                // Clearing the cache makes the next Check convert the new bound.
                dbl_min = null;
            }
        }

        public T MaxValue
        {
            get { return maxValue; }
            set
            {
                maxValue = value;
                maxSet = true;
                dbl_max = null;
            }
        }

        public string WarningMessage => null;
        public string ValidationMessage { get; set; }

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        /// <returns></returns>
        public async Task<bool> Check(T value)
        {
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                // This overload of double.TryParse uses the current culture, so whether "1,5" or
                // "1.5" parses depends on it.
                if (double.TryParse(value.ToString(), out double dbl_value))
                {
                    // A bound that was never assigned, or is null, is treated as unset and not
                    // checked.
                    if (minSet && MinValue != null && !dbl_min.HasValue) dbl_min = Convert.ToDouble(MinValue);
                    if (maxSet && MaxValue != null && !dbl_max.HasValue) dbl_max = Convert.ToDouble(MaxValue);
                    // Example: MinValue 0 and MaxValue 10 accept 0 and 10 but reject -1 and 10.5.
                    if (dbl_min.HasValue && dbl_value < dbl_min.Value) return false;
                    if (dbl_max.HasValue && dbl_value > dbl_max.Value) return false;
                }
                else return false;
            }
            return true;
        }
    }
}
