/*
 * Displays a login QR code: the string passed to the constructor goes to a new view model bound to
 * this page.
 */
using System;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QRCodePage : ContentPage
    {
        QRCodeViewModel ViewModel { get; set; }
        public QRCodePage(string qrcode)
        {
            InitializeComponent();
            // Assigning the one instance to both BindingContext and ViewModel lets the later
            // property sets reach the page's bindings.
            BindingContext = ViewModel = new QRCodeViewModel();
            ViewModel.LoginQrCode = qrcode;
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // Clears the busy flag whenever the page appears.
            ViewModel.IsBusy = false;
        }
    }
}
