/*
 * Builds the red delete panel shown when an account row in the popup's list view is swiped, and
 * handles taps on it. Each panel from the template sends its taps to Method_FAB_Tapped. That
 * handler takes the LocalAccount from the panel's binding context, closes the swipe, sets the view
 * model busy and then removes the account.
 */
using System;
using System.Threading.Tasks;
using Syncfusion.ListView.XForms;
using Syvatec.Forms.Models;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
    public partial class LoginPopupPage : Rg.Plugins.Popup.Pages.PopupPage, IFABPage
    {
        public async void Method_FAB_Tapped(object sender, System.EventArgs e)
        {
            // Returns without effect when the sender is not the panel or its binding context is
            // not a LocalAccount.
            if (!(sender is AbsoluteLayout grid &&
                grid.BindingContext is LocalAccount account)) return;

            (grid.Parent.Parent.Parent.Parent as SfListView)?.ResetSwipe(false);
            this.ViewModel.IsBusy = true;
            // Awaiting the delay yields to the UI loop before Remove runs.
            await Task.Delay(50);
            this.ViewModel.Remove(account);
        }

        private DataTemplate CreateDeleteSwipeTemplate()
        {
            return new DataTemplate(() =>
            {
                var tapGesture = new TapGestureRecognizer();
                tapGesture.Tapped += Method_FAB_Tapped;

                var layout = new AbsoluteLayout
                {
                    BackgroundColor = Color.Red,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                };
                layout.GestureRecognizers.Add(tapGesture);

                // InputTransparent passes taps on the label through to the layout's tap gesture.
                var icon = new Label
                {
                    Text = global::Syvatec.Forms.Resources.Alias.delete,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    InputTransparent = true
                };
                // Bounds (0, 0, 1, 1) with SizeProportional make the label fill the panel, so
                // centring puts the icon in the middle.
                AbsoluteLayout.SetLayoutBounds(icon, new Rectangle(0d, 0d, 1d, 1d));
                AbsoluteLayout.SetLayoutFlags(icon, AbsoluteLayoutFlags.SizeProportional);

                // The page's "ICON" style is used before the application's; with neither, the
                // label keeps its default style.
                if (Resources != null && Resources.TryGetValue("ICON", out var iconStyle))
                    icon.Style = (Style)iconStyle;
                else if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue("ICON", out iconStyle))
                    icon.Style = (Style)iconStyle;

                layout.Children.Add(icon);
                return layout;
            });
        }
    }
}
