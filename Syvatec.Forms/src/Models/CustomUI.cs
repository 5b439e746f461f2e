/*
 * Plain settable holder for a Syncfusion text-input container type and twelve colours, with no
 * logic or defaults of its own, so any property left unset keeps its type's default value.
 */
using Syncfusion.XForms.TextInputLayout;
using Xamarin.Forms;

namespace Syvatec.Forms.Models
{
    /// <summary>
    /// The brand colours and input container type that Syvatec.SetupResourceColor applies.
    /// </summary>
    public class CustomUI
    {
        /// <summary>
        /// The container style of the text-input layout from Syncfusion.XForms.TextInputLayout.
        /// </summary>
        public ContainerType ContainerType { get; set; }
        public Color Primary { get; set; }
        /// <summary>
        /// Primary and Secondary each have a Variant and an On colour; Surface, Background and
        /// Error have only an On colour.
        /// </summary>
        public Color PrimaryVariant { get; set; }
        public Color OnPrimary { get; set; }
        public Color Secondary { get; set; }
        public Color SecondaryVariant { get; set; }
        public Color OnSecondary { get; set; }
        public Color Surface { get; set; }
        public Color OnSurface { get; set; }
        public Color Background { get; set; }
        public Color OnBackground { get; set; }
        public Color Error { get; set; }
        public Color OnError { get; set; }
    }
}
