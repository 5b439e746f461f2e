// Stands in for Plugin.Media (CrossMedia) and Plugin.Media.Abstractions: the photo picker, which the
// device stand-in answers with a file path through MediaStandIn.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Full,
        Small
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
    }

    public class MediaFile : IDisposable
    {
        bool disposed;

        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>A new read stream on the picked file.</summary>
        public Stream GetStream()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(MediaFile));
            return File.OpenRead(Path);
        }

        public void Dispose() => disposed = true;
    }

    public interface IMedia
    {
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new MediaImplementation();
    }

    /// <summary>The phone's photo gallery, driven by the device stand-in.</summary>
    public static class MediaStandIn
    {
        internal static readonly object Lock = new object();
        internal static TaskCompletionSource<MediaFile> Request;

        /// <summary>The photo pick waiting for an answer (its options), or null.</summary>
        public static PickMediaOptions Pending { get; internal set; }

        /// <summary>
        /// Answers the waiting pick with the photo at this path, or cancels it with null. Returns false
        /// when no pick waits; throws FileNotFoundException for a path that is not a file.
        /// </summary>
        public static bool Answer(string path)
        {
            if (path != null && !File.Exists(path))
                throw new FileNotFoundException("No photo at this path.", path);
            TaskCompletionSource<MediaFile> request;
            lock (Lock)
            {
                request = Request;
                Request = null;
                Pending = null;
            }
            return request != null && request.TrySetResult(path == null ? null : new MediaFile(Path.GetFullPath(path)));
        }
    }

    internal class MediaImplementation : IMedia
    {
        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default)
        {
            var request = new TaskCompletionSource<MediaFile>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<MediaFile> previous;
            lock (MediaStandIn.Lock)
            {
                previous = MediaStandIn.Request;
                MediaStandIn.Request = request;
                MediaStandIn.Pending = options ?? new PickMediaOptions();
            }
            // A newer pick replaces a waiting one, which ends cancelled.
            previous?.TrySetResult(null);
            token.Register(() =>
            {
                lock (MediaStandIn.Lock)
                {
                    if (MediaStandIn.Request != request) return;
                    MediaStandIn.Request = null;
                    MediaStandIn.Pending = null;
                }
                request.TrySetResult(null);
            });
            return request.Task;
        }
    }
}
