/*
 * Holds the settings for a document tracking service, routes its log calls through LibraryLog, and
 * defines the records that sessions are kept in. DocumentTrackingLog applies a prefix and
 * verbosity to LibraryLog only once, and later Configure calls change nothing. DocumentOpenRecord
 * is the mutable entry for one document open: it can be closed at most once, and while it is open
 * it measures its duration up to a time the caller supplies. DocumentSessionInfo and
 * DocumentSummaryInfo are read-only carriers that copy each constructor argument into a
 * getter-only property.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.PlugIns;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Tracking
{
    /// <summary>
    /// Configuration options for the reusable document tracking service.
    /// </summary>
    public sealed class DocumentTrackingConfiguration
    {
        public PlugIn Owner { get; set; }

        /// <summary>
        /// A delegate rather than an Icon, so the icon is produced only when the provider is
        /// invoked, not when the configuration is built.
        /// </summary>
        public Func<Icon> PanelIconProvider { get; set; }

        public string PanelTitle { get; set; } = "Document Tracking";

        public Type PanelType { get; set; }

        public string LogPrefix { get; set; } = "[DocTracking]";

        public bool EnableVerboseLogging { get; set; }

        /// <summary>
        /// Null unless the host assigns one, so invoking it unchecked would throw a
        /// NullReferenceException.
        /// </summary>
        public Action<string, string, IReadOnlyCollection<DocumentSummaryInfo>> ExcelExporter { get; set; }
    }

    /// <summary>
    /// Lightweight logging abstractions that bind to the shared Ten logging pipeline.
    /// </summary>
    public static class DocumentTrackingLog
    {
        /// <summary>
        /// A process-wide one-shot flag: after the first successful Configure, the prefix and
        /// verbosity passed by any later call are ignored.
        /// </summary>
        private static bool _configured;

        public static void Configure(string prefix, bool enableVerboseLogging)
        {
            if (_configured)
            {
                return;
            }

            // A blank or whitespace prefix such as "  " falls back to "[DocTracking]", the same
            // default as LogPrefix, so output is still tagged.
            LibraryLog.Configure(string.IsNullOrWhiteSpace(prefix) ? "[DocTracking]" : prefix, enableVerboseLogging);
            // Set only after LibraryLog.Configure returns, so if that call throws, a later
            // Configure tries again.
            _configured = true;
        }

        public static void AttachSink(Action<string> sink)
        {
            // A null sink is dropped here instead of being handed to LibraryLog.
            if (sink == null)
            {
                return;
            }

            LibraryLog.AttachSink(sink);
        }

        public static void Info(string message) => LibraryLog.Info(message);

        /// <summary>
        /// The name differs from the LibraryLog method it calls: Warn forwards to Warning.
        /// </summary>
        public static void Warn(string message) => LibraryLog.Warning(message);

        public static void Error(string message) => LibraryLog.Error(message);

        public static void Verbose(string message) => LibraryLog.Verbose(message);
    }

    /// <summary>
    /// Snapshot of an individual session.
    /// </summary>
    public sealed class DocumentSessionInfo
    {
        public DocumentSessionInfo(int documentId, string displayName, string filePath, DateTime openedUtc, DateTime? closedUtc, bool isNewDocument, TimeSpan duration, string rhinoVersion)
        {
            DocumentId = documentId;
            DisplayName = displayName;
            FilePath = filePath;
            OpenedUtc = openedUtc;
            ClosedUtc = closedUtc;
            IsNewDocument = isNewDocument;
            Duration = duration;
            RhinoVersion = rhinoVersion;
        }

        public int DocumentId { get; }

        public string DisplayName { get; }

        public string FilePath { get; }

        public DateTime OpenedUtc { get; }

        public DateTime? ClosedUtc { get; }

        public bool IsNewDocument { get; }

        public TimeSpan Duration { get; }

        public string RhinoVersion { get; }
    }

    /// <summary>
    /// Aggregated document summary (multiple sessions merged).
    /// </summary>
    public sealed class DocumentSummaryInfo
    {
        public DocumentSummaryInfo(string documentName, TimeSpan totalDuration, int sessionCount, int activeSessionCount, string rhinoVersion)
        {
            DocumentName = documentName;
            TotalDuration = totalDuration;
            SessionCount = sessionCount;
            ActiveSessionCount = activeSessionCount;
            RhinoVersion = rhinoVersion;
        }

        public string DocumentName { get; }

        public TimeSpan TotalDuration { get; }

        public int SessionCount { get; }

        public int ActiveSessionCount { get; }

        public string RhinoVersion { get; }
    }

    /// <summary>
    /// Internal representation of an open/close pair for a Rhino document.
    /// </summary>
    internal sealed class DocumentOpenRecord
    {
        public DocumentOpenRecord(int documentId, string displayName, string filePath, DateTime openedUtc, bool isNewDocument, bool isInitialCapture = false)
        {
            DocumentId = documentId;
            DisplayName = displayName;
            FilePath = filePath;
            OpenedUtc = openedUtc;
            IsNewDocument = isNewDocument;
            IsInitialCapture = isInitialCapture;
        }

        public int DocumentId { get; }

        public string DisplayName { get; private set; }

        public string FilePath { get; private set; }

        public DateTime OpenedUtc { get; }

        public DateTime? ClosedUtc { get; private set; }

        public bool IsNewDocument { get; private set; }

        /// <summary>
        /// Set by the constructor and cleared only by MarkExportable; nothing sets it back to true.
        /// </summary>
        public bool IsInitialCapture { get; private set; }

        /// <summary>
        /// Derived from ClosedUtc, so there is no separate closed flag to keep in sync.
        /// </summary>
        public bool IsClosed => ClosedUtc.HasValue;

        public bool ExportMarked { get; set; }

        public bool IsExportQueued { get; set; }

        public void MarkClosed(DateTime closedUtc)
        {
            // The first close time wins. Closing at t1 and then again at t2 keeps t1, so repeated
            // close events never lengthen the session.
            if (!IsClosed)
            {
                ClosedUtc = closedUtc;
            }
        }

        public void MarkExportable()
        {
            IsInitialCapture = false;
        }

        public void MarkExported()
        {
            ExportMarked = true;
        }

        /// <summary>
        /// Changes the name, path and new-document flag in place but keeps DocumentId and
        /// OpenedUtc, so the session and its start time survive a change of file context.
        /// </summary>
        public void UpdateFileContext(string displayName, string filePath, bool isNewDocument)
        {
            DisplayName = displayName;
            FilePath = filePath;
            IsNewDocument = isNewDocument;
        }

        public TimeSpan GetDuration(DateTime snapshotUtc)
        {
            // An open record measures up to snapshotUtc, a closed one up to ClosedUtc. Opened
            // 09:00 with a snapshot at 09:30 gives 30 minutes; if it closed at 09:20, it gives 20
            // minutes whatever the snapshot. A snapshot earlier than OpenedUtc gives a negative
            // span.
            return (ClosedUtc ?? snapshotUtc) - OpenedUtc;
        }
    }
}
