using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Value isn't null or empty
    /// </summary>
    public class IsNotNullOrEmptyRule<T> : IValidationRule<T>
    {
        public string ValidationMessage { get; set; }
        public string WarningMessage => null;

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        public async Task<bool> Check(T value)
        {
            // Works for any T through ToString.
            if (value == null) return false;
            // Whitespace-only text, or an object whose ToString is blank, fails.
            return !string.IsNullOrWhiteSpace(value.ToString());
        }
    }
}
