/*
 * Holds scanner configuration read from JSON: licence strings for Android and iOS, a scan mode
 * kept as raw text with a typed view, torch button visibility and the list of symbologies.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class ScanditSetup
    {
        [JsonProperty("license")]
        public string ScanditLicense_Android { get; set; }

        [JsonProperty("license_ios")]
        public string ScanditLicense_iOS { get; set; }

        [JsonProperty("mode")]
        public string ScanModeRaw { get; set; }

        [JsonIgnore]
        public ScanditScanModeEnum ScanMode
        {
            // Enum.TryParse is case-sensitive, so a null, misspelled or differently cased mode
            // falls back to automatic. The setter stores the member name, so a typed value
            // round-trips.
            get => Enum.TryParse(ScanModeRaw, out ScanditScanModeEnum result) ? result : ScanditScanModeEnum.automatic;
            set { ScanModeRaw = value.ToString(); }
        }

        [JsonProperty("torchbuttonvisible")]
        public bool TorchButtonVisible { get; set; }

        [JsonProperty("symbologies")]
        public string[] Symbologies { get; set; }

    }
}
