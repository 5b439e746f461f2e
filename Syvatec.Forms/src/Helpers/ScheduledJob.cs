using System.Threading;

namespace Syvatec.Forms.Helpers
{
    /// <summary>
    /// Scheduled job.
    /// </summary>
    public class ScheduledJob
    {
        /// <summary>
        /// Gets or sets the cancellation token source.
        /// </summary>
        /// <value>The cancellation token source.</value>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>The key.</value>
        public int Key { get; set; }
    }
}
