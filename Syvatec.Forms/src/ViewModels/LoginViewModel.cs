using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.Views;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
    /// <summary>
    /// The login popup: tab 0 logs the saved account in with its password, tab 1 lists the saved
    /// accounts (pick or delete), tab 2 takes a user name and password, tab 3 sends a password reset
    /// e-mail. A login goes to the configured server; the account is then saved (or updated) on
    /// this device with its last login time, and the popup closes.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        readonly LoginPopupPage _page;
        bool connecting;

        public ValidatableObject<string> UserName { get; private set; }
        public ValidatableObject<string> Password { get; private set; }
        public ValidatableObject<string> Email { get; private set; }

        public Command LoginCommand { get; private set; }
        public Command ResetPasswordCommand { get; private set; }

        /// <summary>
        /// Opens a tab by its number; "back" returns to the login of the current account, or to the
        /// user name tab when there is none.
        /// </summary>
        public Command<string> TabCommand { get; private set; }

        /// <summary>
        /// The saved accounts, the most recent login first.
        /// </summary>
        public List<LocalAccount> Users { get; private set; } = new List<LocalAccount>();

        public bool HasAccount { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowUsers { get; set; }

        public Connection Connection => SyvatecService.Connection;

        /// <summary>
        /// A swipe of the account row at least this wide deletes the account.
        /// </summary>
        public double SwipeWidthAction => MaxWidth / 2;

        /// <summary>
        /// The popup keeps room for the keyboard below the tabs that hold an entry.
        /// </summary>
        public Thickness BottomMargin => new Thickness(24, 16, 24, tabSelected == 1 ? 16 : 96);

        LocalAccount currentUser;
        /// <summary>
        /// The account shown on tab 0; its user code is the one that logs in.
        /// </summary>
        public LocalAccount CurrentUser
        {
            get => currentUser;
            set
            {
                SetProperty(ref currentUser, value);
                UserName.Value = value?.UserCode;
            }
        }

        int tabSelected = -1;
        public int TabSelected
        {
            get => tabSelected;
            set
            {
                SetProperty(ref tabSelected, value);
                ShowUsers = value == 1;
                _page.HidePassword();
                _page.SetFocus();
                LoginCommand.ChangeCanExecute();
                ResetPasswordCommand.ChangeCanExecute();
            }
        }

        public LoginViewModel(LoginPopupPage page)
        {
            _page = page;

            UserName = new ValidatableObject<string> { Label = AppResources.UserName };
            UserName.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = AppResources.IsRequired });
            Password = new ValidatableObject<string> { Label = AppResources.Password };
            Password.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = AppResources.IsRequired });
            Email = new ValidatableObject<string> { Label = AppResources.Email };
            Email.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = AppResources.IsRequired });
            Email.Validations.Add(new EmailRule<string> { ValidationMessage = AppResources.InvalidEmailAddress });

            LoginCommand = new Command(async () => await Connect(),
                () => !string.IsNullOrEmpty(UserName.Value) && !string.IsNullOrEmpty(Password.Value));
            ResetPasswordCommand = new Command(async () => await ResetPassword(),
                () => !string.IsNullOrEmpty(Email.Value));
            TabCommand = new Command<string>(tab => TabSelected = tab == "back" ? (CurrentUser != null ? 0 : 2) : int.Parse(tab));
        }

        /// <summary>
        /// Reads the saved accounts again.
        /// </summary>
        public void Refresh()
        {
            Users = Syvatec.RealmDB(realm => realm.All<LocalAccount>().OrderByDescending(i => i.LastLogin).ToList());
            HasAccount = Users.Count > 0;
        }

        /// <summary>
        /// Deletes a saved account (and its biometric login when it is the only one); the popup then
        /// shows the next account, or the new user tab when none is left.
        /// </summary>
        public void Remove(LocalAccount account)
        {
            try
            {
                var removed = account.UserId;
                Syvatec.RealmDB(realm =>
                {
                    realm.Write(() =>
                    {
                        var managed = realm.Find<LocalAccount>(removed);
                        if (managed != null) realm.Remove(managed);
                    });
                });
                Refresh();
                if (!HasAccount) Syvatec.Save_LocalSettings("BiometricAuthenticate", null);
                if (CurrentUser == null || CurrentUser.UserId == removed || !Users.Contains(CurrentUser))
                    CurrentUser = Users.FirstOrDefault();
                TabSelected = !HasAccount ? 2 : TabSelected == 1 ? 1 : 0;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("LoginViewModel.Remove: Throw Exceptions " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Logs the user name and password in on the configured server. On success the account is
        /// saved with its avatar and the popup closes; on failure the server's answer is shown and
        /// the password cleared.
        /// </summary>
        public async Task Connect()
        {
            if (connecting) return;
            connecting = true;
            IsBusy = true;
            try
            {
                var valid = await UserName.Validate();
                valid &= await Password.Validate();
                if (!valid) return;

                if (string.IsNullOrEmpty(Connection.SyvatecHost))
                {
                    await Syvatec.DisplayAlert(AppResources.UnableToConnect);
                    return;
                }

                string error = null;
                Connection.UserName = UserName.Value;
                Connection.Password = Password.Value;
                Connection.AuthToken = null;
                SyvatecService.UserInfo = null;

                if (!await SyvatecService.LoginAsync(ex => error = ex.Message, Connection) || SyvatecService.UserInfo == null)
                {
                    Connection.Reload();
                    await Syvatec.DisplayAlert(error ?? AppResources.UnableToConnect);
                    Password.Clear();
                    LoginCommand.ChangeCanExecute();
                    _page.SetFocus();
                    return;
                }

                Connection.Update();
                await SaveAccount();
                await _page.Hide();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("LoginViewModel.Connect: Throw Exceptions " + ex.Message);
                await Syvatec.DisplayAlert(ex.Message);
            }
            finally
            {
                IsBusy = false;
                connecting = false;
            }
        }

        async Task SaveAccount()
        {
            var info = SyvatecService.UserInfo;
            string avatar = null;
            if (info.HasAvatar)
            {
                avatar = await Syvatec.DownloadImage(new Uri($"{(Connection.IsSecure ? "https" : "http")}://{Connection.SyvatecHost}{info.Avatar}?Authorization={Connection.AuthToken}"), info.userid);
            }

            LocalAccount account = null;
            Syvatec.RealmDB(realm =>
            {
                realm.Write(() =>
                {
                    account = realm.Find<LocalAccount>(info.userid) ?? realm.Add(new LocalAccount { UserId = info.userid });
                    account.UserCode = info.usercode;
                    account.UserName = info.username;
                    account.Environment = info.environmentname;
                    account.LastLogin = DateTimeOffset.Now;
                    account.PasswordHash = Password.Value.GetHashCode();
                    account.Avatar = avatar ?? account.Avatar;
                });
            });
            account.Password = Password.Value.Encrypt();
            CurrentUser = account;
            Refresh();
        }

        /// <summary>
        /// Sends the password reset e-mail for the address on tab 3, then goes back to the login.
        /// </summary>
        public async Task ResetPassword()
        {
            if (!await Email.Validate()) return;
            IsBusy = true;
            try
            {
                if (await SyvatecService.ResetPassword(Email.Value))
                {
                    await Syvatec.DisplayAlert(string.Format(AppResources.PasswordResetSent, Email.Value));
                    Email.Clear();
                    TabSelected = CurrentUser != null ? 0 : 2;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("LoginViewModel.ResetPassword: Throw Exceptions " + ex.Message);
                await Syvatec.DisplayAlert(ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A login QR code or NFC tag holds {"u": user code, "p": password}. True when it does and
        /// the login has started; the login itself runs on.
        /// </summary>
        public bool EngageQRCode(string json)
        {
            try
            {
                if (string.IsNullOrEmpty(json)) return false;
                var content = JObject.Parse(json);
                var user = content["u"]?.ToString();
                var password = content["p"]?.ToString();
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) return false;

                Syvatec.InvokeOnMainThread(async () =>
                {
                    CurrentUser = Users.FirstOrDefault(i => string.Equals(i.UserCode, user, StringComparison.OrdinalIgnoreCase));
                    UserName.Value = user;
                    Password.Value = password;
                    await Connect();
                });
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("LoginViewModel.EngageQRCode: Throw Exceptions " + ex.Message);
                return false;
            }
        }

        public void NfcReadingSessionCancelled()
        {
            IsBusy = false;
        }
    }
}
