using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Value is Toggled [Rainbow State]
    /// For bool inputs
    /// false-unchecked, true-checked, null-indeterminate
    /// </summary>
    public class IsToggledRule<T> : IValidationRule<T>
    {
        public string ValidationMessage { get; set; }
        public string WarningMessage => null;

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        public async Task<bool> Check(T value)
        {
            // Null fails.
            if (value == null) return false;
            // Only a value whose ToString is exactly "1" passes; any other text fails.
            return value.ToString() == "1";
        }
    }
}
