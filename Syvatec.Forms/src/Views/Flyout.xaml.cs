/*
 * Shell code-behind whose view model is static: the first instance creates it and later instances
 * reuse it. The constructor wires the list's scroll events to an end-of-list flag and builds the
 * avatar popup menu. Each time that menu opens, its biometric entry is shown, relabelled or
 * removed. Pop and PopToRoot navigation asks the top page whether it may close. Tab icon and title
 * changes made while pages are pushed are queued and replayed on a pop to root or forced
 * navigation. After each navigation the file sends an "EnableBarcode" message and syncs the
 * selected flyout item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Forms9Patch;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Rg.Plugins.Popup.Services;
using Syncfusion.GridCommon.ScrollAxis;
using Syncfusion.ListView.XForms;
using Syncfusion.ListView.XForms.Control.Helpers;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Realms;

namespace Syvatec.Forms.Views
{
    public partial class Flyout : Xamarin.Forms.Shell
    {
        /// <summary>
        /// Set by every constructor from the XAML tab bar, and read by the actions that SetTab
        /// creates, so those actions need a Flyout to have been constructed first.
        /// </summary>
        public static TabBar TabBars;

        private BubblePopup more;

        private VisualContainer visualContainer;

        private Syncfusion.XForms.Buttons.SfButton biometric;

        /// <summary>
        /// Shared by all instances, so state such as EndReached, the LEDs and the selected item
        /// carries over when the shell is created again.
        /// </summary>
        public static FlyoutViewModel ViewModel { get; set; }

        public Flyout()
        {
            InitializeComponent();
            if (ViewModel == null)
            {
                ViewModel = new FlyoutViewModel();
            }
            BindingContext = ViewModel;
            TabBars = tabBars;
            ViewModel.SetNetworkStatus(Syvatec.IsConnected);
            // The list's visual container exposes its row scrolling, which ScrollRows_Changed
            // watches to track the end of the list.
            visualContainer = SfListViewHelper.GetVisualContainer(listView);
            visualContainer.ScrollRows.Changed += ScrollRows_Changed;
            // Must run after ViewModel is assigned, because every menu button binds its command
            // against it.
            CreateShowMore();
        }

        /// <summary>
        /// Passes straight through to the shared view model, so setting it on any instance changes
        /// the same flag.
        /// </summary>
        public bool OpenFlyout
        {
            get => ViewModel.OpenFlyout;

            set => ViewModel.OpenFlyout = value;
        }

        #region end of scroll

        /// <summary>
        /// EndReached is written as false when the last visible body line is the final display item
        /// and true otherwise. Each branch writes only when the value would change. With 20 items,
        /// a last visible index of 19 gives false and 12 gives true.
        /// </summary>
        private void ScrollRows_Changed(object sender, ScrollChangedEventArgs e)
        {
            if(this.visualContainer.ScrollRows.LastBodyVisibleLineIndex == this.listView.DataSource.DisplayItems.Count - 1)
            {
                if (ViewModel.EndReached)
                {
                    ViewModel.EndReached = false;
                }
            }
            else
            {
                if (!ViewModel.EndReached)
                {
                    ViewModel.EndReached = true;
                }
            }
        }

        #endregion

        public void Refresh()
        {
            ViewModel.Refresh(true);
        }

        #region Biometric

        /// <summary>
        /// Returns None when the fingerprint plugin reports no availability, or when the number of
        /// stored local accounts for the current environment is anything but exactly one. Otherwise
        /// it returns BiometricAuth if the "BiometricAuthenticate" local setting is non-empty and
        /// NormalAuth if it is empty or null.
        /// </summary>
        public static async Task<BiometricAuthenticationEnum> GetBiometricAuthentication()
        {
            if (await CrossFingerprint.Current.IsAvailableAsync(false))
            {
                int account_number = 0;
                Syvatec.RealmDB(realm =>
                {
                    // Environment matching ignores case, and accounts with a null Environment are
                    // never counted. Two matching accounts therefore lead to None.
                    account_number = realm.All<LocalAccount>().Where(i => i.Environment != null && i.Environment.Equals(SyvatecService.Connection.Environment, StringComparison.OrdinalIgnoreCase)).Count();
                });
                if (account_number == 1)
                {
                    return string.IsNullOrEmpty(Syvatec.Load_LocalSettings("BiometricAuthenticate")) ? BiometricAuthenticationEnum.NormalAuth : BiometricAuthenticationEnum.BiometricAuth;
                }
                else
                {
                    return BiometricAuthenticationEnum.None;
                }
            }
            else
            {
                return BiometricAuthenticationEnum.None;
            }
        }

        #endregion

        #region Menu

        /// <summary>
        /// The five buttons are added in a fixed order with the biometric button third, at index 2.
        /// ShowMore depends on that position when it reinserts the button. Each button binds its
        /// Command by name against the shared view model.
        /// </summary>
        public void CreateShowMore()
        {
            var passwordBtn = new Syncfusion.XForms.Buttons.SfButton
            {
                WidthRequest = 196,
                Style = (Style)Syvatec.App.Resources["MENU"],
                Text = AppResources.ChangePassword,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            passwordBtn.BindingContext = ViewModel;
            passwordBtn.SetBinding(Syncfusion.XForms.Buttons.SfButton.CommandProperty, "ChangePasswordCommand");
            var avatarBtn = new Syncfusion.XForms.Buttons.SfButton
            {
                WidthRequest = 196,
                Style = (Style)Syvatec.App.Resources["MENU"],
                Text = AppResources.ChangeAvatar,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            avatarBtn.BindingContext = ViewModel;
            avatarBtn.SetBinding(Syncfusion.XForms.Buttons.SfButton.CommandProperty, "ChangeAvatarCommand");
            biometric = new Syncfusion.XForms.Buttons.SfButton
            {
                WidthRequest = 276,
                Style = (Style)Syvatec.App.Resources["MENU"],
                Text = AppResources.SetBiometricAuthentication,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            biometric.BindingContext = ViewModel;
            biometric.SetBinding(Syncfusion.XForms.Buttons.SfButton.CommandProperty, "SetBiometricAuthenticateCommand");
            var qrCodeBtn = new Syncfusion.XForms.Buttons.SfButton
            {
                WidthRequest = 196,
                Style = (Style)Syvatec.App.Resources["MENU"],
                Text = AppResources.CreateQrCode,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            qrCodeBtn.BindingContext = ViewModel;
            qrCodeBtn.SetBinding(Syncfusion.XForms.Buttons.SfButton.CommandProperty, "CreateQrCodeCommand");
            var nfcBtn = new Syncfusion.XForms.Buttons.SfButton
            {
                WidthRequest = 196,
                Style = (Style)Syvatec.App.Resources["MENU"],
                Text = AppResources.WriteNFC,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            nfcBtn.BindingContext = ViewModel;
            nfcBtn.SetBinding(Syncfusion.XForms.Buttons.SfButton.CommandProperty, "WriteNfcCommand");
            var stack = new StackLayout
            {
                Children =
                {
                    passwordBtn,
                    avatarBtn,
                    biometric,
                    qrCodeBtn,
                    nfcBtn
                }
            };
            // The popup is anchored to the avatar. Its background follows the "Elevation" dynamic
            // resource, so a theme change updates it without rebuilding the menu.
            more = new BubblePopup(Avatar, TimeSpan.Zero)
            {
                Content = stack,
                OutlineRadius = 4,
                OutlineColor = Xamarin.Forms.Color.Transparent,
                OutlineWidth = 0,
                PointerLength = 0,
                HasShadow = true,
                Padding = new Thickness(8),
            };
            more.SetDynamicResource(PopupBase.BackgroundColorProperty, "Elevation");
        }

        private void Avatar_Clicked(object sender, EventArgs e)
        {
            // The command states are refreshed before the menu is shown, so the enabled state of
            // the password and avatar entries matches current conditions.
            ViewModel.ChangePasswordCommand.ChangeCanExecute();
            ViewModel.ChangeAvatarCommand.ChangeCanExecute();
            ShowMore(true);
        }

        /// <summary>
        /// The method is async void, so callers cannot await it. The menu's visibility changes only
        /// after the biometric check finishes.
        /// </summary>
        public async void ShowMore(bool visible)
        {
            if(biometric != null)
            {
                var stack = more.Content as StackLayout;
                switch(await GetBiometricAuthentication())
                {
                    case BiometricAuthenticationEnum.BiometricAuth:
                        if (!stack.Children.Contains(biometric))
                        {
                            // Inserting at index 2 restores the original order. This always has
                            // room because only the biometric button is ever removed, so the
                            // password and avatar buttons stay at indices 0 and 1.
                            stack.Children.Insert(2, biometric);
                        }
                        biometric.Text = AppResources.RemoveBiometricAuthentication;
                        break;
                    case BiometricAuthenticationEnum.NormalAuth:
                        if (!stack.Children.Contains(biometric))
                        {
                            stack.Children.Insert(2, biometric);
                        }
                        biometric.Text = AppResources.SetBiometricAuthentication;
                        break;
                    // With no biometric option, the entry is removed rather than disabled, so the
                    // menu shrinks to four buttons.
                    case BiometricAuthenticationEnum.None:
                        if (stack.Children.Contains(biometric))
                        {
                            stack.Children.Remove(biometric);
                        }
                        break;
                }
            }
            more.IsVisible = visible;
        }

        #endregion

        #region Menu LED

        /// <summary>
        /// Indices 0 to 3 map to Led_1 to Led_4, and any other index is silently ignored. Each call
        /// assigns a fresh LedViewModel.
        /// </summary>
        public void SetLed(int index, LedTypeEnum type)
        {
            switch (index)
            {
                case 0:
                    ViewModel.Led_1 = new LedViewModel(type);
                    break;
                case 1:
                    ViewModel.Led_2 = new LedViewModel(type);
                    break;
                case 2:
                    ViewModel.Led_3 = new LedViewModel(type);
                    break;
                case 3:
                    ViewModel.Led_4 = new LedViewModel(type);
                    break;
            }
        }

        #endregion

        #region Navigation

        public static bool ForceNavigateToRoot { get; set; }

        protected override async void OnNavigating(ShellNavigatingEventArgs args)
        {
            ///CANCEL
            if (args.Source == ShellNavigationSource.Pop || (!ForceNavigateToRoot && args.Source == ShellNavigationSource.PopToRoot))
            {
                // Navigation goes ahead unless the top page implements ICanCancelClosePage and its
                // CheckIfClose returns false. A modal page closing (Pop too) leaves that page open,
                // so it is not asked.
                var continueNavigation = true;
                if (Navigation.ModalStack.Count == 0 && Navigation.NavigationStack.LastOrDefault() is ICanCancelClosePage page)
                {
                    continueNavigation = await page.CheckIfClose();
                }
                if (!continueNavigation)
                {
                    args.Cancel();
                }
                else if(DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    // On iOS, navigating back into a "//main/" route sends EnableBarcode on the
                    // main thread after a 200 ms delay. That task is not awaited, so navigation
                    // does not wait for it.
                    if(args.Target.Location.OriginalString.StartsWith("//main/"))
                    {
                        Task.Delay(200).ContinueWith(f => Syvatec.InvokeOnMainThread(() => MessagingCenter.Send<object>(SyvatecService.MessageHub, "EnableBarcode")));
                    }
                }
            }

            //RESET PAGE TO A TAB VALUE (NOT FlyOutPage)
            if (ForceNavigateToRoot || args.Source == ShellNavigationSource.PopToRoot)
            {
                // Queued tab updates are applied in the order SetTab queued them, and each is
                // applied only once because Dequeue empties the queue.
                while (SetTabOnPopToRoot.Count > 0)
                {
                    SetTabOnPopToRoot.Dequeue().Invoke();
                }
            }
            // Cleared after every navigation, so a forced root navigation applies to one
            // navigation only.
            ForceNavigateToRoot = false;
        }

        /// <summary>
        /// Holds the tab updates that SetTab deferred while pages were pushed, until OnNavigating
        /// replays them.
        /// </summary>
        private Queue<Action> SetTabOnPopToRoot = new Queue<Action>();

        public void SetTab(int index, string icon, string description)
        {
            // The closure captures index, icon and description. Index must be valid for
            // TabBars.Items when the action finally runs.
            Action SetTab = () =>
            {
                var iconSource = new FontImageSource()
                {
                    FontFamily = "Icons",
                    Glyph = icon,
                    Size = 24,
                };
                // The icon colour follows the "OnPrimary" resource, so it tracks theme changes.
                iconSource.SetDynamicResource(FontImageSource.ColorProperty, "OnPrimary");
                var tab = TabBars.Items[index];
                tab.Icon = iconSource;
                tab.Title = description;
            };
            // A stack deeper than the root is shown, for example a count of 3, so the tab change
            // waits for the return to root. A count of 1, or a null stack treated as 0, applies it
            // at once.
            if ((Navigation.NavigationStack?.Count ?? 0) > 1)
            {
                SetTabOnPopToRoot.Enqueue(SetTab);
            }
            else
            {
                SetTab();
            }
        }

        public void HideMenu(string text)
        {
            Syvatec.InvokeOnMainThread(() =>
            {
                // Titles are compared from their third character on, so a title "1 Settings"
                // matches the text "Settings". Only the first match is removed.
                var menu = Items.Where(i => i?.Title?.Substring(2) == text)?.FirstOrDefault();
                if (menu != null)
                {
                    var index = Items.IndexOf(menu);
                    Items.RemoveAt(index);
                    // The view model is refreshed after removal so its view reflects the remaining
                    // items. Nothing happens when no title matches.
                    ViewModel.Refresh(true);
                }
            });
        }

        protected override void OnNavigated(ShellNavigatedEventArgs args)
        {
            base.OnNavigated(args);
            // EnableBarcode is sent only when the location actually changes and the new location
            // is not the scanner page, so repeated navigations to the same route send nothing.
            if(last != args.Current.Location.OriginalString)
            {
                last = args.Current.Location.OriginalString;
                if (Shell.Current != null && !last.Contains("ZXingScannerPage"))
                {
                    MessagingCenter.Send<object>(SyvatecService.MessageHub, "EnableBarcode");
                }
            }
            // The shared view model is kept in step with the shell's current item, and it is
            // written only when the two differ.
            if (ViewModel.SelectedFlyoutItem != Shell.Current?.CurrentItem)
            {
                ViewModel.SelectedFlyoutItem = Shell.Current?.CurrentItem;
            }
        }
        /// <summary>
        /// Null until the first navigation completes, so the first navigation always counts as a
        /// change.
        /// </summary>
        private string last;

        #endregion
    }
}
