#pragma warning disable CS0618 // Type or member is obsolete
using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
    public partial class Flyout : Shell
    {
        #region biometrics - would like to be in the viewmodel, but kept here beside the flyout's biometric menu item
        /// <summary>
        /// Nested in Flyout, whose GetBiometricAuthentication returns it for the biometric menu
        /// item.
        /// </summary>
        public enum BiometricAuthenticationEnum
        {
            /// <summary>
            /// None is the first member, so it is the default value.
            /// </summary>
            None,
            BiometricAuth,
            NormalAuth
        }
        #endregion
    }
}
#pragma warning restore CS0618 // Type or member is obsolete
