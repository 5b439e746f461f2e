/*
 * Keeps three password fields, each marked as required, with a further rule on VerifyPassword that
 * compares it with the Password field. Confirm validates all three, asks the server to change the
 * password, and only then updates the locally kept copies. The confirm command hides the popup
 * only when Confirm succeeds. Cancel hides it with no change.
 */
using System;
using System.Threading.Tasks;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.Views;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
    /// <summary>
    /// Changes the logged user's password on the server: the old one, the new one and the new one
    /// again. On success the connection, the saved account and a biometric login take the new one.
    /// </summary>
    public class ChangePasswordViewModel : BaseViewModel
    {
        public ValidatableObject<string> OldPassword { get; private set; }
        public ValidatableObject<string> Password { get; private set; }
        public ValidatableObject<string> VerifyPassword { get; private set; }

        public Command ConfirmCommand { get; private set; }
        public Command CancelCommand { get; private set; }

        public ChangePasswordViewModel(ChangePasswordPopup popup)
        {
            OldPassword = new ValidatableObject<string> { Label = AppResources.OldPassword };
            OldPassword.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = AppResources.IsRequired });
            Password = new ValidatableObject<string> { Label = AppResources.NewPassword };
            Password.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = AppResources.IsRequired });
            VerifyPassword = new ValidatableObject<string> { Label = AppResources.VerifyPassword };
            VerifyPassword.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = AppResources.IsRequired });
            VerifyPassword.Validations.Add(new EqualsOtherRule<string> { Other = Password, ValidationMessage = AppResources.PasswordDoNotMatch });

            // On false the popup stays open, so the user can correct the fields. The second lambda
            // is the command's CanExecute.
            ConfirmCommand = new Command(async () =>
            {
                if (await Confirm()) await popup.Hide();
            }, () => !IsBusy && !string.IsNullOrEmpty(OldPassword.Value) && !string.IsNullOrEmpty(Password.Value) && !string.IsNullOrEmpty(VerifyPassword.Value));
            CancelCommand = new Command(async () => await popup.Hide());
        }

        /// <summary>
        /// True once the server has changed the password; field errors or the server's answer are
        /// shown otherwise.
        /// </summary>
        public async Task<bool> Confirm()
        {
            // Using &= instead of && makes every field run its Validate, even after an earlier one
            // has failed, so each field gets its own result.
            var valid = await OldPassword.Validate();
            valid &= await Password.Validate();
            valid &= await VerifyPassword.Validate();
            if (!valid) return false;

            IsBusy = true;
            try
            {
                // When the server refuses, nothing local changes, and the finally block still
                // clears IsBusy.
                if (!await SyvatecService.ChangePassword(OldPassword.Value, Password.Value)) return false;

                // The connection, the user and the settings only change after the server has
                // accepted the new password.
                var connection = SyvatecService.Connection;
                connection.Password = Password.Value;
                connection.Update();

                var user = SyvatecService.CurrentUser;
                if (user != null)
                {
                    // The hash is written inside a Realm write transaction, which Realm requires
                    // for changing a managed object.
                    Syvatec.RealmDB(realm => realm.Write(() => user.PasswordHash = Password.Value.GetHashCode()));
                    user.Password = Password.Value.Encrypt();
                }
                // The biometric entry is replaced only when one is already saved. An empty or
                // missing entry means biometric login is off, and it stays off.
                if (!string.IsNullOrEmpty(Syvatec.Load_LocalSettings("BiometricAuthenticate")))
                    Syvatec.Save_LocalSettings("BiometricAuthenticate", Password.Value.Encrypt(), false);

                await Syvatec.DisplayAlert(AppResources.PasswordChanged);
                return true;
            }
            catch (Exception ex)
            {
                // Covers failures from the server call and from the local updates. Updates made
                // before the throw are kept, and the message is shown to the user.
                System.Console.WriteLine("ChangePasswordViewModel.Confirm: Throw Exceptions " + ex.Message);
                await Syvatec.DisplayAlert(ex.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including the early return after a refusal.
                IsBusy = false;
            }
        }
    }
}
