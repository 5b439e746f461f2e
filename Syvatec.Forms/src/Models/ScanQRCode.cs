/*
 * Models the JSON read from a scanned QR code: short keys "u" and "p" for credentials, nested
 * login and settings objects, an array of key/value add-in pairs, and a pairing string.
 */
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class ScanQRCode
    {
        /// <summary>
        /// The JSON keys are the short names "u" and "p", not username and password.
        /// </summary>
        [JsonProperty("u")]
        public string username { get; set; }

        [JsonProperty("p")]
        public string password { get; set; }

        public QRCode_login login { get; set; }

        public QRCode_settings settings { get; set; }

        public QRCode_pair[] addin { get; set; }

        public string pairing { get; set; }

    }

    public class  QRCode_pair
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class QRCode_login
    {
        public string username { get; set; }
        public string password { get; set; }

    }

    public class QRCode_settings
    {
        public string syvatechost { get; set; }
        public string environment { get; set; }
        public string store { get; set; }
        public string devicename { get; set; }
    }
}
