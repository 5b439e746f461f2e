using Syvatec.Forms.Controls;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Services;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Syvatec.Forms.ViewModels.InformationPageViewModel;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InformationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
    }
}
