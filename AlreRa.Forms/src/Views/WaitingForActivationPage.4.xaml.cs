using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;

namespace AlreRa.Forms.Views
{
    public partial class WaitingForActivationPage : IPageHasViewModel, ICanCancelClosePage
    {
    }
}
