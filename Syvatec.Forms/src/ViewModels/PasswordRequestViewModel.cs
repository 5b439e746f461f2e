/*
 * Popup view model that asks the signed-in user to re-enter their password and records in Auth
 * whether it matched. The Password field must be non-empty to pass validation. NextCommand checks
 * the password and either hides the popup or shows an authorization-denied alert, while
 * CancelCommand leaves Auth false and hides it.
 */
using System;
using System.Threading.Tasks;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.Views;
using Xamarin.Forms;
using static Syvatec.Forms.Services.SyvatecService;
using static Syvatec.Forms.Syvatec;

namespace Syvatec.Forms.ViewModels
{
    public class PasswordRequestViewModel: BaseViewModel
    {
        readonly PasswordRequestPopup _view;

        public string UserName => CurrentUser_UserName;

        public ValidatableObject<string> Password { get; private set; }

        public Command CancelCommand { get; set; }

        public Command NextCommand { get; set; }

        /// <summary>
        /// Read by the popup's caller after it closes; it stays false unless Next finds a match.
        /// </summary>
        public bool Auth { get; private set; }

        public PasswordRequestViewModel(PasswordRequestPopup view): base()
        {
            _view = view;
            Auth = false;
            Password = new ValidatableObject<string>
                            {
                                Value = null,
                                Label = Resources.AppResources.Password
                            };
            Password.Validations.Add(
                new IsNotNullOrEmptyRule<string>
                {
                    ValidationMessage = Resources.AppResources.IsRequired
                });


            NextCommand = new Command(async () =>
                                    {
                                        // Only a match closes the popup; after a denial it stays
                                        // open so the user can try again.
                                        if (await Next())
                                        {
                                            await view.Hide();
                                        }
                                        else
                                        {
                                            await DisplayAlert(Resources.AppResources.AuthorizationDenied);
                                        }
                                    },
                                    () => { return Validate().Result; });

            CancelCommand = new Command(async () =>
                                    {
                                        Auth = false;
                                        await view.Hide();
                                    });
        }

        public async Task<bool> Next()
        {
            if (await Validate())
            {
                // Compares the hash code of the entered text with the current user's PasswordHash;
                // with no current user the right side is null and Auth becomes false.
                Auth = (Password.Value.GetHashCode() == CurrentUser?.PasswordHash);
                return Auth;
            }
            return false;
        }

        public async Task<bool> Validate()
        {
            return await Password.Validate();
        }
    }
}
