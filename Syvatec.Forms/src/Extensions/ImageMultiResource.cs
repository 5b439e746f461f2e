using System;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Extensions
{
    /// <summary>
    /// XAML markup extension: {ImageMultiResource Syvatec.Forms.Resources.Images.TBS} (or
    /// Source=...) gives the image embedded under that resource id, written without its
    /// extension; the file may carry a scale suffix (TBS@2x.png), the plain one is preferred.
    /// The resource is looked up in this assembly, then in the loaded assembly whose name
    /// starts the id.
    /// </summary>
    [ContentProperty(nameof(Source))]
    public class ImageMultiResource : IMarkupExtension<ImageSource>
    {
        public string Source { get; set; }

        public ImageSource ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Source))
                return null;
            foreach (Assembly assembly in new[] { typeof(ImageMultiResource).Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && Source.StartsWith(a.GetName().Name + "."))))
            {
                string name = assembly.GetManifestResourceNames()
                    .Where(n => n == Source || n.StartsWith(Source + ".") || n.StartsWith(Source + "@"))
                    .OrderBy(n => n.StartsWith(Source + ".") ? 0 : 1).FirstOrDefault();
                if (name != null)
                    return ImageSource.FromResource(name, assembly);
            }
            System.Console.WriteLine("ImageMultiResource.ProvideValue: no embedded image " + Source);
            return null;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValue(serviceProvider);
        }
    }
}
