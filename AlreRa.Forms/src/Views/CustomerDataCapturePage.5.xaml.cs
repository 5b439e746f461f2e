/*
 * Gives this backdrop page a settable view model and a Dispose that only sets a flag, and disposes
 * the page when it is popped as a modal page.
 */
using System;
using Syncfusion.XForms.Backdrop;
using Syvatec.Forms;
using Syvatec.Forms.Interfaces;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Extensions;
using AlreRa.Forms.Interfaces;
using AlreRa.Forms.Resx;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CustomerDataCapturePage : SfBackdropPage, IPageHasViewModel, IDisposable, IModalPage
	{
		public ViewModelBase ViewModel { get; set; }

		private bool _disposed;

		public void Dispose()
		{
			// Later calls return here and leave the flag set.
			if (_disposed)
			{
				return;
			}

			_disposed = true;
		}

		/// <summary>
		/// Callable only through the modal page interface.
		/// </summary>
		void IModalPage.OnModalPagePopped()
		{
			this.Dispose();
		}
	}
}
