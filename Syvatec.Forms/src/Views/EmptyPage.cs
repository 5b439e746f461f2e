/*
 * A page whose only content is an empty stack layout.
 */
using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
	public class EmptyPage : ContentPage
	{
		public EmptyPage()
		{
			Content = new StackLayout();
		}
	}
}
