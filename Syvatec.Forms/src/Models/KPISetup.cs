/*
 * Describes a KPI layout read from JSON: a setup holds named items, and each item lists its
 * renderer parameters, keys and series. The JsonProperty attributes map the lowercase JSON names
 * onto these properties. The time unit travels as raw text and is converted to an enum only when
 * read.
 */
using System;
using Newtonsoft.Json;
using Syvatec.Forms.Extensions;

namespace Syvatec.Forms.Models
{
    public class KPISetup
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("items")]
        public jsonKpiitem[] Items { get; set; }

    }
    public class jsonKpiitem
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("renderer")]
        public string Renderer { get; set; }
        [JsonProperty("rendererparams")]
        public jsonRendererproperty[] RendererProperties { get; set; }
        [JsonProperty("timeuom")]
        public string TimeUOMRaw { get; set; }
        [JsonIgnore]
        public KPITimeUOMEnum TimeUOM { 
          get {
                if (Enum.TryParse<KPITimeUOMEnum>(TimeUOMRaw, out KPITimeUOMEnum value))
                {
                    return value;
                }
                return KPITimeUOMEnum.None;
            } 
          set {
                TimeUOMRaw = value.ToString();
            }
        }
        [JsonProperty("keys")]
        public jsonKpikey[] Keys { get; set; }
        [JsonProperty("series")]
        public jsonKpiseries[] Series { get; set; }
    }
    public class jsonKpikey
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
    }
    public class jsonKpiseries
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("compareto")]
        public string CompareTo { get; set; }
        [JsonProperty("formula")]
        public string Formula { get; set; }
        [JsonProperty("visible")]
        public bool Visible { get; set; }
    }

    public class jsonRendererproperty
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
