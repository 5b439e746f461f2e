using Syvatec.Forms.Models;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Models;
using AlreRa.Forms.Views;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;
using Syncfusion.XForms.BadgeView;
using Forms9Patch;
using Rg.Plugins.Popup.Pages;
using Realms;

namespace AlreRa.Forms.ViewModels {
	public partial class CustomerDataCaptureViewModel : BaseViewModel {

	}
}
