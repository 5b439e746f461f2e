/*
 * Load reads the cached setup JSON stored under this class's name and deserializes it into
 * AlreRa.Setup, or installs an empty instance when nothing is cached. In the main application,
 * Load also publishes the Scandit setup to the shared library. Save stores the raw JSON under the
 * same key, so the next Load sees it, and in the main application it then saves the UI setup,
 * publishes the Scandit setup and asks the barcode reader to reload on the UI thread. Save leaves
 * AlreRa.Setup unchanged, so it takes a later Load to replace it.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Syvatec.Forms.Converters;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlreRa.Forms.Models
{
    /// <summary>
    /// Capture setup from the server, kept as JSON in local settings and loaded into
    /// AlreRa.Setup.
    /// </summary>
    public class jsonGetcdcsetup : IRestData
    {
        private bool disposed;

        public int barcode_mandatory { get; set; }

        public jsonEnrollmentdata enrollmentData { get; set; }
        public DynamicObject setup { get; set; }

        public bool keepCache { get; set; }
        public string hash { get; set; }
        [JsonProperty("ui")]
        public UISetup UISetup { get; set; }
        [JsonProperty("scandit")]
        public ScanditSetup ScanditSetup { get; set; }

        /// <summary>
        /// Nested objects are disposed only on the explicit path, and all references are cleared in
        /// either case. barcode_mandatory and keepCache keep their values.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    enrollmentData?.Dispose();
                    setup?.Dispose();
                }
                enrollmentData = null;
                setup = null;
                hash = null;
                UISetup = null;
                ScanditSetup = null;
                disposed = true;
            }
        }

        public static void Load()
        {
            var content = Syvatec.Forms.Syvatec.Load_LocalSettings(nameof(jsonGetcdcsetup));
            if (content != null)
            {
                // Deserialized as IRestData with the converter given the concrete type name, then
                // cast. JSON that yields another type throws InvalidCastException here.
                AlreRa.Setup = (jsonGetcdcsetup) JsonConvert.DeserializeObject<IRestData>(content,
                    new JsonInterfaceConverter<IRestInterface>(nameof(jsonGetcdcsetup)));
            }
            else
            {
                // With nothing cached, every field keeps its default, so setup, UISetup and
                // ScanditSetup are null.
                AlreRa.Setup = new jsonGetcdcsetup();
            }
            
            if (AlreRa.IsMainApplication)
            {
                Syvatec.Forms.Syvatec.ScanditSetup = AlreRa.Setup.ScanditSetup;
            }
        }

        public async Task Save(string json)
        {
            // The JSON is persisted before any of the side effects below run.
            Syvatec.Forms.Syvatec.Save_LocalSettings(nameof(jsonGetcdcsetup), json, true);
            if (AlreRa.IsMainApplication)
            {

                if (UISetup != null)
                {
                    await UISetup.Save();
                }
                else
                {
                    // When no UI setup came with the payload, a default one is created and saved,
                    // so after Save in the main application UISetup is never null.
                    UISetup = new UISetup();
                    await UISetup.Save();
                }

                // This is assigned before the reload message is queued, so any receiver of that
                // message can read the new value.
                Syvatec.Forms.Syvatec.ScanditSetup = ScanditSetup;

                // The reload message goes out only when the license for the current platform is
                // non-empty. On other platforms nothing is sent.
                Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                 {
                     if (DeviceInfo.Platform == DevicePlatform.Android)
                     {
                         if (!string.IsNullOrEmpty(ScanditSetup?.ScanditLicense_Android))
                             MessagingCenter.Send<object>(SyvatecService.MessageHub, "RealoadBarcodeReader");
                     }
                     else if (DeviceInfo.Platform == DevicePlatform.iOS)
                     {
                         if (!string.IsNullOrEmpty(ScanditSetup?.ScanditLicense_iOS))
                             MessagingCenter.Send<object>(SyvatecService.MessageHub, "RealoadBarcodeReader");
                     }
                 });
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public T[] ToArray<T>()
        {
            throw new NotImplementedException();
        }

        public T ToValue<T>()
        {
            throw new NotImplementedException();
        }
    }
}
