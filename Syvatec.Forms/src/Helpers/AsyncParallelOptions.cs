using System.Threading.Tasks;

namespace Syvatec.Forms.Helpers
{
    /// <summary>
    /// Adds a failure flag on top of ParallelOptions, which is true unless set otherwise.
    /// </summary>
    public class AsyncParallelOptions : ParallelOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether [fail immediately].
        /// </summary>
        /// <value><c>true</c> if [fail immediately]; otherwise, <c>false</c>.</value>
        public bool FailImmediately { get; set; } = true;
    }
}
