/*
 * Content page whose layout comes entirely from its XAML.
 */
using Xamarin.Forms;

namespace AlreRa {
    public partial class MainPage : ContentPage {
        public MainPage () {
            InitializeComponent ();
        }
    }
}
