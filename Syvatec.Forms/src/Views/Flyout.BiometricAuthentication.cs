#pragma warning disable CS0618 // Type or member is obsolete
using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
    public partial class Flyout : Shell
    {
        #region biometrics - would like tto be in the viewmodel, but currently need to be here in order to appease FlyoutFooterView.xaml
        /// <summary>
        /// Nested in Flyout so FlyoutFooterView.xaml can reference it; moving it out of Flyout
        /// breaks that reference.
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
