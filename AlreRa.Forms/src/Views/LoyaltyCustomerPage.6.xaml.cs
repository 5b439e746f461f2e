/*
 * Code-behind for a loyalty customer page that selects an email entry's text on focus, clears the
 * selection on blur, and refills the loyalty email entry from the view model on each appearance.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Newtonsoft.Json;
using Realms;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Infrastructure;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
using Syvatec.Forms;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Controls;
using AlreRa.Forms.Helpers;
using AlreRa.Forms.Services;
using AlreRa.Forms.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
	[XamlCompilation( XamlCompilationOptions.Compile )]
	public partial class LoyaltyCustomerPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
	{
		#region Constructors

		public LoyaltyCustomerPage()
		{
			InitializeComponent();
		}

		#endregion Constructors


		#region Events



		private void LvwDetail_ItemSelected( object sender, ItemSelectedEventArgs e )
		{
		}

		private void EmailEntry_Focused( object sender, FocusEventArgs e )
		{
			// Senders that are not entries are ignored.
			if ( sender is Entry entry )
				entry.SelectAll();
		}

		private void EmailEntry_Unfocused( object sender, FocusEventArgs e )
		{
			if ( sender is Entry entry )
				entry.SelectionLength = 0;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Runs on every appearance, so the entry is refreshed each time. If the view model,
			// the account view model or the email result is null, the chain yields null and the
			// entry is cleared instead of throwing.
			LoyEmailEntry.Text = ViewModel?.MyLoyaltyAccountViewModel?.Result_Email?.Email ?? null;
		}
		#endregion Events
	}
}
