using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syvatec.Forms.Models
{
    /// <summary>
    /// An add-in's group of settings, shown as one step of the settings page.
    /// </summary>
    public class AddInSetting
    {
        public string Title { get; set; }
        public Dictionary<string, AddInSettingsValue> Properties { get; set; } = new Dictionary<string, AddInSettingsValue>();
    }

    /// <summary>
    /// One add-in setting: its type, label and value; a choice setting also has the converter
    /// between the stored value and its item, the item property to show, the settings it depends
    /// on, and the items source, loaded from the server through the connection being set up with
    /// the values of those settings.
    /// </summary>
    public class AddInSettingsValue
    {
        public Type Type { get; set; }
        public string Label { get; set; }
        public object Value { get; set; }
        public bool Mandatory { get; set; }
        public IValueConverter Converter { get; set; }
        public string ChoicesBindingName { get; set; }
        public string[] DependingOn { get; set; }
        public Func<Connection, object[], Task<DynamicObject[]>> GetItemsSource { get; set; }
    }
}
