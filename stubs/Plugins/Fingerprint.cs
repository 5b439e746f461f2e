// Stands in for Plugin.Fingerprint (CrossFingerprint) and Plugin.Fingerprint.Abstractions: a
// biometric check that the device stand-in answers through FingerprintStandIn.
using System.Threading;
using System.Threading.Tasks;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint.Abstractions
{
    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }
        public string Reason { get; }
        /// <summary>The device passcode may stand in for the biometric check.</summary>
        public bool AllowAlternativeAuthentication { get; set; }
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated { get; internal set; }
    }

    public interface IFingerprint
    {
        Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
    }
}

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; } = new FingerprintImplementation();
    }

    /// <summary>The phone's fingerprint sensor, driven by the device stand-in.</summary>
    public static class FingerprintStandIn
    {
        internal static readonly object Lock = new object();
        internal static TaskCompletionSource<FingerprintAuthenticationResult> Request;

        /// <summary>The phone has a sensor with an enrolled finger (default true).</summary>
        public static bool Available { get; set; } = true;

        /// <summary>The request waiting for a finger (title and reason to show), or null.</summary>
        public static AuthenticationRequestConfiguration Pending { get; internal set; }

        /// <summary>
        /// Answers the waiting request: true for a recognised finger, false for a failed or cancelled
        /// check. Returns false when no request waits.
        /// </summary>
        public static bool Answer(bool recognised)
        {
            TaskCompletionSource<FingerprintAuthenticationResult> request;
            lock (Lock)
            {
                request = Request;
                Request = null;
                Pending = null;
            }
            return request != null && request.TrySetResult(new FingerprintAuthenticationResult { Authenticated = recognised });
        }
    }

    internal class FingerprintImplementation : IFingerprint
    {
        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false)
            => Task.FromResult(FingerprintStandIn.Available);

        public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
        {
            if (!FingerprintStandIn.Available)
                return Task.FromResult(new FingerprintAuthenticationResult());
            var request = new TaskCompletionSource<FingerprintAuthenticationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<FingerprintAuthenticationResult> previous;
            lock (FingerprintStandIn.Lock)
            {
                previous = FingerprintStandIn.Request;
                FingerprintStandIn.Request = request;
                FingerprintStandIn.Pending = authRequestConfig;
            }
            // A newer request replaces a waiting one, which ends unauthenticated.
            previous?.TrySetResult(new FingerprintAuthenticationResult());
            cancellationToken.Register(() =>
            {
                lock (FingerprintStandIn.Lock)
                {
                    if (FingerprintStandIn.Request != request) return;
                    FingerprintStandIn.Request = null;
                    FingerprintStandIn.Pending = null;
                }
                request.TrySetResult(new FingerprintAuthenticationResult());
            });
            return request.Task;
        }
    }
}
