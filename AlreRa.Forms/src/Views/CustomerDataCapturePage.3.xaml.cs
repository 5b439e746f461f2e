using System;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Analytics;
using Syvatec.Forms.Views;
using Syvatec.Forms.Services;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Forms9Patch;
using Syncfusion.XForms.ProgressBar;
using System.Timers;

namespace AlreRa.Forms.Views
{
    public partial class CustomerDataCapturePage : Syncfusion.XForms.Backdrop.SfBackdropPage, IPageHasViewModel, IDisposable, IModalPage
    {
    }
}
