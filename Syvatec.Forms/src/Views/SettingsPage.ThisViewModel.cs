/*
 * Exposes the settings page's binding context as the settings view model.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

using Syncfusion.XForms.PopupLayout;

using Syvatec.Forms.Helpers;
using Syvatec.Forms.ViewModels;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    public partial class SettingsPage : Syncfusion.XForms.Backdrop.SfBackdropPage, ViewModels.IPageHasViewModel, Services.IModalPage
    {
        /// <summary>
        /// Re-reads BindingContext on each call: null when unset, InvalidCastException when another
        /// type is bound.
        /// </summary>
        public ViewModels.SettingsViewModel thisViewModel { get { return (ViewModels.SettingsViewModel)BindingContext; } }
    }
}
