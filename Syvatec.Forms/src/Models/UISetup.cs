/*
 * Holds the app theme: twelve colour strings, an input container type, and image URLs at three
 * display-density tiers, stored as JSON in local settings. Load reads the saved JSON (or starts
 * from defaults) and fills empty colours from the static defaults. It then restores the local
 * image file paths from Preferences, applies the colours through SetUI, and starts the image
 * refresh in the background. Save writes the JSON, then runs the async Init, which downloads or
 * keeps the image for each tier, hands the resulting paths to a callback that stores them in
 * Preferences, and applies the colours on the main thread. Static upper-case properties supply the
 * defaults to both the instance initializers and the fallbacks in Init. The static density is
 * captured by the constructor.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using P42.Utils;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Syncfusion.XForms.TextInputLayout;
using Syvatec.Forms.Helpers;

namespace Syvatec.Forms.Models
{
    public class UISetup
    {
        /// <summary>
        /// Instance initializers read these statics at construction. Changing a default therefore
        /// affects only instances created afterwards, while Init uses the current static value
        /// whenever a colour is null or empty.
        /// </summary>
        public static int CONTAINERTYPE { get; set; } = 0;
        /// <summary>
        /// In SetUI, 0 selects the Outlined container; any other value selects Filled.
        /// </summary>
        [JsonProperty("containertype")]
        public int ContainerType { get; set; } = CONTAINERTYPE;
        public static string PRIMARY { get; set; } = "#FFE02D";
        [JsonProperty("primarycolor")]
        public string Primary { get; set; } = PRIMARY;
        public static string PRIMARYVARIANT { get; set; } = "#C8B800";
        [JsonProperty("primaryvariantcolor")]
        public string PrimaryVariant { get; set; } = PRIMARYVARIANT;
        public static string ONPRIMARY { get; set; } = "#FF000000";
        [JsonProperty("onprimarycolor")]
        public string OnPrimary { get; set; } = ONPRIMARY;
        public static string SECONDARY { get; set; } = "#2DAAE2";
        [JsonProperty("secondarycolor")]
        public string Secondary { get; set; } = SECONDARY;
        public static string SECONDARYVARIANT { get; set; } = "#2DAAE2";
        [JsonProperty("secondaryvariantcolor")]
        public string SecondaryVariant { get; set; } = SECONDARYVARIANT;
        public static string ONSECONDARY { get; set; } = "#FFFFFF";
        [JsonProperty("onsecondarycolor")]
        public string OnSecondary { get; set; } = ONSECONDARY;
        public static string SURFACE { get; set; } = "#FFFFFF";
        [JsonProperty("surfacecolor")]
        public string Surface { get; set; } = SURFACE;
        public static string ONSURFACE { get; set; } = "#FF000000";
        [JsonProperty("onsurfacecolor")]
        public string OnSurface { get; set; } = ONSURFACE;
        public static string BACKGROUND { get; set; } = "#FFFFFF";
        [JsonProperty("backgroundcolor")]
        public string Background { get; set; } = BACKGROUND;
        public static string ONBACKGROUND { get; set; } = "#FF000000";
        [JsonProperty("onbackgroundcolor")]
        public string OnBackground { get; set; } = ONBACKGROUND;
        public static string ERROR { get; set; } = "#B00020";
        [JsonProperty("errorcolor")]
        public string Error { get; set; } = ERROR;
        public static string ONERROR { get; set; } = "#FFFFFF";
        [JsonProperty("onerrorcolor")]
        public string OnError { get; set; } = ONERROR;
        
        /// <summary>
        /// Each image value is appended straight after the host name when the download URL is built
        /// in SetImage. InitImages picks the _x1, _x2 or _x3 set by density.
        /// </summary>
        [JsonProperty("splashimage_x1")]
        public string SplashImage_x1 { get; set; }
        [JsonProperty("logoimage_x1")]
        public string LogoImage_x1 { get; set; }
        [JsonProperty("backgroundimage_x1")]
        public string BackgroundImage_x1 { get; set; }
        [JsonProperty("headerimage_x1")]
        public string HeaderImage_x1 { get; set; }

        [JsonProperty("splashimage_x2")]
        public string SplashImage_x2 { get; set; }
        [JsonProperty("logoimage_x2")]
        public string LogoImage_x2 { get; set; }
        [JsonProperty("backgroundimage_x2")]
        public string BackgroundImage_x2 { get; set; }
        [JsonProperty("headerimage_x2")]
        public string HeaderImage_x2 { get; set; }

        [JsonProperty("splashimage_x3")]
        public string SplashImage_x3 { get; set; }
        [JsonProperty("logoimage_x3")]
        public string LogoImage_x3 { get; set; }
        [JsonProperty("backgroundimage_x3")]
        public string BackgroundImage_x3 { get; set; }
        [JsonProperty("headerimage_x3")]
        public string HeaderImage_x3 { get; set; }

        /// <summary>
        /// These local file paths are kept in Preferences, not in the JSON, and are reloaded by
        /// both Init overloads.
        /// </summary>
        [JsonIgnore] public string SplashImagePath { get; set; }
        [JsonIgnore] public string LogoImagePath { get; set; }
        [JsonIgnore] public string BackgroundImagePath { get; set; }
        [JsonIgnore] public string HeaderImagePath { get; set; }

        public static bool SPLASH_ISDARK { get; set; } = true;
        /// <summary>
        /// The serialized flag is only an input. The JsonIgnore SplashImageIsDark is derived from
        /// it in InitImages.
        /// </summary>
        [JsonProperty("splashimageisdark")]
        public bool _SplashImageIsDark { get; set; } = SPLASH_ISDARK;
        [JsonIgnore] public bool SplashImageIsDark { get; set; }

        public static bool BACKGROUND_ISDARK { get; set; } = false;
        [JsonProperty("backgroundimageisdark")]
        public bool _BackgroundImageIsDark { get; set; } = BACKGROUND_ISDARK;
        [JsonIgnore] public bool BackgroundImageIsDark { get; set; }

        public static bool HEADER_ISDARK { get; set; } = false;
        [JsonProperty("headerimageisdark")]
        public bool _HeaderImageIsDark { get; set; } = HEADER_ISDARK;
        [JsonIgnore] public bool HeaderImageIsDark { get; set; }

        public async Task Save()
        {
            // The path and derived flag properties are JsonIgnore, so the saved JSON carries only
            // colours, the container type, image URLs and the raw dark flags.
            var json = JsonConvert.SerializeObject(this);
            Syvatec.Save_LocalSettings("UISetup", json, true);

            // The callback runs after InitImages has finished, so Preferences receives the paths
            // of the files just downloaded or kept.
            await Init(() =>
            {
                Preferences.Set("SplashImagePath", SplashImagePath);
                Preferences.Set("LogoImagePath", LogoImagePath);
                Preferences.Set("BackgroundImagePath", BackgroundImagePath);
                Preferences.Set("HeaderImagePath", HeaderImagePath);
            });
        }

        /// <summary>
        /// Shared by all instances and written by every constructor. If it has not been set yet,
        /// its default of 0 falls into the x1 tier.
        /// </summary>
        static double density;
        public UISetup()
        {
            Syvatec.InvokeOnMainThread(() =>
            {
                density = DeviceDisplay.MainDisplayInfo.Density;
            });
        }

        /// <summary>
        /// Picks the tier by density: up to 1 uses x1, up to 2 uses x2, and anything above uses x3.
        /// Example: density 1.5 uses the x2 URLs and 2.625 uses x3. Each call passes the current
        /// path so that a file already on disk for the same URL is reused.
        /// </summary>
        public async Task InitImages(bool notify = false)
        {
            if (density <= 1)
            {
                SplashImagePath = await SetImage("SplashImage", SplashImage_x1, SplashImagePath);
                // Splash counts as dark when there is no splash image or the flag is set.
                // Background and header count as dark only when an image exists and their flag is
                // set.
                SplashImageIsDark = String.IsNullOrEmpty(SplashImagePath) || _SplashImageIsDark;
                LogoImagePath = await SetImage("LogoImage", LogoImage_x1, LogoImagePath);
                BackgroundImagePath = await SetImage("BackgroundImage", BackgroundImage_x1, BackgroundImagePath);
                BackgroundImageIsDark = !String.IsNullOrEmpty(BackgroundImagePath) && _BackgroundImageIsDark;
                HeaderImagePath = await SetImage("HeaderImage", HeaderImage_x1, HeaderImagePath);
                HeaderImageIsDark = !String.IsNullOrEmpty(HeaderImagePath) && _HeaderImageIsDark;
            }
            else if (density <= 2)
            {
                SplashImagePath = await SetImage("SplashImage", SplashImage_x2, SplashImagePath);
                SplashImageIsDark = String.IsNullOrEmpty(SplashImagePath) || _SplashImageIsDark;
                LogoImagePath = await SetImage("LogoImage", LogoImage_x2, LogoImagePath);
                BackgroundImagePath = await SetImage("BackgroundImage", BackgroundImage_x2, BackgroundImagePath);
                BackgroundImageIsDark = !String.IsNullOrEmpty(BackgroundImagePath) && _BackgroundImageIsDark;
                HeaderImagePath = await SetImage("HeaderImage", HeaderImage_x2, HeaderImagePath);
                HeaderImageIsDark = !String.IsNullOrEmpty(HeaderImagePath) && _HeaderImageIsDark;
            }
            else
            {
                SplashImagePath = await SetImage("SplashImage", SplashImage_x3, SplashImagePath);
                SplashImageIsDark = String.IsNullOrEmpty(SplashImagePath) || _SplashImageIsDark;
                LogoImagePath = await SetImage("LogoImage", LogoImage_x3, LogoImagePath);
                BackgroundImagePath = await SetImage("BackgroundImage", BackgroundImage_x3, BackgroundImagePath);
                BackgroundImageIsDark = !String.IsNullOrEmpty(BackgroundImagePath) && _BackgroundImageIsDark;
                HeaderImagePath = await SetImage("HeaderImage", HeaderImage_x3, HeaderImagePath);
                HeaderImageIsDark = !String.IsNullOrEmpty(HeaderImagePath) && _HeaderImageIsDark;
            }

            // Publishes the header image state to the Syvatec statics.
            Syvatec.HeaderImagePath = HeaderImagePath;
            Syvatec.HeaderImageIsDark = HeaderImageIsDark;

            // Only the synchronous Init passes true, so only that path broadcasts RefreshUI on the
            // message hub.
            if (notify)
                MessagingCenter.Send<object>(SyvatecService.MessageHub, "RefreshUI");
        }

        /// <summary>
        /// Returns the local path to use for one image. An empty URL deletes any previous file and
        /// yields an empty string, which the dark-flag rules above treat as no image.
        /// </summary>
        private async Task<string> SetImage(string type, string image, string path)
        {
            if (String.IsNullOrEmpty(image))
            {
                if (!String.IsNullOrEmpty(path))
                    Syvatec.RemoveFile(path);
                return String.Empty;
            }
            else
            {
                // The file name joins the type and the URL string's hash. Example: "LogoImage"
                // plus a hash such as 123 gives "LogoImage_123", so a changed URL produces a
                // different name.
                var filename = $"{type}_{image.GetHashCode()}";
                // Set to true only when the existing file already has the expected name; in that
                // case no download happens and the old path is returned.
                var download = false;
                if (!String.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // A file with a different name belongs to an older URL, so it is deleted
                    // before the new image is fetched.
                    if (Path.GetFileName(path) != filename)
                        Syvatec.RemoveFile(path);
                    else
                        download = true;
                }
                // The scheme follows Connection.IsSecure, and the auth token is sent as an
                // Authorization query parameter. The result is whatever path DownloadImage returns
                // for the given file name.
                if (!download)
                    return await Syvatec.DownloadImage(new Uri(SyvatecService.Connection.IsSecure ? $"https://{SyvatecService.Connection.SyvatecHost}{image}?Authorization={SyvatecService.Connection.AuthToken}" : $"http://{SyvatecService.Connection.SyvatecHost}{image}?Authorization={SyvatecService.Connection.AuthToken}"), filename);
                return path;
            }
        }

        /// <summary>
        /// With no saved JSON, the instance keeps the static defaults. No instance is returned:
        /// Init reaches SetUI, which registers it as Syvatec.UISetup.
        /// </summary>
        public static void Load()
        {
            var json = Syvatec.Load_LocalSettings("UISetup");
            
            UISetup ui;
            if (json != null)
                ui = JsonConvert.DeserializeObject<UISetup>(json);
            else
                ui = new UISetup();
            
            // Calls the synchronous overload, which takes no callback.
            ui.Init();
        }
        
        /// <summary>
        /// Colours are applied at once using the cached paths from Preferences. Images are
        /// refreshed afterwards without being awaited.
        /// </summary>
        public void Init()
        {
            if (String.IsNullOrEmpty(Primary))
                Primary = PRIMARY;
            if (String.IsNullOrEmpty(PrimaryVariant))
                PrimaryVariant = PRIMARYVARIANT;
            if (String.IsNullOrEmpty(OnPrimary))
                OnPrimary = ONPRIMARY;
            if (String.IsNullOrEmpty(Secondary))
                Secondary = SECONDARY;
            if (String.IsNullOrEmpty(SecondaryVariant))
                SecondaryVariant = SECONDARYVARIANT;
            if (String.IsNullOrEmpty(OnSecondary))
                OnSecondary = ONSECONDARY;
            if (String.IsNullOrEmpty(Surface))
                Surface = SURFACE;
            if (String.IsNullOrEmpty(OnSurface))
                OnSurface = ONSURFACE;
            if (String.IsNullOrEmpty(Background))
                Background = BACKGROUND;
            if (String.IsNullOrEmpty(OnBackground))
                OnBackground = ONBACKGROUND;
            if (String.IsNullOrEmpty(Error))
                Error = ERROR;
            if (String.IsNullOrEmpty(OnError))
                OnError = ONERROR;
            
            // A missing key yields null, which SetImage treats the same as no earlier file.
            SplashImagePath = Preferences.Get("SplashImagePath", null);
            LogoImagePath = Preferences.Get("LogoImagePath", null);
            BackgroundImagePath = Preferences.Get("BackgroundImagePath", null);
            HeaderImagePath = Preferences.Get("HeaderImagePath", null);

            // Runs before the images so that colours appear without waiting for downloads.
            SetUI();

            // Not awaited, so Init returns while downloads may still be running. Passing true
            // makes InitImages send RefreshUI when it finishes.
            InitImages(true);
        }

        /// <summary>
        /// The order is: fill colours, read cached paths, await the images, run the callback, then
        /// apply the colours. A null callback is allowed.
        /// </summary>
        public async Task Init(Action action)
        {
            if (String.IsNullOrEmpty(Primary))
                Primary = PRIMARY;
            if (String.IsNullOrEmpty(PrimaryVariant))
                PrimaryVariant = PRIMARYVARIANT;
            if (String.IsNullOrEmpty(OnPrimary))
                OnPrimary = ONPRIMARY;
            if (String.IsNullOrEmpty(Secondary))
                Secondary = SECONDARY;
            if (String.IsNullOrEmpty(SecondaryVariant))
                SecondaryVariant = SECONDARYVARIANT;
            if (String.IsNullOrEmpty(OnSecondary))
                OnSecondary = ONSECONDARY;
            if (String.IsNullOrEmpty(Surface))
                Surface = SURFACE;
            if (String.IsNullOrEmpty(OnSurface))
                OnSurface = ONSURFACE;
            if (String.IsNullOrEmpty(Background))
                Background = BACKGROUND;
            if (String.IsNullOrEmpty(OnBackground))
                OnBackground = ONBACKGROUND;
            if (String.IsNullOrEmpty(Error))
                Error = ERROR;
            if (String.IsNullOrEmpty(OnError))
                OnError = ONERROR;

            SplashImagePath = Preferences.Get("SplashImagePath", null);
            LogoImagePath = Preferences.Get("LogoImagePath", null);
            BackgroundImagePath = Preferences.Get("BackgroundImagePath", null);
            HeaderImagePath = Preferences.Get("HeaderImagePath", null);

            // Passes no notify flag, so no RefreshUI message is sent from this path.
            await InitImages();

            action?.Invoke();

            // SetUI is marshalled to the main thread here because this method can resume on
            // another thread after the await.
            Syvatec.InvokeOnMainThread(() =>
            {
                SetUI();
            });
        }

        /// <summary>
        /// Makes this instance the current one on Syvatec and pushes its colours app-wide, with
        /// Color.FromHex parsing each stored string.
        /// </summary>
        public void SetUI()
        {
            // The most recent instance to call SetUI becomes the current one.
            Syvatec.UISetup = this;
            // FromHex accepts both 6-digit RGB and 8-digit ARGB strings. Example: "#FF000000" is
            // opaque black with alpha first, and "#FFE02D" has no alpha digits.
            Syvatec.SetupResourceColor(new CustomUI
            {
                ContainerType = ContainerType == 0 ? Syncfusion.XForms.TextInputLayout.ContainerType.Outlined : Syncfusion.XForms.TextInputLayout.ContainerType.Filled,
                Primary = Color.FromHex(Primary),
                PrimaryVariant = Color.FromHex(PrimaryVariant),
                OnPrimary = Color.FromHex(OnPrimary),
                Secondary = Color.FromHex(Secondary),
                SecondaryVariant = Color.FromHex(SecondaryVariant),
                OnSecondary = Color.FromHex(OnSecondary),
                Surface = Color.FromHex(Surface),
                OnSurface = Color.FromHex(OnSurface),
                Background = Color.FromHex(Background),
                OnBackground = Color.FromHex(OnBackground),
                Error = Color.FromHex(Error),
                OnError = Color.FromHex(OnError)
            });
        }
    }
}
