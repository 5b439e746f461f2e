// Stands in for Forms9Patch.ImageSource: images from the embedded resources of the app's assemblies.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Forms9Patch
{
    public static class ImageSource
    {
        // After the id: an optional scale ("@2x") and the file extension.
        static readonly Regex MultiSuffix = new Regex(@"^(@(?<scale>\d+(\.\d+)?)x)?\.[A-Za-z0-9]+$");

        /// <summary>
        /// The embedded image named by resourceId without its extension (e.g. "A.Resources.Images.Logo"
        /// finds "A.Resources.Images.Logo.png" or "A.Resources.Images.Logo@3x.png"; the largest scale
        /// wins). Looked up in the given assembly, the caller's, then every loaded one; null if none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Xamarin.Forms.ImageSource FromMultiResource(string resourceId, Assembly assembly = null)
        {
            var caller = Assembly.GetCallingAssembly();
            return Find(resourceId, assembly, caller, names =>
                names.Select(n => new { n, m = n == resourceId ? null : n.StartsWith(resourceId, StringComparison.Ordinal) ? MultiSuffix.Match(n.Substring(resourceId.Length)) : null })
                     .Where(x => x.n == resourceId || (x.m != null && x.m.Success))
                     .OrderByDescending(x => x.m != null && x.m.Groups["scale"].Success ? double.Parse(x.m.Groups["scale"].Value, System.Globalization.CultureInfo.InvariantCulture) : 1)
                     .Select(x => x.n).FirstOrDefault());
        }

        /// <summary>The embedded resource with exactly this name; searched as FromMultiResource does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Xamarin.Forms.ImageSource FromResource(string resourceId, Assembly assembly = null)
        {
            var caller = Assembly.GetCallingAssembly();
            return Find(resourceId, assembly, caller, names => names.FirstOrDefault(n => n == resourceId));
        }

        static Xamarin.Forms.ImageSource Find(string resourceId, Assembly assembly, Assembly caller, Func<string[], string> pick)
        {
            if (string.IsNullOrEmpty(resourceId))
                return null;
            var assemblies = new[] { assembly, caller }.Where(a => a != null)
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)).Distinct();
            foreach (var a in assemblies)
            {
                string[] names;
                try { names = a.GetManifestResourceNames(); }
                catch (NotSupportedException) { continue; }
                var name = pick(names);
                if (name != null)
                    return Xamarin.Forms.ImageSource.FromStream(() => a.GetManifestResourceStream(name));
            }
            return null;
        }
    }
}
