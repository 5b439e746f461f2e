/*
 * Page that shows a titled source string and, when navigation targets one exact URL, awaits
 * Syvatec.Hide.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WebPage : ContentPage
	{
		public string Source { get; set; }

		public WebPage (string title, string info)
		{
			InitializeComponent ();

			this.Title = title;
			Source = info;

			// Markup bindings resolve against this page. Source is a plain auto-property, so later
			// changes to it won't refresh them.
			this.BindingContext = this;
        }

        private async void WebView_Navigating (object sender, WebNavigatingEventArgs e)
        {
            // The URL comparison is exact and case-sensitive, so a different scheme or a missing
            // trailing slash won't match. Navigation is never cancelled.
            if ((e).Url == "http://webapp.example/")
            {
                await Syvatec.Hide ();
            }
        }
	}
}
