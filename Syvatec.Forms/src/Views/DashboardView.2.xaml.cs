using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DashboardView : ContentView
	{
	}
}
