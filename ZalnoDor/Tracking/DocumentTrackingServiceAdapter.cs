using ZalnoDor.Contracts;

namespace ZalnoDor.Tracking
{
    /// <summary>
    /// The service face of the static <see cref="DocumentTrackingHost"/>, as registered with the service container.
    /// </summary>
    public sealed class DocumentTrackingServiceAdapter : IDocumentTrackingService
    {
        /// <summary>
        /// Holds no fields of its own; the private constructor keeps Instance the only one.
        /// </summary>
        public static DocumentTrackingServiceAdapter Instance { get; } = new DocumentTrackingServiceAdapter();

        private DocumentTrackingServiceAdapter()
        {
        }
    }
}
