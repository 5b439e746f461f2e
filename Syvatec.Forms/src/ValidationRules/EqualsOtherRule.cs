using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Equals Other Rule
    /// Two validation objects must be equal if they use this rule
    /// </summary>
    public class EqualsOtherRule<T> : IValidationRule<T>, IValidationOtherRule<T>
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
            T ValueOther = Other.Value;
            // Two nulls count as equal; null on only one side fails.
            if (value != null)
                return value.Equals(ValueOther);
            return ValueOther == null;
        }
    }
}
