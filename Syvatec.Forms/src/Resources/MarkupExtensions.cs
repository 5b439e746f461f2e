using System;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Resources
{
    /// <summary>
    /// {AppString Key}: the text of an AppResources key in the current culture.
    /// </summary>
    [ContentProperty(nameof(Key))]
    public class AppString : IMarkupExtension<string>
    {
        public string Key { get; set; }

        public string ProvideValue(IServiceProvider serviceProvider)
        {
            return AppResources.ResourceManager.GetString(Key, AppResources.Culture) ?? Key;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }

    /// <summary>
    /// {Icon Name}: the glyph of an Alias icon, the name matched ignoring case (Check is check).
    /// </summary>
    [ContentProperty(nameof(Name))]
    public class Icon : IMarkupExtension<string>
    {
        public string Name { get; set; }

        public string ProvideValue(IServiceProvider serviceProvider)
        {
            var field = typeof(Alias).GetField(Name ?? string.Empty, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            return field?.GetValue(null) as string;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
