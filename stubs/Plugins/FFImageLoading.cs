// Stands in for FFImageLoading's ImageService (namespace FFImageLoading) and the FFImageLoading.Forms
// namespace. The app shows no cached image view, so nothing here fills a cache: invalidating the
// memory and disk caches has nothing to drop.
using System.Threading.Tasks;

namespace FFImageLoading
{
    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();

        public void InvalidateMemoryCache()
        {
        }

        public Task InvalidateDiskCacheAsync() => Task.CompletedTask;
    }
}

namespace FFImageLoading.Forms
{
    // Placeholder: the namespace is imported by the app, nothing in it is used.
    internal static class NamespacePlaceholder { }
}
