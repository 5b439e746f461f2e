/*
 * Keeps the home screen's bindable look and sync state in step with messages sent from
 * SyvatecService.MessageHub. The constructor picks colors, styles and images from Syvatec.UISetup,
 * then subscribes three handlers. A "RefreshUI" message repeats those same picks.
 * "RefreshOfflineStatus" pushes a color into OfflineStatus, whose setter derives the track color
 * and the indeterminate flag. "SetDownloadProgress" rescales a percentage into DownloadProgress.
 * Setting Updating also controls whether the device screen stays on.
 */
using System;
using Xamarin.Forms;
using Forms = Xamarin.Forms;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Syvatec.Forms;
using Xamarin.Forms.Xaml;
using Syvatec.Forms.ViewModels;
using Xamarin.Essentials;

namespace AlreRa.Forms.ViewModels
{
    public class HomeViewModel : BaseViewModel
    {
        private bool _isLogged;
        public bool IsLogged
        {
            get { return _isLogged; }
            set { SetProperty(ref _isLogged, value); }
        }

        private bool _updating;
        public bool Updating
        {
            get { return _updating; }
            set
            {
                SetProperty(ref _updating, value);
                // Runs after the bound value changes, so the display stays awake while Updating is
                // true and may sleep again once it is set back to false.
                DeviceDisplay.KeepScreenOn = value;
            }
        }

        public HomeViewModel()
        {
            Title = Syvatec.Forms.Syvatec.Name;

            //Subscribe offline status change
            MessagingCenter.Subscribe<object, int>(SyvatecService.MessageHub, "SetDownloadProgress", SetDownloadProgressSubscription);
            // Each subscription passes MessageHub as its source, so only messages sent from that
            // object reach these handlers. The payload type must also match: int for progress,
            // Color for status and none for RefreshUI.
            MessagingCenter.Subscribe<object, Xamarin.Forms.Color>(SyvatecService.MessageHub, "RefreshOfflineStatus", RefreshOfflineStatusSubscription);
            MessagingCenter.Subscribe<object>(SyvatecService.MessageHub, "RefreshUI", RefreshUISubscription);

            //Set default colors
            InputLeadingColor = Syvatec.Forms.Syvatec.UISetup.BackgroundImageIsDark ? (Color)(Syvatec.Forms.Syvatec.App.Resources["OnContainer_OnPrimary"]) : (Color)(Syvatec.Forms.Syvatec.App.Resources["OnContainer_OnSurface"]);
            // A dark background image selects the OnPrimary resource of each pair and a light one
            // selects OnSurface. Every key must exist in App.Resources, because the indexer lookup
            // throws on a missing key.
            EntryStyle = Syvatec.Forms.Syvatec.UISetup.BackgroundImageIsDark ? (Style)(Syvatec.Forms.Syvatec.App.Resources["Entry_OnPrimary"]) : (Style)(Syvatec.Forms.Syvatec.App.Resources["Entry_OnSurface"]);
            InputLayoutStyle = Syvatec.Forms.Syvatec.UISetup.BackgroundImageIsDark ? (Style)(Syvatec.Forms.Syvatec.App.Resources["InputLayout_OnPrimary_LeadingViewInside"]) : (Style)(Syvatec.Forms.Syvatec.App.Resources["InputLayout_OnSurface_LeadingViewInside"]);

            //Set default images
            BackgroundImage = string.IsNullOrEmpty(Syvatec.Forms.Syvatec.UISetup.BackgroundImagePath) ? Forms9Patch.ImageSource.FromMultiResource("AlreRa.Forms.Resources.Images.Background") : ImageSource.FromFile(Syvatec.Forms.Syvatec.UISetup.BackgroundImagePath);
            // A null or empty path falls back to the embedded multi-resource image; any other
            // value is loaded as a file path.
            LogoImage = string.IsNullOrEmpty(Syvatec.Forms.Syvatec.UISetup.LogoImagePath) ? Forms9Patch.ImageSource.FromMultiResource("AlreRa.Forms.Resources.Images.Logo") : ImageSource.FromFile(Syvatec.Forms.Syvatec.UISetup.LogoImagePath);
        }

        /// <summary>
        /// Repeats the constructor's color, style and image choices, so a later change to UISetup,
        /// such as BackgroundImageIsDark flipping, reaches the bound view without rebuilding this
        /// view model.
        /// </summary>
        private void RefreshUISubscription(object sender)
        {
            InputLeadingColor = Syvatec.Forms.Syvatec.UISetup.BackgroundImageIsDark ? (Color)(Syvatec.Forms.Syvatec.App.Resources["OnContainer_OnPrimary"]) : (Color)(Syvatec.Forms.Syvatec.App.Resources["OnContainer_OnSurface"]);
            EntryStyle = Syvatec.Forms.Syvatec.UISetup.BackgroundImageIsDark ? (Style)(Syvatec.Forms.Syvatec.App.Resources["Entry_OnPrimary"]) : (Style)(Syvatec.Forms.Syvatec.App.Resources["Entry_OnSurface"]);
            InputLayoutStyle = Syvatec.Forms.Syvatec.UISetup.BackgroundImageIsDark ? (Style)(Syvatec.Forms.Syvatec.App.Resources["InputLayout_OnPrimary_LeadingViewInside"]) : (Style)(Syvatec.Forms.Syvatec.App.Resources["InputLayout_OnSurface_LeadingViewInside"]);

            //Set default images
            BackgroundImage = string.IsNullOrEmpty(Syvatec.Forms.Syvatec.UISetup.BackgroundImagePath) ? Forms9Patch.ImageSource.FromMultiResource("AlreRa.Forms.Resources.Images.Background") : ImageSource.FromFile(Syvatec.Forms.Syvatec.UISetup.BackgroundImagePath);
            LogoImage = string.IsNullOrEmpty(Syvatec.Forms.Syvatec.UISetup.LogoImagePath) ? Forms9Patch.ImageSource.FromMultiResource("AlreRa.Forms.Resources.Images.Logo") : ImageSource.FromFile(Syvatec.Forms.Syvatec.UISetup.LogoImagePath);
        }

        private void RefreshOfflineStatusSubscription(object sender, Color color)
        {
            OfflineStatus = color;
        }

        private void SetDownloadProgressSubscription(object sender, int progress)
        {
            // Progress arrives as a whole percentage, and float division maps it to a fraction, so
            // 45 becomes 0.45. Integer division by 100 would turn every value below 100 into 0.
            DownloadProgress = progress / 100f;
        }

        #region Bindings

        private ImageSource backgroundImage;
        public ImageSource BackgroundImage
        {
            get { return backgroundImage; }
            set { SetProperty(ref backgroundImage, value); }
        }

        private ImageSource logoImage;
        public ImageSource LogoImage
        {
            get { return logoImage; }
            set { SetProperty(ref logoImage, value); }
        }

        private Color offlineStatus;
        public Color OfflineStatus
        {
            get { return offlineStatus; }
            set
            {
                SetProperty(ref offlineStatus, value);
                // Orange marks a pending state, which shows a transparent track and an
                // indeterminate bar. Any other color gives a determinate bar whose track takes
                // that color, so Red sets the track to Red and the flag to false. OfflineStatus
                // itself is raised before these derived values.
                if (value == Color.Orange)
                {
                    OfflineStatusTrack = Color.Transparent;
                    OfflineStatusIsIndeterminate = true;
                }
                else
                {
                    OfflineStatusIsIndeterminate = false;
                    OfflineStatusTrack = value;
                }
            }
        }

        private bool offlineStatusIsIndeterminate;
        public bool OfflineStatusIsIndeterminate
        {
            get { return offlineStatusIsIndeterminate; }
            set { SetProperty(ref offlineStatusIsIndeterminate, value); }
        }

        private Color offlineStatusTrack;
        public Color OfflineStatusTrack
        {
            get { return offlineStatusTrack; }
            set { SetProperty(ref offlineStatusTrack, value); }
        }

        private Color inputLeadingColor;
        public Color InputLeadingColor
        {
            get { return inputLeadingColor; }
            set { SetProperty(ref inputLeadingColor, value); }
        }

        private Style entryStyle;
        public Style EntryStyle
        {
            get { return entryStyle; }
            set { SetProperty(ref entryStyle, value); }
        }

        private Style inputLayoutStyle;
        public Style InputLayoutStyle
        {
            get { return inputLayoutStyle; }
            set { SetProperty(ref inputLayoutStyle, value); }
        }

        private float downloadProgress;
        public float DownloadProgress
        {
            get { return downloadProgress; }
            set { SetProperty(ref downloadProgress, value); }
        }

        #endregion Bindings
    }
}
