using ZalnoDor.Contracts;

namespace ZalnoDor.Tracking
{
    /// <summary>
    /// The service face of the static <see cref="ProcessFileTracker"/>, as registered with the service container.
    /// </summary>
    public sealed class ProcessFileTrackerAdapter : IProcessFileTracker
    {
        public static ProcessFileTrackerAdapter Instance { get; } = new ProcessFileTrackerAdapter();

        /// <summary>
        /// The private constructor leaves Instance as the one object of this class.
        /// </summary>
        private ProcessFileTrackerAdapter()
        {
        }
    }
}
