/*
 * Drives the shell's side menu. It splits the shell items into a scrolling list and a footer,
 * shows up to four status LEDs plus keyed custom ones, and runs account actions: QR code, NFC tag
 * writing, password change, avatar upload and a biometric toggle. Hub messages subscribed in the
 * constructor feed RefreshLed, which updates the matching LED and, for WebSocket or Storage, sends
 * back a combined offline colour. NFC writing depends on OpenFlyout: on non-iOS, opening the menu
 * starts publishing and closing it stops. The QR code and the NFC tag both carry an encrypted
 * compact JSON of the user code and the decrypted password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Media.Abstractions;
using Plugin.NFC;
using Realms;
using Sharpnado.MaterialFrame;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
    public class FlyoutViewModel : BaseViewModel
    {
        bool openFlyout = false;
        /// <summary>
        /// Set while WriteNfcCommand runs. It is also checked by that command's CanExecute, so the
        /// command is disabled during a write and a second tap returns early.
        /// </summary>
        bool Writing;
        /// <summary>
        /// Number of non-"main" shell items, taken from the end, that go to FooterItems instead of
        /// FlyoutItems.
        /// </summary>
        public int FixedItems { get; set; } = 2;
        public IList<ShellItem> FlyoutItems
        {
            // Example: 6 items with one routed "main" leaves 5, and FixedItems 2 gives Take(3), so
            // the first three go here and the last two go to the footer. If FixedItems exceeds the
            // count, Take gets a negative number and returns an empty list.
            get => Shell.Current == null ? null : Shell.Current.Items.Where(i => i.Route != "main").Take(Shell.Current.Items.Count(i => i.Route != "main") - FixedItems).ToList();
        }
        public IList<ShellItem> FooterItems { get => Shell.Current == null ? null : Shell.Current.Items.Where(i => i.Route != "main").TakeLast(FixedItems).ToList(); }

        /// <summary>
        /// Four slots filled by the Led_1..Led_4 setters in that order. A null slot means no LED,
        /// which is why every lookup by type uses ?. and FirstOrDefault.
        /// </summary>
        readonly List<LedViewModel> Leds = new List<LedViewModel>() { null, null, null, null };

        /// <summary>
        /// Only keys already present are updated by "CustomLed" messages; unknown keys are dropped.
        /// </summary>
        public Dictionary<string, LedViewModel> CustomLeds { get; } = new Dictionary<string, LedViewModel>();

        /// <summary>
        /// Entries are toggled by "EnableItemsExt" messages; keys not already present are ignored.
        /// </summary>
        public Dictionary<string, ItemMenuExt> ItemsExt { get; } = new Dictionary<string, ItemMenuExt>();

        public void RefreshLed(LedTypeEnum type, Color color)
        {
            // Only the first LED of the given type is refreshed. If none is registered, nothing
            // changes here, but the offline status below is still recomputed.
            Leds.Where(i => i?.LedType == type).FirstOrDefault()?.Refresh(color);

            switch (type)
            {
                case LedTypeEnum.WebSocket:
                case LedTypeEnum.Storage: RefreshOfflineStatus(); break;
            }
        }

        /// <summary>
        /// Priority is Red, then Orange from either LED, then Gray from Storage only, then Green.
        /// Example: WebSocket Orange and Storage Red sends Red. If neither LED is registered, both
        /// are null and Green is sent.
        /// </summary>
        private void RefreshOfflineStatus()
        {
            var webSocketLed = Leds.Where(i => i?.LedType == LedTypeEnum.WebSocket).FirstOrDefault()?.Status;
            var storageLed = Leds.Where(i => i?.LedType == LedTypeEnum.Storage).FirstOrDefault()?.Status;

            if (webSocketLed == Color.Red || storageLed == Color.Red)
                MessagingCenter.Send(SyvatecService.MessageHub, nameof(RefreshOfflineStatus), Color.Red);
            else if (webSocketLed == Color.Orange || storageLed == Color.Orange)
                MessagingCenter.Send(SyvatecService.MessageHub, nameof(RefreshOfflineStatus), Color.Orange);
            else if (storageLed == Color.Gray)
                MessagingCenter.Send(SyvatecService.MessageHub, nameof(RefreshOfflineStatus), Color.Gray);
            else MessagingCenter.Send(SyvatecService.MessageHub, nameof(RefreshOfflineStatus), Color.Green);
        }


        /// <summary>
        /// Opening the menu refreshes battery, connectivity and memory. On non-iOS, every open or
        /// close also turns NFC publishing on or off to match.
        /// </summary>
        public bool OpenFlyout
        {
            set
            {
                SetProperty(ref openFlyout, value);
                if (value)
                {
                    // The task is not awaited, so the setter returns at once and the battery and
                    // connectivity results arrive later through hub messages.
                    Task.Run(async () =>
                    {
                        Syvatec.GetBatteryStatus(true);
                        await Syvatec.GetConnectivityStatus(true);
                    });

                    RefreshLed(LedTypeEnum.Memory, DependencyService.Get<IMemoryService>().GetMemoryStatus());
                }

                if (Device.RuntimePlatform != Device.iOS)
                    EnableWriteTag(value);
            }
            get => openFlyout;
        }

        public Command ChangePasswordCommand { get; private set; }
        public Command ChangeAvatarCommand { get; private set; }
        public Command CreateQrCodeCommand { get; private set; }
        public Command WriteNfcCommand { get; private set; }
        public Command TapQuickMode { get; private set; }
        public Command SetBiometricAuthenticateCommand { get; private set; }
        public Command<ShellItem> ShellItemCommand { get; private set; }

        /// <summary>
        /// Holds the tag last found by NFC_OnTagDiscovered. On Android, WriteNfcCommand polls this
        /// field until it is non-null.
        /// </summary>
        ITagInfo tagInfo;
        public ITagInfo TagInfo
        {
            set
            {
                SetProperty(ref tagInfo, value);
                // Raising CanExecuteChanged is sent to the main thread because this setter runs
                // from NFC event handlers as well as from UI code.
                Syvatec.InvokeOnMainThread(() => WriteNfcCommand.ChangeCanExecute());
            }
            get => tagInfo;
        }

        /// <summary>
        /// Does nothing while the menu is closed. If NFC is unavailable, it only clears the tag.
        /// </summary>
        public async Task WriteNFC()
        {
            if (!OpenFlyout) return;

            if (!NFC.IsAvailable)
            {
                TagInfo = null;
                return;
            }

            IsBusy = true;
            // Short yield so the IsBusy change can reach the UI before the blocking publish call.
            await Task.Delay(10);

            var content = new JObject() { { "u", CurrentUser.UserCode }, { "p", CurrentUser.Password?.Decrypt() } };

            // Success is not handled here. It arrives through NFC_OnMessagePublished, which clears
            // IsBusy. On failure, this block clears IsBusy itself and re-arms publishing on
            // non-iOS.
            try { NFC.Publish(TagInfo, content.ToString(Formatting.None).EncryptToBytes()); }
            catch (Exception exception)
            {
                System.Console.WriteLine("FlyoutViewModel.NFC_Clicked: Throw Exceptions " + exception.Message);
                IsBusy = false;
                await Syvatec.DisplayAlert(exception.Message);
                if (Device.RuntimePlatform != Device.iOS)
                    EnableWriteTag(true);
            }

            // The tag is cleared whether or not the write worked, so each write needs a freshly
            // discovered tag.
            TagInfo = null;
        }

        /// <summary>
        /// Always stops publishing and clears the tag first. When enabling, each handler is removed
        /// before being added, so repeated opens never attach a handler twice. Does nothing if NFC
        /// is unavailable.
        /// </summary>
        private void EnableWriteTag(bool enabled)
        {
            if (NFC.IsAvailable)
            {
                TagInfo = null;
                NFC.StopPublish();
                if (enabled)
                {
                    NFC.OnTagDiscovered -= NFC_OnTagDiscovered;
                    NFC.OnMessagePublished -= NFC_OnMessagePublished;
                    NFC.OnTagDiscovered += NFC_OnTagDiscovered;
                    NFC.OnMessagePublished += NFC_OnMessagePublished;
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        NFC.OnReadingSessionCancelled -= NFC_OnReadingSessionCancelled;
                        NFC.OnReadingSessionCancelled += NFC_OnReadingSessionCancelled;
                    }
                    NFC.StartPublish();
                }
                else
                {
                    NFC.OnTagDiscovered -= NFC_OnTagDiscovered;
                    NFC.OnMessagePublished -= NFC_OnMessagePublished;
                    if (Device.RuntimePlatform == Device.iOS)
                        NFC.OnReadingSessionCancelled -= NFC_OnReadingSessionCancelled;
                }
            }
        }

        /// <summary>
        /// On iOS, closing the reading session without writing resets the tag and the busy state.
        /// </summary>
        private void NFC_OnReadingSessionCancelled(object sender, EventArgs e)
        {
            TagInfo = null;
            IsBusy = false;
        }

        /// <summary>
        /// Ignored if the menu was closed meanwhile. On non-iOS, EnableWriteTag(true) stops and
        /// restarts publishing so another tag can be written.
        /// </summary>
        private async void NFC_OnMessagePublished(object sender, EventArgs e)
        {
            if (!OpenFlyout) return;

            IsBusy = false;
            await Syvatec.DisplayAlert(AppResources.NFCWritingWasSuccessful);
            if (Device.RuntimePlatform != Device.iOS)
                EnableWriteTag(true);
        }

        /// <summary>
        /// On iOS the write follows discovery at once. On Android the tag is only stored, and the
        /// polling loop in WriteNfcCommand picks it up.
        /// </summary>
        private async void NFC_OnTagDiscovered(object sender, ITagInfo tagInfo)
        {
            if (!OpenFlyout) return;

            TagInfo = tagInfo;
            if (Device.RuntimePlatform == Device.iOS) await WriteNFC();
        }

        /// <summary>
        /// Sets the last known status without side effects, so a later "ConnectivityStatus" message
        /// with the same value is ignored.
        /// </summary>
        public void SetNetworkStatus(Syvatec.NetworkAccessEnum status) => network_status = status;

        Syvatec.NetworkAccessEnum network_status;
        Color webSocketColor;
        MaterialFrame.BlurStyle materialBlurStyle;

        public MaterialFrame.BlurStyle MaterialBlurStyle
        {
            set => SetProperty(ref materialBlurStyle, value);
            get => materialBlurStyle;
        }

        /// <summary>
        /// Bindable flag only; nothing in this class reads it.
        /// </summary>
        bool endReached = false;

        public bool EndReached
        {
            set => SetProperty(ref endReached, value);
            get => endReached;
        }

        public FlyoutViewModel()
        {
            Title = Syvatec.Name;

            // Items that implement IMenuItemController are activated directly. Other items first
            // close the menu, wait, show busy, and then become both the current shell item and the
            // selected one.
            ShellItemCommand = new Command<ShellItem>(async (item) =>
            {
                // A haptic failure is logged and ignored so navigation still happens.
                try { HapticFeedback.Perform(HapticFeedbackType.Click); }
                catch(Exception exception) { System.Console.WriteLine("FlyoutViewModel.ShellItemCommand: Throw Exceptions " + exception.Message); }

                if (item is IMenuItemController controller)
                    controller.Activate();
                else
                {
                    Shell.Current.FlyoutIsPresented = false;
                    await Task.Delay(200);
                    IsBusy = true;
                    await Task.Delay(50);
                    SelectedFlyoutItem = Shell.Current.CurrentItem = item;
                    IsBusy = false;
                }
            });

            // With a null source filter, each handler runs for messages from any sender on the
            // hub.
            MessagingCenter.Subscribe<object, CustomLedData>(SyvatecService.MessageHub, "CustomLed", CustomLedSubscription, null);
            MessagingCenter.Subscribe<object, bool>(SyvatecService.MessageHub, "IsLogged", IsLoggedSubscription, null);
            MessagingCenter.Subscribe<object, Color>(SyvatecService.MessageHub, "BatteryStatus", BatteryStatusSubscription, null);
            MessagingCenter.Subscribe<object, Color>(SyvatecService.MessageHub, "WebSocketStatus", WebSocketStatusSubscription, null);
            MessagingCenter.Subscribe<object, Color>(SyvatecService.MessageHub, "StorageStatus", StorageStatusSubscription, null);
            MessagingCenter.Subscribe<object, EnableItemsExt[]>(SyvatecService.MessageHub, "EnableItemsExt", EnableItemsExtSubscription, null);
            MessagingCenter.Subscribe<object, Syvatec.NetworkAccessEnum>(SyvatecService.MessageHub, "ConnectivityStatus", ConnectivityStatusSubscription, null);
            MessagingCenter.Subscribe<object>(SyvatecService.MessageHub, "RefreshUI", RefreshUISubscription, null);
            MessagingCenter.Subscribe<object, bool>(SyvatecService.MessageHub, "NFCEnabled", NFCEnabledSubscription, null);

            TapQuickMode = new Command(() => QuickMode = !QuickMode);

            // Needs the password to be confirmed first. IsBusy stays on until the QR page's Show
            // call returns.
            CreateQrCodeCommand = new Command(async () =>
            {
                (Shell.Current as Flyout).ShowMore(false);

                Shell.Current.FlyoutIsPresented = false;
                await Task.Delay(300);
                if (await Syvatec.PasswordRequest())
                {
                    IsBusy = true;
                    await Task.Delay(50);
                    var content = new JObject() { { "u", CurrentUser.UserCode }, { "p", CurrentUser.Password?.Decrypt() } };
                    await Syvatec.Show(new Views.QRCodePage(content.ToString(Formatting.None).Encrypt()));
                    IsBusy = false;
                }
            });

            // Only enabled while NFC is available and no write is running. On iOS, EnableWriteTag
            // opens a session and writing continues in NFC_OnTagDiscovered. On Android, a popup
            // waits for a tag or a cancel.
            WriteNfcCommand = new Command(async () =>
            {
                (Shell.Current as Flyout).ShowMore(false);
                if (Writing) return;

                Writing = true;
                Syvatec.InvokeOnMainThread(() => WriteNfcCommand.ChangeCanExecute());

                if (await Syvatec.PasswordRequest())
                {
                    if (Device.RuntimePlatform == Device.iOS)
                        EnableWriteTag(true);
                    else
                    {
                        WaitingNFCPopup popup = new WaitingNFCPopup();
                        await popup.Show();
                        while (tagInfo == null && !popup.Cancel) await Task.Delay(100);
                        // If the popup was cancelled, no write is tried.
                        if (!popup.Cancel)
                        {
                            await popup.Hide();
                            await WriteNFC();
                        }
                        popup = null;
                    }
                }

                Writing = false;
                Syvatec.InvokeOnMainThread(() => WriteNfcCommand.ChangeCanExecute());
            }, () => NFC.IsAvailable && !Writing);

            // Only enabled when user info is loaded and the user is not external; the same
            // condition applies to the avatar command.
            ChangePasswordCommand = new Command(async () =>
            {
                (Shell.Current as Flyout).ShowMore(false);

                Shell.Current.FlyoutIsPresented = false;
                await Task.Delay(300);
                IsBusy = true;
                await Task.Delay(50);
                ChangePasswordPopup popup = new ChangePasswordPopup();
                await popup.Show();
                IsBusy = false;
            }, () => SyvatecService.UserInfo != null && !SyvatecService.UserInfo.externaluser);

            ChangeAvatarCommand = new Command(async () =>
            {
                (Shell.Current as Flyout).ShowMore(false);

                Shell.Current.FlyoutIsPresented = false;
                await Task.Delay(300);

                MediaFile file = await Plugin.Media.CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                {
                    PhotoSize = PhotoSize.Small
                });
                // A cancelled picker returns null, and the command ends without touching the
                // avatar.
                if (file == null) return;

                // While loadingAvatar is true, Avatar returns null so the old image is hidden
                // during the upload.
                loadingAvatar = true;
                OnPropertyChanged(nameof(Avatar));

                await Task.Delay(50);

                var result = await SyvatecService.ChangeUserAvatar(Path.GetFileName(file.Path), file.GetStream());
                if (result != null)
                {
                    // The scheme follows Connection.IsSecure, and the auth token is passed in the
                    // query string.
                    var avatar = await Syvatec.DownloadImage(new Uri(SyvatecService.Connection.IsSecure ? $"https://{SyvatecService.Connection.SyvatecHost}{result.url}?Authorization={SyvatecService.Connection.AuthToken}" : $"http://{SyvatecService.Connection.SyvatecHost}{result.url}?Authorization={SyvatecService.Connection.AuthToken}" ), SyvatecService.UserInfo.userid);
                    Syvatec.RealmDB((realm) =>
                    {
                        realm.Write(() =>
                        {
                            SyvatecService.CurrentUser.Avatar = avatar;
                            // With update: true, the stored account record is replaced rather than
                            // added twice.
                            realm.Add(SyvatecService.CurrentUser, update: true);
                        });
                        realm.Refresh();
                    });
                }
                // This runs even when the upload returned null, so the previous avatar is shown
                // again.
                loadingAvatar = false;
                OnPropertyChanged(nameof(Avatar));
                file.Dispose();
            }, () => SyvatecService.UserInfo != null && !SyvatecService.UserInfo.externaluser);

            SetBiometricAuthenticateCommand = new Command(async () =>
            {
                (Shell.Current as Flyout).ShowMore(false);

                Shell.Current.FlyoutIsPresented = false;
                await Task.Delay(300);

                // Acts as a toggle: a non-empty stored value is cleared; otherwise the encrypted
                // connection password is stored.
                if (!string.IsNullOrEmpty(Syvatec.Load_LocalSettings("BiometricAuthenticate")))
                    Syvatec.Save_LocalSettings("BiometricAuthenticate", null, false);
                else
                    Syvatec.Save_LocalSettings("BiometricAuthenticate", SyvatecService.Connection.Password.Encrypt(), false);
            });

            // Sets the header image, text colour and blur style once at construction.
            RefreshUI();
        }

        /// <summary>
        /// Ignored while the menu is closed, so NFC is only re-armed for an open menu.
        /// </summary>
        private void NFCEnabledSubscription(object sender, bool isEnabled)
        {
            if (!OpenFlyout) return;

            if (Device.RuntimePlatform != Device.iOS)
                EnableWriteTag(isEnabled);
        }

        private void RefreshUISubscription(object sender)
        {
            RefreshUI();
        }

        private async void ConnectivityStatusSubscription(object sender, Syvatec.NetworkAccessEnum status)
        {
            // Only a change in status is acted on; network_status is updated at the end.
            if (network_status != status)
            {
                if (status == Syvatec.NetworkAccessEnum.Syvatec)
                {
                    // Read before the login attempt, so SyncAll below is skipped when this pass
                    // had to log in again.
                    var userInfoEmpty = SyvatecService.UserInfo == null;
                    if (IsLogged && userInfoEmpty)
                    {
                        // If the login fails, connectivity is queried again and the method returns
                        // before updating network_status. The next message with the same status is
                        // then handled again.
                        if (!await SyvatecService.LoginAsync((exception) => Syvatec.InvokeOnMainThread(async () => await Syvatec.DisplayAlert(exception.Message)), SyvatecService.Connection, false))
                        {
                            await Syvatec.GetConnectivityStatus(true);
                            return;
                        }

                        if (SyvatecService.LoadStoreOperator) SyvatecService.LoadCurrentStoreOperator();
                    }
                    else RefreshLed(LedTypeEnum.WebSocket, webSocketColor);

                    RefreshConnectStatus(true);
                    if (!userInfoEmpty) await SyvatecService.SyncAll();
                }
                else
                {
                    RefreshConnectStatus(false);
                }
            }
            network_status = status;
        }

        private void EnableItemsExtSubscription(object sender, EnableItemsExt[] items)
        {
            // A null array is ignored, and keys not in ItemsExt are skipped.
            if (items != null)
                foreach (var item in items)
                    if (ItemsExt.ContainsKey(item.Key))
                    {
                        ItemsExt[item.Key].IsEnabled = item.IsEnabled;
                    }
        }

        private void StorageStatusSubscription(object sender, Color status) => RefreshLed(LedTypeEnum.Storage, status);

        private void WebSocketStatusSubscription(object sender, Color status)
        {
            // The raw colour is cached so ConnectivityStatusSubscription can reapply it later.
            // Without a Syvatec connection, the LED is shown Red regardless of the colour
            // received.
            webSocketColor = status;
            if (Syvatec.IsConnected != Syvatec.NetworkAccessEnum.Syvatec) status = Color.Red;
            RefreshLed(LedTypeEnum.WebSocket, status);
        }

        private void BatteryStatusSubscription(object sender, Color status) => RefreshLed(LedTypeEnum.Battery, status);

        private void IsLoggedSubscription(object sender, bool logged)
        {
            // IsLogged raises bindings, so the update is run on the main thread.
            Syvatec.InvokeOnMainThread(() => IsLogged = logged);
        }

        private void CustomLedSubscription(object sender, CustomLedData data)
        {
            // Unknown keys are ignored; known ones are updated on the main thread.
            if (CustomLeds.ContainsKey(data.Key))
                Syvatec.InvokeOnMainThread(() =>
                {
                    CustomLeds[data.Key].Status = data.Status;
                });
        }

        void RefreshUI()
        {
            // The text is chosen to contrast with the header image. A dark image in dark mode uses
            // "OnBackground", and a dark image in light mode uses "Background"; a light image
            // reverses both.
            HeaderTextColor = Syvatec.HeaderImageIsDark ? (Color)Syvatec.App.Resources[Syvatec.DarkMode ? "OnBackground" : "Background"] : (Color)Syvatec.App.Resources[Syvatec.DarkMode ? "Background" : "OnBackground"];
            HeaderImage = string.IsNullOrEmpty(Syvatec.HeaderImagePath) ? Syvatec.DefaultHeaderImage : ImageSource.FromFile(Syvatec.HeaderImagePath);

            MaterialBlurStyle = Syvatec.DarkMode ? MaterialFrame.BlurStyle.Dark : MaterialFrame.BlurStyle.ExtraLight;
        }

        bool _isLogged = false;

        public bool IsLogged
        {
            get => _isLogged;
            set
            {
                // Refresh(false) updates user and connection bindings but not the menu lists.
                SetProperty(ref _isLogged, value);
                Refresh(false);
            }
        }

        private void RefreshConnectStatus(bool value)
        {
            // Going offline forces both LEDs Red, so RefreshOfflineStatus sends Red.
            if (!value)
            {
                RefreshLed(LedTypeEnum.WebSocket, Color.Red);
                RefreshLed(LedTypeEnum.Storage, Color.Red);
            }
            HeaderImage = string.IsNullOrEmpty(Syvatec.HeaderImagePath) ? Syvatec.DefaultHeaderImage : ImageSource.FromFile(Syvatec.HeaderImagePath);

            OnPropertyChanged(nameof(Info));
            OnPropertyChanged(nameof(Store));
        }

        LedViewModel led_1;
        /// <summary>
        /// Each Led_n setter also writes slot n-1 of Leds; this is how RefreshLed finds the LED.
        /// Led_2 to Led_4 follow the same pattern.
        /// </summary>
        public LedViewModel Led_1
        {
            set
            {
                SetProperty(ref led_1, value);
                OnPropertyChanged(nameof(Led_1_IsVisible));
                Leds[0] = value;
            }
            get => led_1;
        }

        /// <summary>
        /// True once an LED is assigned to this slot.
        /// </summary>
        public bool Led_1_IsVisible => led_1 != null;

        LedViewModel led_2;
        public LedViewModel Led_2
        {
            set
            {
                SetProperty(ref led_2, value);
                OnPropertyChanged(nameof(Led_2_IsVisible));
                Leds[1] = value;
            }
            get => led_2;
        }

        public bool Led_2_IsVisible => led_2 != null;

        LedViewModel led_3;
        public LedViewModel Led_3
        {
            set
            {
                SetProperty(ref led_3, value);
                OnPropertyChanged(nameof(Led_3_IsVisible));
                Leds[2] = value;
            }
            get => led_3;
        }

        public bool Led_3_IsVisible => led_3 != null;

        LedViewModel led_4;
        public LedViewModel Led_4
        {
            set
            {
                SetProperty(ref led_4, value);
                OnPropertyChanged(nameof(Led_4_IsVisible));
                Leds[3] = value;
            }
            get => led_4;
        }

        public bool Led_4_IsVisible => led_4 != null;

        /// <summary>
        /// Example: name "X" and number "A1" give "X (A1)". Without a number it gives the name
        /// alone, or "" if the name is null.
        /// </summary>
        public string DeviceName => string.IsNullOrEmpty(SyvatecService.DeviceNo) ? SyvatecService.DeviceName ?? "" : $"{SyvatecService.DeviceName} ({SyvatecService.DeviceNo})";

        /// <summary>
        /// Shows the Disconnected text unless user info exists and the connection status is
        /// Syvatec.
        /// </summary>
        public string Info => SyvatecService.UserInfo == null || Syvatec.IsConnected != Syvatec.NetworkAccessEnum.Syvatec ? AppResources.Disconnected : $"{SyvatecService.UserInfo.environmentname} @ {SyvatecService.Connection.SyvatecHost}";
        /// <summary>
        /// Null when no store code is set.
        /// </summary>
        public string Store => !string.IsNullOrEmpty(SyvatecService.Connection.StoreCode) ? $"{SyvatecService.Connection.StoreCode} - {SyvatecService.Connection.StoreDescription}" : null;
        public LocalAccount CurrentUser => SyvatecService.CurrentUser;

        public bool QuickMode
        {
            set
            {
                // While Refresh raises the QuickMode notification, any value set is ignored, so
                // the stored mode is not overwritten.
                if (refreshing) return;

                Syvatec.QuickMode = value;
                SetProperty(ref quickMode, value);
            }
            // The value lives in Syvatec.QuickMode; the quickMode field is only used to raise the
            // change.
            get => Syvatec.QuickMode;
        }
        bool refreshing, quickMode;

        /// <summary>
        /// With fromApp true, the menu lists and QuickMode are also re-evaluated; QuickMode is
        /// notified under the refreshing guard.
        /// </summary>
        public void Refresh(bool fromApp = false)
        {
            OnPropertyChanged(nameof(HeaderImage));
            OnPropertyChanged(nameof(DeviceName));
            OnPropertyChanged(nameof(Info));
            OnPropertyChanged(nameof(CurrentUser));
            OnPropertyChanged(nameof(Avatar));
            OnPropertyChanged(nameof(Store));

            if (fromApp)
            {
                OnPropertyChanged(nameof(FlyoutItems));
                refreshing = true;
                OnPropertyChanged(nameof(FooterItems));
                OnPropertyChanged(nameof(QuickMode));
                refreshing = false;
            }
        }

        object selectedFlyoutItem;
        public object SelectedFlyoutItem
        {
            set
            {
                // FlyoutItems is raised as well, so the list is rebuilt from the shell's current
                // items.
                SetProperty(ref selectedFlyoutItem, value);
                OnPropertyChanged(nameof(FlyoutItems));
            }
            get => selectedFlyoutItem;
        }

        ImageSource headerImage;
        public ImageSource HeaderImage
        {
            set => SetProperty(ref headerImage, value);
            get => headerImage;
        }

        Color headerTextColor;
        public Color HeaderTextColor
        {
            set => SetProperty(ref headerTextColor, value);
            get => headerTextColor;
        }

        bool loadingAvatar;
        /// <summary>
        /// Returns null during an avatar upload; otherwise it returns the current account's avatar,
        /// or null if there is no current account.
        /// </summary>
        public string Avatar => loadingAvatar ? null : SyvatecService.CurrentUser?.Avatar;
    }
}
