using Newtonsoft.Json;
using AlreRa.Forms.ViewModels;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoyaltyCustomerPage : ContentPage, Syvatec.Forms.ViewModels.IPageHasViewModel, ICanCancelClosePage
    {
    }
}
