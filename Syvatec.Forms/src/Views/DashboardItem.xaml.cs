using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    /// <summary>
    /// One KPI tile of a DashboardView, bound to its DashboardData: the small tile (value, rating,
    /// target, small chart) or, with large, the large one (title, subtitle, chart with legend and
    /// comparison).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DashboardItem : ContentView
    {
        public DashboardItem()
        {
            InitializeComponent();
        }

        public DashboardItem(bool large) : this()
        {
            if (large)
                Content = DashboardView.CreateLargeTile(this);
        }
    }
}
