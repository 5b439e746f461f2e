/*
 * A validated form field: label, description, helper and error text, the value as a string, a
 * Mandatory flag, a read-only HasError, async Validate, and Clear.
 */
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    public interface IValidatableObject
    {
        string Label { get; set; }
        string Description { get; set; }
        string Helper { get; set; }
        string Error { get; set; }
        bool HasError { get; }
        string StringValue { get; set; }
        bool Mandatory { get; set; }
        Task<bool> Validate();
        void Clear();
    }
}
