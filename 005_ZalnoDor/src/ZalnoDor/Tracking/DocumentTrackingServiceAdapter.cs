using System;
using System.Collections.Generic;
using ZalnoDor.Tracking;

namespace ZalnoDor.Contracts
{
    public interface IDocumentTrackingService
    {
        Guid PanelId { get; }
        IReadOnlyList<DocumentSessionInfo> GetDocumentSessions();
        IReadOnlyList<DocumentSummaryInfo> GetDocumentSummaries();
        void ForceExport(string reason, bool includeActiveSessions);
    }
}

namespace ZalnoDor.Tracking
{
    using ZalnoDor.Contracts;

    /// <summary>
    /// The service face of the static <see cref="DocumentTrackingHost"/>.
    /// </summary>
    public sealed class DocumentTrackingServiceAdapter : IDocumentTrackingService
    {
        public static DocumentTrackingServiceAdapter Instance { get; } = new DocumentTrackingServiceAdapter();

        private DocumentTrackingServiceAdapter()
        {
        }

        public Guid PanelId => DocumentTrackingHost.PanelId;
        public IReadOnlyList<DocumentSessionInfo> GetDocumentSessions() => DocumentTrackingHost.GetDocumentSessions();
        public IReadOnlyList<DocumentSummaryInfo> GetDocumentSummaries() => DocumentTrackingHost.GetDocumentSummaries();
        public void ForceExport(string reason, bool includeActiveSessions) => DocumentTrackingHost.ForceExport(reason, includeActiveSessions);
    }
}
