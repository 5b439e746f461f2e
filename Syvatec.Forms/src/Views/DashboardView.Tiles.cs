using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
    public partial class DashboardView : ContentView
    {
        /// <summary>
        /// The large tile built by LargeTileTemplate; its converters are looked up in owner's resources, then in
        /// the app's.
        /// </summary>
        internal static View CreateLargeTile(VisualElement owner)
        {
            return (View)new LargeTileTemplate { parentValues = new object[] { owner } }.LoadDataTemplate();
        }
    }
}
