// Stand-in for Syncfusion SfPullToRefresh (Syncfusion.SfPullToRefresh.XForms): holds RefreshContent; a pull
// (host hook Pull()) sets IsRefreshing and raises Refreshing.
using System;
using Xamarin.Forms;

namespace Syncfusion.SfPullToRefresh.XForms
{
    [ContentProperty("RefreshContent")]
    public class SfPullToRefresh : ContentView
    {
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(SfPullToRefresh), false, BindingMode.TwoWay);

        public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
        public View RefreshContent { get => Content; set => Content = value; }

        public event EventHandler Refreshing;

        /// <summary>The user pulls the content down.</summary>
        public void Pull()
        {
            if (IsRefreshing) return;
            IsRefreshing = true;
            Refreshing?.Invoke(this, EventArgs.Empty);
        }
    }
}
