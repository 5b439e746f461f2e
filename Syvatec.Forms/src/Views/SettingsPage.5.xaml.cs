using FFImageLoading.Forms;
using Syncfusion.XForms.Backdrop;
using Syvatec.Forms.Managers;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
	public partial class SettingsPage : SfBackdropPage, IPageHasViewModel, IModalPage
	{
	}
}
