using Syvatec.Forms.Controls;
using Syvatec.Forms.Extensions;
using Syvatec.Forms.Interfaces;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.XForms;
using AlreRa.Forms.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XForms = Syvatec.Forms.XForms;
using SL = AlreRa.Forms.SL;

#if Xamarin || Forms9Patch
#else
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.DataSource;
using Syncfusion.XForms.BadgeView;
#endif

#if Forms9Patch
using FFImageLoading.Forms;
#endif

namespace AlreRa.Forms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoyaltyCustomerPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
	{
	}
}
