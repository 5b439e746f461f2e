/*
 * Detail entry with info text; the JSON field "ref" maps to _ref because ref is a C# keyword.
 */
using Newtonsoft.Json;

namespace AlreRa.Forms.Models
{
    public class jsonDetail
    {
        [JsonProperty("ref")]
        public string _ref { get; set; }

        public string info { get; set; }
    }
}
