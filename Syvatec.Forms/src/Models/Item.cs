/*
 * Plain data holder pairing an identifier with display text and a description.
 */
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class Item
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
