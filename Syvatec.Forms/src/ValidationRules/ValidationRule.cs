/*
 * Validation rules: an async Check with validation and warning messages, plus an Other accessor
 * that exposes a second ValidatableObject of the same type.
 */
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    public interface IValidationOtherRule<T>
    {
        ValidatableObject<T> Other { get; }
    }

    public interface IValidationRule<T>
    {
        string ValidationMessage { get; set; }
        string WarningMessage { get; }
        Task<bool> Check(T value);
    }
}
