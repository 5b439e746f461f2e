/*
 * Data holder under the JSON object name "listener": a card code and a list of field names.
 */
using Newtonsoft.Json;

namespace AlreRa.Forms.Models
{
    [JsonObject("listener")]
    class jsonListener
    {
        public string cardcode { get; set; }
        public string[] fields { get; set; }
    }
}
