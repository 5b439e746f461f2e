/*
 * A single settable IsValid flag for anything that tracks validity.
 */
using System.Diagnostics.CodeAnalysis;

namespace Syvatec.Forms.ValidationRules
{
    public interface IValidity
    {
        bool IsValid { get; set; }
    }
}
