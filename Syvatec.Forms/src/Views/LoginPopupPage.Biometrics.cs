/*
 * Runs on the main thread to offer biometric login when an encrypted password is saved in local
 * settings. A successful biometric check decrypts that password into the view model and connects.
 * Otherwise, or with no saved value, the input gets focus.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Syncfusion.ListView.XForms;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;
using Rg.Plugins.Popup.Pages;

namespace Syvatec.Forms.Views
{
	public partial class LoginPopupPage : PopupPage, IFABPage
	{
		private void OfferBiometricLogin(System.Threading.Tasks.Task f) => Syvatec.InvokeOnMainThread(async () =>
		{
			string biometric = Syvatec.Load_LocalSettings("BiometricAuthenticate");

			if (!string.IsNullOrEmpty(biometric))
			{
				// Turning off alternative authentication means the prompt accepts only biometrics,
				// not a device PIN fallback.
				AuthenticationRequestConfiguration biometricAuthenticationConfiguration = new AuthenticationRequestConfiguration(global::Syvatec.Forms.Resources.AppResources.Login, global::Syvatec.Forms.Resources.AppResources.DoYouWantToLogInViaBiometricRecognition)
				{
					AllowAlternativeAuthentication = false
				};

				var biometricResult = await CrossFingerprint.Current.AuthenticateAsync(biometricAuthenticationConfiguration);

				if (biometricResult.Authenticated)
				{
					// The password is set before Connect so Connect uses the decrypted value.
					ViewModel.Password.Value = SyvatecHelpers.Decrypt(biometric);
					await ViewModel.Connect();
				}
				else
				{
					SetFocus();
				}

			}
			else
			{
				SetFocus();
			}

			// This is reached only when Connect does not throw.
			scanning = false;
		});
    }
}
