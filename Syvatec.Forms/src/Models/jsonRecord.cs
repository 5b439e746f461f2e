/*
 * Code and description record whose id is skipped by JSON serialization in both directions.
 */
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class jsonRecord
    {
        [JsonIgnore]
        public string id { get; set; }

        public string code { get; set; }

        public string description { get; set; }
    }
}
