/*
 * Provides Android file, device and app-update helpers. DownloadAndInstall checks permission to
 * install packages, downloads an APK asynchronously into the cache and finishes in the completion
 * callback. For an upgrade, Install hands the file to a PackageInstaller session through a
 * FileProvider content URI. Otherwise the APK is moved to the documents folder and the user gets
 * instructions to install it by hand. Both paths record the APK path under the "Updating"
 * preference, and a failed download shows the error and restores the home page state.
 */
using System;
using System.IO;
using System.Net;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using AndroidX.Core.Content;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Xamarin.Essentials;

namespace AlreRa.Droid.Services
{
    public class FileSystemService : IFileSystemService
    {
        /// <summary>
        /// Request code passed with the settings screen opened when installs from unknown sources
        /// are not allowed.
        /// </summary>
        const int InstallPermissionRequestCode = 1002;

        public string GetDocumentsFolder()
        {
            // Before Android 11 the shared public Downloads folder is used; from Android 11 on,
            // the app's own Downloads folder on external storage.
            if (Build.VERSION.SdkInt < BuildVersionCodes.R)
                return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath;
            return MainActivity.Current.GetExternalFilesDir(Android.OS.Environment.DirectoryDownloads).AbsolutePath;
        }

        /// <summary>
        /// Android 8 and later ask the package manager. Older versions read the
        /// install_non_market_apps setting from the Secure table below API 17 and from the Global
        /// table otherwise, with a missing value read as 0, meaning not allowed.
        /// </summary>
        public bool CheckInstallNonMarketApps()
        {
            bool allowed;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                allowed = MainActivity.Current.PackageManager.CanRequestPackageInstalls();
            else if (Build.VERSION.SdkInt < BuildVersionCodes.JellyBeanMr1)
                allowed = Settings.Secure.GetInt(MainActivity.Current.ContentResolver, "install_non_market_apps", 0) != 0;
            else
                allowed = Settings.Global.GetInt(MainActivity.Current.ContentResolver, "install_non_market_apps", 0) != 0;

            // When not allowed, the matching settings screen is opened and false is returned at
            // once. The screen's outcome is not waited for, so the caller has to try again
            // afterwards.
            if (!allowed)
            {
                var intent = Build.VERSION.SdkInt >= BuildVersionCodes.O
                    ? new Intent("android.settings.MANAGE_UNKNOWN_APP_SOURCES")
                        .SetData(Android.Net.Uri.Parse("package:" + Application.Context.PackageName))
                    : new Intent(Settings.ActionSecuritySettings);
                MainActivity.Current.StartActivityForResult(intent, InstallPermissionRequestCode);
            }
            return allowed;
        }

        /// <summary>
        /// Returns true as soon as the download has started; success or failure is reported later
        /// through the completion callback and MessagingCenter.
        /// </summary>
        public bool DownloadAndInstall(string apk, bool is_upgrade)
        {
            if (!CheckInstallNonMarketApps())
                return false;

            var connection = SyvatecService.Connection;
            string scheme = connection.IsSecure ? "https" : "http";
            string url = string.Format("{0}://{1}{2}?Authorization={3}", scheme, connection.SyvatecHost, apk, connection.AuthToken);
            string apk_filename = Syvatec.Forms.Syvatec.ReplaceInvalidChars(AppInfo.Name) + ".apk";
            string apk_fullpath = Path.Combine(FileSystem.CacheDirectory, apk_filename);

            using (var client = new WebClient())
            {
                // Progress percentages are forwarded on the main thread under the
                // SetDownloadProgress message.
                client.DownloadProgressChanged += (sender, args) =>
                {
                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                        Xamarin.Forms.MessagingCenter.Send<object, int>(SyvatecService.MessageHub, "SetDownloadProgress", args.ProgressPercentage));
                };
                client.DownloadFileCompleted += (sender, args) =>
                {
                    // On failure the error is shown, the home page's Updating flag is cleared and
                    // the default calls are repeated, returning the app to its normal state.
                    if (args.Error != null)
                    {
                        Syvatec.Forms.Syvatec.InvokeOnMainThread(async () =>
                        {
                            await Syvatec.Forms.Syvatec.DisplayAlert(args.Error.Message);
                            Syvatec.Forms.Syvatec.HomePage.Updating = false;
                            await SyvatecService.DefaultCalls(SyvatecService.Connection, false);
                        });
                        return;
                    }

                    var fileUri = Android.Net.Uri.Parse("file://" + apk_fullpath);
                    if (is_upgrade)
                    {
                        Install(fileUri);
                        return;
                    }

                    // Any earlier copy is deleted first because File.Move does not overwrite an
                    // existing file.
                    string public_apk = Path.Combine(GetDocumentsFolder(), apk_filename);
                    if (System.IO.File.Exists(public_apk))
                        System.IO.File.Delete(public_apk);
                    Preferences.Set("Updating", public_apk);
                    System.IO.File.Move(apk_fullpath, public_apk);
                    Syvatec.Forms.Syvatec.InvokeOnMainThread(async () =>
                    {
                        // Literal backslash-n sequences in the resource text are turned into real
                        // line breaks.
                        await Syvatec.Forms.Syvatec.DisplayAlert(string.Format(AppResources.DowngradeInstruction, public_apk).Replace("\\n", "\n"));
                        Syvatec.Forms.Syvatec.HomePage.Updating = false;
                        await SyvatecService.DefaultCalls(SyvatecService.Connection, false);
                    });
                };
                client.DownloadFileAsync(new System.Uri(url), apk_fullpath);
            }
            return true;
        }

        /// <summary>
        /// Records the path, then wraps the file in a content URI. The authority is the package
        /// name plus .fileprovider, and it has to match a provider the app declares for the install
        /// to read the file.
        /// </summary>
        public void Install(Android.Net.Uri uri)
        {
            var file = new Java.IO.File(uri.Path);
            Preferences.Set("Updating", uri.Path);
            var contentUri = FileProvider.GetUriForFile(MainActivity.Current, MainActivity.Current.ApplicationContext.PackageName + ".fileprovider", file);
            InstallPackageAndroidQAndAbove(MainActivity.Current, contentUri);
        }

        /// <summary>
        /// Opens a full-install session, streams the APK into it and commits. The pending intent
        /// points back at the context's own activity class, so the installer's outcome comes back
        /// to that activity.
        /// </summary>
        public static void InstallPackageAndroidQAndAbove(Context context, Android.Net.Uri apkUri)
        {
            var installer = context.PackageManager.PackageInstaller;
            var sessionParams = new PackageInstaller.SessionParams(PackageInstallMode.FullInstall);
            int sessionId = installer.CreateSession(sessionParams);
            var session = installer.OpenSession(sessionId);
            addApkToInstallSession(MainActivity.Current, apkUri, session);

            var intent = new Intent(context, context.Class);
            intent.SetAction("com.example.android.apis.content.SESSION_API_PACKAGE_INSTALLED");
            var pendingIntent = PendingIntent.GetActivity(context, 0, intent, 0);
            session.Commit(pendingIntent.IntentSender);
        }

        private static void addApkToInstallSession(Context context, Android.Net.Uri apkUri, PackageInstaller.Session session)
        {
            // A length of -1 tells the session that the APK size is not known in advance.
            Stream output = session.OpenWrite("package", 0, -1);
            Stream input = context.ContentResolver.OpenInputStream(apkUri);
            if (input != null)
                input.CopyTo(output);
            else
                throw new Exception("Inputstream is null");
            output.Close();
            input.Close();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Returns the Android ID from the Secure settings table.
        /// </summary>
        public string GetDeviceId()
        {
            return Settings.Secure.GetString(MainActivity.Current.ContentResolver, Settings.Secure.AndroidId);
        }

        public void ShareCorrection()
        {
        }
    }
}
