/*
 * Shows a modal password-change popup bound to a view model that is given the page itself. Show
 * resets the three password fields when a new password is left over, then opens the page only if
 * no popup is open. Entries pass focus in order, and finishing the last one runs the view model's
 * confirmation and closes the popup on success.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ChangePasswordPopup : PopupPage
{
	public ChangePasswordViewModel ViewModel { get; private set; }

	public ChangePasswordPopup()
	{
		InitializeComponent();
		base.BindingContext = (ViewModel = new ChangePasswordViewModel(this));
	}

	protected override bool OnBackButtonPressed()
	{
		// Returning true swallows the hardware back button, so the popup closes only through Hide.
		return true;
	}

	public async Task Show()
	{
		// Only the new password is checked; if it is empty, the old and verify fields keep their
		// text.
		if (!string.IsNullOrEmpty(ViewModel.Password.Value))
		{
			ViewModel.OldPassword.Clear();
			ViewModel.Password.Clear();
			ViewModel.VerifyPassword.Clear();
		}
		if (PopupNavigation.Instance.PopupStack.Count == 0)
		{
			await PopupNavigation.Instance.PushAsync(this);
		}
	}

	public async Task Hide()
	{
		await PopupNavigation.Instance.PopAsync();
	}

	private void ecUserName_Completed(object sender, EventArgs e)
	{
		ecPassword.Focus();
	}

	private void ecPassword_Completed(object sender, EventArgs e)
	{
		ecVerifyPassword.Focus();
	}

	public new void Focus()
	{
		ecOldPassword.Focus();
	}

	private void TextChanged(object sender, TextChangedEventArgs e)
	{
		bool wasEmpty = (e.OldTextValue?.Length ?? 0) == 0;
		bool isEmpty = (e.NewTextValue?.Length ?? 0) == 0;
		// Any real text change re-evaluates whether the confirm command can run.
		if (wasEmpty != isEmpty || e.OldTextValue != e.NewTextValue)
		{
			ViewModel.ConfirmCommand.ChangeCanExecute();
		}
	}

	private async void PopupPage_Appearing(object sender, EventArgs e)
	{
		// Focus is posted to the main thread rather than set straight from the Appearing handler.
		Syvatec.InvokeOnMainThread(delegate
		{
			Focus();
		});
	}

	private void ecOldPassword_Completed(object sender, EventArgs e)
	{
		ecPassword.Focus();
	}

	private async void ecVerifyPassword_Completed(object sender, EventArgs e)
	{
		(sender as Entry).Unfocus();
		// Hide is skipped when confirmation returns false, which leaves the popup open for another
		// try.
		if (await ViewModel.Confirm())
		{
			await Hide();
		}
	}
}
