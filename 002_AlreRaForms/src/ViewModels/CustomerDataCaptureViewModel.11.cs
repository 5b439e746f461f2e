using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Forms = Xamarin.Forms;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Utils;
using Xamarin.Forms.Xaml;
using Result = Syvatec.Forms.Models.Result;
using System.Net.Http;
using Syncfusion.XForms.Buttons;

namespace AlreRa.Forms.ViewModels
{
    /// <summary>
    /// Holds no state or members of its own, so any page bound to it gets only what BaseViewModel
    /// exposes.
    /// </summary>
    public class CustomerDataCaptureViewModel : BaseViewModel
    {
    }
}
