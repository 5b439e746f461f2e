/*
 * Gives the view models property-change notification, display-derived layout sizes and a hook on
 * the page's Appearing event. The constructor taking a page attaches that hook, and Dispose
 * removes it, so a view model built with a page should be disposed when the page is done with. The
 * parameterless constructor leaves Page null, and no hook is attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
    /// <summary>
    /// Base of the view models. With a page, each Appearing of the page runs StartUpdating,
    /// OnAppeared and EndUpdating, unless DisableAppeared was set, which skips one Appearing.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Page Page { get; private set; }
        public string Title { get; set; }
        public bool IsBusy { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool HasChanges { get; set; }
        public bool DisableAppeared { get; set; }

        /// <summary>
        /// False when the service lookup yields null, through the null-conditional and the ??
        /// fallback.
        /// </summary>
        public bool BarcodeReaderAvailable => DependencyService.Get<IBarcodeReaderService>()?.IsAvailable ?? false;

        /// <summary>
        /// Width of forms and popups: the screen width in device units, at most 600.
        /// </summary>
        public double MaxWidth => Math.Min(600, DeviceDisplay.MainDisplayInfo.Width / Math.Max(1, DeviceDisplay.MainDisplayInfo.Density));
        /// <summary>
        /// Unlike MaxWidth there is no cap: 80% of the height in device units. For example, 2400
        /// pixels at density 3 give 800 units, then 640.
        /// </summary>
        public double MaxHeight => DeviceDisplay.MainDisplayInfo.Height / Math.Max(1, DeviceDisplay.MainDisplayInfo.Density) * 0.8;
        public Thickness LayoutMargin => new Thickness(16);
        public Thickness iOS_SafeAreaInset => new Thickness(0);

        public BaseViewModel()
        {
        }

        /// <summary>
        /// An argument that is not a Page leaves Page null, and no handler is attached.
        /// </summary>
        public BaseViewModel(IPageHasViewModel page)
        {
            Page = page as Page;
            if (Page != null)
                Page.Appearing += Page_Appearing;
        }

        /// <summary>
        /// Being async void, nothing can await this handler, so every exception is caught here and
        /// written to the console. If OnAppeared throws, EndUpdating is not called for that
        /// Appearing.
        /// </summary>
        private async void Page_Appearing(object sender, EventArgs e)
        {
            if (DisableAppeared)
            {
                DisableAppeared = false;
                return;
            }
            try
            {
                // The handler is only attached when Page came from the IPageHasViewModel given to
                // the constructor, so this cast matches it.
                var page = (IPageHasViewModel)Page;
                page.StartUpdating();
                await page.OnAppeared();
                page.EndUpdating();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("BaseViewModel.Page_Appearing: Throw Exceptions " + ex.Message);
            }
        }

        /// <summary>
        /// The default accepts everything and ignores currentOnly. Subclasses override it with
        /// their own checks.
        /// </summary>
        public virtual Task<bool> Validate(bool currentOnly) => Task.FromResult(true);

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal.
        /// CallerMemberName supplies the name of the calling property.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;
            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false, nothing is done.
            if (disposing && Page != null)
                Page.Appearing -= Page_Appearing;
        }
    }
}
