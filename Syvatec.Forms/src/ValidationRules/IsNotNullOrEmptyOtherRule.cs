using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Value two fields isn't null or empty
    /// </summary>
    public class IsNotNullOrEmptyOtherRule<T> : IValidationRule<T>, IValidationOtherRule<T>
    {
        public ValidatableObject<T> Other { get; set; }
        public string ValidationMessage { get; set; }
        public string WarningMessage => null;

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        public async Task<bool> Check(T value)
        {
            // Other must be assigned before Check runs; a null Other throws.
            T otherValue = Other.Value;
            // Passes when at least one of the two fields holds non-blank text; fails only when
            // both are blank or non-string.
            if (string.IsNullOrWhiteSpace(value as string))
            {
                return !string.IsNullOrWhiteSpace(otherValue as string);
            }
            return !string.IsNullOrWhiteSpace(value as string) || !string.IsNullOrWhiteSpace(otherValue as string);
        }
    }
}
