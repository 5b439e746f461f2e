/*
 * Resizes the page's carousel items to follow the page height, and builds a validator around this
 * page on request.
 */
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    public partial class InformationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        protected override void OnSizeAllocated(double width, double height)
        {
            // Skips resizing until the carousel exists; items get the page height minus 143,
            // truncated to an integer, so 643.7 gives 500.
            if (mainCarousel != null)
                mainCarousel.ItemHeight = (int)(height - 143);

            base.OnSizeAllocated(width, height);
        }

        public InformationValidator CancelClose()
        {
            // Each call builds a new validator.
            return new InformationValidator(this);
        }
    }
}
