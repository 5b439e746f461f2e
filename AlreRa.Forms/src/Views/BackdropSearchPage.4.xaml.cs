/*
 * Code-behind for a backdrop page that builds its compiled XAML and passes appearing and
 * disappearing events on to shared helpers.
 */
using Syvatec.Forms.XForms;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms;
using Syvatec.Forms.Themes;

using Syncfusion.XForms.Backdrop;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;

namespace AlreRa.Forms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BackdropSearchPage : SfBackdropPage, IPageHasViewModel
	{
		public BackdropSearchPage()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The base handler runs first, and the ?. skips Ignore when the helper returns null.
		/// </summary>
		protected override void OnAppearing() { base.OnAppearing(); this.OnAppearingHelper()?.Ignore(); }
		protected override void OnDisappearing() { base.OnDisappearing(); this.OnDisappearingHelper()?.Ignore(); }
	}
}
