using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Value is NotToggled [Rainbow State]
    /// For bool inputs
    /// false-unchecked, true-checked, null-indeterminate
    /// </summary>
    public class IsNotToggledRule<T> : IValidationRule<T>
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
            // Only the text form is compared, so any value whose ToString is "2" fails and
            // everything else passes.
            return value.ToString() != "2";
        }
    }
}
