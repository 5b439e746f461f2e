/*
 * Shows release notes through a view model given this page and the notes, and hides the main grid
 * on StartUpdating, then fades it back in on EndUpdating.
 */
using System.Threading.Tasks;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ModuleInformationPage : ContentPage, IPageHasViewModel
    {
        public ModuleInformationViewModel ViewModel { get; private set; }

        public ModuleInformationPage (ReleaseNotes notes)
        {
            InitializeComponent();

            // A single instance serves as both binding context and ViewModel, so XAML bindings and
            // code share its state.
            BindingContext = ViewModel = new ModuleInformationViewModel(this, notes);
        }

        public async Task OnAppeared()
        {
        }

        public void StartUpdating()
        {
            if (MainGrid != null)
                MainGrid.Opacity = 0;
        }

        /// <summary>
        /// Being async void, this returns before the 200 ms linear fade ends, and callers cannot
        /// await it.
        /// </summary>
        public async void EndUpdating()
        {
            if (MainGrid != null)
                await MainGrid.FadeTo(1, 200, Easing.Linear);

        }
    }
}
