using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
    public partial class DashboardView : ContentView
    {
        /// <summary>
        /// The large tile built by dk; its converters are looked up in owner's resources, then in
        /// the app's.
        /// </summary>
        internal static View CreateLargeTile(VisualElement owner)
        {
            return (View)new dk { parentValues = new object[] { owner } }.LoadDataTemplate();
        }
    }
}
