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
        private double? dbl_min;
        private double? dbl_max;

        public T MinValue
        {
            get { return minValue; }
            set
            {
                minValue = value;
                // Clearing the cached double forces re-conversion on the next check after a bound
                // changes.
                dbl_min = null;
            }
        }

        public T MaxValue
        {
            get { return maxValue; }
            set
            {
                maxValue = value;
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
                // Parsed with the current culture; non-numeric text fails, while null or empty
                // input passes.
                if (double.TryParse(value.ToString(), out double dbl_value))
                {
                    // A bound equal to default(T), such as 0 for numbers, is treated as unset and
                    // not checked.
                    if (!Equals(MinValue, default(T)) && !dbl_min.HasValue) dbl_min = Convert.ToDouble(MinValue);
                    if (!Equals(MaxValue, default(T)) && !dbl_max.HasValue) dbl_max = Convert.ToDouble(MaxValue);
                    // Both bounds are inclusive; a value equal to a bound passes.
                    if (dbl_min.HasValue && dbl_value < dbl_min.Value) return false;
                    if (dbl_max.HasValue && dbl_value > dbl_max.Value) return false;
                }
                else return false;
            }
            return true;
        }
    }
}
