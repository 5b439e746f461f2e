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
    /// This part of the class declares no state or members; they come from BaseViewModel and any
    /// other part of the class.
    /// </summary>
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
    }
}
