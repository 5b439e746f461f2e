using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Value is not False
    /// For input of type bool
    /// </summary>
    public class IsNotFalseRule<T> : IValidationRule<T>
    {
        public string ValidationMessage { get; set; }
        public string WarningMessage => null;

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        public async Task<bool> Check(T value)
        {
            // Only a bool T works; a null or non-bool value throws on the cast.
            return (bool)(object)value;
        }
    }
}
