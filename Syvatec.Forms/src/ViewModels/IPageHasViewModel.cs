/*
 * View model hooks on a page: an async OnAppeared, plus StartUpdating and EndUpdating calls.
 */
using System.Threading.Tasks;
using Syvatec.Forms.Resources;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
    public interface IPageHasViewModel
    {
        Task OnAppeared();
        void StartUpdating();
        void EndUpdating();
    }
}
