/*
 * Exposes a view model's StepItem list through a get-only Steps property.
 */
using System.Collections.Generic;

namespace Syvatec.Forms.ViewModels
{
    public interface IViewModelSteps
    {
        List<StepItem> Steps { get; }
    }
}
