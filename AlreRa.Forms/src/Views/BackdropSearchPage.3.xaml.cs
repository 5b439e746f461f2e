/*
 * Code-behind for a Syncfusion backdrop page that implements IPageHasViewModel, with the layout
 * compiled from XAML.
 */
using Syncfusion.XForms.Backdrop;
using Syvatec.Forms.ViewModels;

using AlreRa.Forms.ViewModels;

using Xamarin.Essentials;

using Syncfusion.SfPdfViewer.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BackdropSearchPage : SfBackdropPage, IPageHasViewModel
    {
        public BackdropSearchPage()
        {
            // Builds the XAML-declared controls, so named elements stay null until this call.
            InitializeComponent();
        }
    }
}
