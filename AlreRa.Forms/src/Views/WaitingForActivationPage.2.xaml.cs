/*
 * Code-behind for a page that lists activation tokens under a collapsible group header, lets a tap
 * send an unlocked token to the view model's select command, and keeps a Phone/Email chip selector
 * in step with the current token. The constructor sets the bindings first, then the header
 * template, the pull-to-refresh content, and the tap, long-press and chip handlers. The handlers
 * read the view model through the typed BindingContext property.
 */
using System;
using System.Linq;
using Syncfusion.ListView.XForms;
using Syncfusion.XForms.Buttons;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Views;
using Syvatec.Services;
using AlreRa.Forms.Models;
using AlreRa.Forms.ViewModels;
using AlreRa.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitingForActivationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        /// <summary>
        /// Hides the base property with an `as` cast, so it yields null until a
        /// WaitingForActivationViewModel is set; the handlers check for that before using it.
        /// </summary>
        public new WaitingForActivationViewModel BindingContext => base.BindingContext as WaitingForActivationViewModel;

        public WaitingForActivationPage()
        {
            this.InitializeComponent();
            this.SetBindings();

            // Each group header is an ExpanderView holding two labels. The up-arrow text binds to
            // IsExpanded and the down-arrow text to IsNotExpanded. Tapping the header runs the
            // view's own ExpanderCommand, with the view passed as its parameter.
            TokensView.GroupHeaderTemplate = new DataTemplate(() =>
            {
                var view = new ExpanderView();

                var expanded = new Label { TextColor = Color.White, FontSize = 16, Text = "▲ Tokens ▲   (click for candidate details)", VerticalOptions = LayoutOptions.Center };
                expanded.SetBinding(Label.IsVisibleProperty, nameof(ExpanderView.IsExpanded));

                var expanding = new Label { TextColor = Color.White, FontSize = 16, Text = "▼ Tokens ▼   (click for candidate details)", VerticalOptions = LayoutOptions.Center };
                expanding.SetBinding(Label.IsVisibleProperty, nameof(ExpanderView.IsNotExpanded));

                var grid = new Grid { HeightRequest = 60, BackgroundColor = Color.FromHex(Views.Settings.BrandColor), Children = { expanded, expanding } };
                view.SetBinding(ExpanderView.GroupKeyProperty, new Binding("Key"));
                grid.GestureRecognizers.Add(new TapGestureRecognizer { Command = view.ExpanderCommand, CommandParameter = view });

                view.Content = grid;
                return view;
            });

            TokensView.GroupIndentMode = Syncfusion.ListView.XForms.IndentMode.First;

            TokensView.BindingContextChanged += (s, e) =>
            {
                if (BindingContext is null)
                    return;

                // The list is handed to the pull-to-refresh container only after a view model is
                // present.
                this.pullToRefresh.RefreshContent = TokensView;
            };

            TokensView.ItemTapped += TokensView_ItemTapped;

            // Does nothing unless debug is enabled. It copies the tokens to a list and marks the
            // pressed one locked and active. It then sets ItemsSource to null and back to the list
            // so the view redraws.
            TokensView.ItemLongPressed += (sender, e) =>
            {
                e.Handled = false;
                if (!SettingsService.DebugEnabled)
                    return;

                Device.BeginInvokeOnMainThread(() =>
                {
                    var tokens = BindingContext.Tokens.ToList();
                    tokens[e.ItemIndex].IsLocked = true;
                    tokens[e.ItemIndex].IsActive = true;
                    TokensView.ItemsSource = null;
                    TokensView.ItemsSource = tokens;
                });
            };

            this.chipGroup.BindingContextChanged += (s, e) =>
            {
                if (this.BindingContext is null)
                    return;

                if (this.BindingContext.CurrentToken is null)
                    return;

                // The chips are rebuilt on each context change, with Email at index 0 and Phone at
                // index 1. Phone is selected when its value is non-empty, otherwise Email. When
                // both are empty, the selection is left unchanged.
                this.chipGroup.Items.Clear();
                this.chipGroup.Items.Add(new SfChip { Text = "Email" });
                this.chipGroup.Items.Add(new SfChip { Text = "Phone" });
                if (this.BindingContext.CurrentToken.Phone != string.Empty && this.BindingContext.CurrentToken.Phone != null)
                    this.chipGroup.SelectedIndex = 1;
                else if (this.BindingContext.CurrentToken.Email != string.Empty && this.BindingContext.CurrentToken.Email != null)
                    this.chipGroup.SelectedIndex = 0;
                // Reapplies the chip choice whenever the token raises a change named
                // PhoneIsVisible or EmailIsVisible. The visibility values themselves are read from
                // the view model.
                this.BindingContext.CurrentToken.PropertyChanged += (tokenSender, args) =>
                {
                    if (string.Equals(args.PropertyName, nameof(this.BindingContext.PhoneIsVisible)) || string.Equals(args.PropertyName, nameof(this.BindingContext.EmailIsVisible)))
                    {
                        // Phone takes precedence: when both are visible, the Phone chip stays
                        // selected.
                        if (this.BindingContext.PhoneIsVisible)
                            this.chipGroup.SelectedIndex = 1;
                        else if (this.BindingContext.EmailIsVisible)
                            this.chipGroup.SelectedIndex = 0;
                    }
                };
            };
        }

        void SetBindings()
        {
            // Tokens binds two-way, and the scroll area shows only while HasCurrentToken is true.
            // The entries bind through the "Phone.Value" and "Email.Value" paths.
            this.TokensView.SetBinding(SfListView.ItemsSourceProperty, nameof(WaitingForActivationViewModel.Tokens), BindingMode.TwoWay);
            this.ActivateScroll.SetBinding(VisualElement.IsVisibleProperty, nameof(WaitingForActivationViewModel.HasCurrentToken));
            this.ecPhone.SetBinding(Entry.TextProperty, "Phone.Value", BindingMode.TwoWay);
            this.ecEmail.SetBinding(Entry.TextProperty, "Email.Value", BindingMode.TwoWay);
        }

        void TokensView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Ignores a tap that has no data, an index of -1, no tokens, or an event already
            // marked handled.
            if (e is null || e.ItemIndex == -1 || e.ItemData is null)
                return;

            if (BindingContext?.Tokens is null)
                return;

            if (e.Handled)
                return;

            e.Handled = true;

            // An IsLocked value of null counts as unlocked. For example, a token with IsLocked
            // true ignores taps, while one with null is passed to the command.
            if (!((e.ItemData as LoyaltyCustomerActivationToken).IsLocked ?? false))
                BindingContext.SelectTokenToActivateCommand.Execute(e.ItemData as LoyaltyCustomerActivationToken);
        }

        public bool AskBeforeClose()
        {
            // Returning false lets the page close without asking for confirmation.
            return false;
        }

        void ContentPage_BindingContextChanged(object sender, EventArgs e)
        {
        }

        void ContentPage_Appearing(object sender, EventArgs e)
        {
        }
    }
}
