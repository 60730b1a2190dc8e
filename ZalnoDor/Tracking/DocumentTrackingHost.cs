/*
 * Keeps an in-memory list of document sessions, one record each time a Rhino document is opened or
 * created, and summarizes or exports them on request. Initialize subscribes to Rhino's new,
 * end-open and close document events and also records the document already active. Each handler
 * adds a record, or closes the latest open record for that document's runtime serial number, and
 * registers or unregisters the file path with ProcessFileTracker. All state is static, and every
 * public method and handler takes the same lock. Shutdown undoes Initialize and clears the
 * records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.UI;
using ZalnoDor.Core.IO;

namespace ZalnoDor.Tracking
{
    /// <summary>
    /// Follows Rhino's documents: each open (or new) document starts a session, closing it ends the session.
    /// Sessions live in memory for the life of the tracking; open files are also registered with
    /// <see cref="ProcessFileTracker"/> so other Rhino processes can see them.
    /// </summary>
    public static class DocumentTrackingHost
    {
        private const string ExportFileName = "DocTracking.xlsx";
        private const string ExportSheetName = "Tracking";

        /// <summary>
        /// Guards Records, _configuration and _panelRegistered, since Rhino events and public calls
        /// can arrive from different callers.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// A document opened several times gets one record per opening; closed records stay until
        /// Shutdown.
        /// </summary>
        private static readonly List<DocumentOpenRecord> Records = new List<DocumentOpenRecord>();
        /// <summary>
        /// Non-null exactly while tracking is running; Initialize and Shutdown both test it to
        /// decide whether to act.
        /// </summary>
        private static DocumentTrackingConfiguration _configuration;
        /// <summary>
        /// Shutdown closes the panel but does not reset this flag, so a later Initialize does not
        /// register the panel again.
        /// </summary>
        private static bool _panelRegistered;

        public static Guid PanelId
        {
            get
            {
                lock (SyncRoot)
                {
                    // Gives Guid.Empty when tracking is stopped or no panel type was configured.
                    return _configuration?.PanelType?.GUID ?? Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Starts tracking. Called again while tracking (the licence event and the plug-in start both call it), it does nothing.
        /// </summary>
        public static void Initialize(DocumentTrackingConfiguration configuration)
        {
            lock (SyncRoot)
            {
                if (_configuration != null)
                    return;

                _configuration = configuration;
                // Logging is configured before anything else so that the later steps can log.
                DocumentTrackingLog.Configure(configuration.LogPrefix, configuration.EnableVerboseLogging);

                if (configuration.PanelType != null && !_panelRegistered)
                {
                    Panels.RegisterPanel(configuration.Owner, configuration.PanelType, configuration.PanelTitle, configuration.PanelIconProvider?.Invoke());
                    _panelRegistered = true;
                }

                ProcessFileTracker.Initialize();

                // The handlers are added only after the early return above, so a repeated
                // Initialize never subscribes twice.
                RhinoDoc.NewDocument += OnNewDocument;
                RhinoDoc.EndOpenDocument += OnEndOpenDocument;
                RhinoDoc.CloseDocument += OnCloseDocument;

                // A document already open when tracking starts: its real open time is unknown.
                var doc = RhinoDoc.ActiveDoc;
                // A document with no path is counted as new; isInitialCapture marks that its open
                // time is when tracking began.
                if (doc != null)
                    StartSession(doc, doc.Path, string.IsNullOrEmpty(doc.Path), isInitialCapture: true);

                DocumentTrackingLog.Info("Document tracking started");
            }
        }

        /// <summary>
        /// Stops tracking and releases this process's file locks; does nothing if tracking never started.
        /// </summary>
        public static void Shutdown()
        {
            lock (SyncRoot)
            {
                if (_configuration == null)
                    return;

                // The handlers are removed under the lock, so an event handler cannot run halfway
                // through this teardown.
                RhinoDoc.NewDocument -= OnNewDocument;
                RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
                RhinoDoc.CloseDocument -= OnCloseDocument;

                if (_configuration.PanelType != null)
                    Panels.ClosePanel(_configuration.PanelType.GUID);

                ProcessFileTracker.UnregisterAllForCurrentProcess();
                // Sessions not yet exported are dropped here and do not appear in any later
                // export.
                Records.Clear();
                _configuration = null;
                DocumentTrackingLog.Info("Document tracking stopped");
            }
        }

        public static IReadOnlyList<DocumentSessionInfo> GetDocumentSessions()
        {
            lock (SyncRoot)
            {
                // Taking the time once means every open session's duration is measured up to the
                // same instant.
                var now = DateTime.UtcNow;
                var version = RhinoApp.Version.ToString();
                return Records
                    .Select(r => new DocumentSessionInfo(r.DocumentId, r.DisplayName, r.FilePath, r.OpenedUtc, r.ClosedUtc, r.IsNewDocument, r.GetDuration(now), version))
                    .ToList();
            }
        }

        public static IReadOnlyList<DocumentSummaryInfo> GetDocumentSummaries()
        {
            lock (SyncRoot)
            {
                return Summarize(Records);
            }
        }

        /// <summary>
        /// Hands the sessions not yet exported to the configured Excel exporter, as one summary per document,
        /// appended to DocTracking.xlsx in the Work folder (else the user's documents folder).
        /// Closed sessions are exported once; active sessions only when asked, and again at later exports.
        /// </summary>
        public static void ForceExport(string reason, bool includeActiveSessions)
        {
            lock (SyncRoot)
            {
                var exporter = _configuration?.ExcelExporter;
                if (exporter == null)
                {
                    DocumentTrackingLog.Warn($"Export skipped ({reason}): no exporter configured");
                    return;
                }

                // Already-exported records are skipped. Closed records always qualify, and open
                // ones qualify only when includeActiveSessions is true.
                var pending = Records
                    .Where(r => !r.ExportMarked && (r.IsClosed || includeActiveSessions))
                    .ToList();
                if (pending.Count == 0)
                {
                    DocumentTrackingLog.Info($"Export skipped ({reason}): no sessions to export");
                    return;
                }

                // Falls back to the documents folder when no Work folder is set or the set one
                // does not exist.
                var folder = FolderPreferences.GetFolder(FolderSlot.Work);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var exportPath = Path.Combine(folder, ExportFileName);

                try
                {
                    // Only the pending records are summarized, so a summary covers this batch and
                    // not earlier exports.
                    exporter(exportPath, ExportSheetName, Summarize(pending));
                    // Open sessions are not marked, so they are exported again at each later
                    // export that includes active sessions.
                    foreach (var record in pending.Where(r => r.IsClosed))
                        record.MarkExported();
                    DocumentTrackingLog.Info($"Exported {pending.Count} session(s) to {exportPath} ({reason})");
                }
                catch (Exception ex)
                {
                    // On failure nothing is marked, so the same sessions are offered again at the
                    // next export.
                    DocumentTrackingLog.Error($"Export to {exportPath} failed ({reason}): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Groups records by file name, ignoring case, so the same name in different folders merges
        /// into one summary. For example, Tower.3dm opened twice, once for 10 minutes and once
        /// still open for 5 minutes, gives 15 minutes in total, 2 sessions and 1 open.
        /// </summary>
        private static IReadOnlyList<DocumentSummaryInfo> Summarize(IEnumerable<DocumentOpenRecord> records)
        {
            var now = DateTime.UtcNow;
            var version = RhinoApp.Version.ToString();
            return records
                .GroupBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new DocumentSummaryInfo(
                    g.Key,
                    TimeSpan.FromTicks(g.Sum(r => r.GetDuration(now).Ticks)),
                    g.Count(),
                    g.Count(r => !r.IsClosed),
                    version))
                .ToList();
        }

        private static void StartSession(RhinoDoc doc, string filePath, bool isNewDocument, bool isInitialCapture)
        {
            // The record's DocumentId is the document's runtime serial number cast to int;
            // FindActiveRecord matches on the same cast.
            Records.Add(new DocumentOpenRecord((int)doc.RuntimeSerialNumber, DisplayNameOf(filePath), filePath, DateTime.UtcNow, isNewDocument, isInitialCapture));
            if (!string.IsNullOrEmpty(filePath))
                ProcessFileTracker.RegisterFileOpen(filePath);
        }

        private static DocumentOpenRecord FindActiveRecord(RhinoDoc doc)
        {
            // LastOrDefault picks the newest unclosed record for that document.
            return Records.LastOrDefault(r => r.DocumentId == (int)doc.RuntimeSerialNumber && !r.IsClosed);
        }

        private static string DisplayNameOf(string filePath)
        {
            // Every unsaved document shares the one name "Untitled", so Summarize puts them all
            // into one group.
            return string.IsNullOrEmpty(filePath) ? "Untitled" : Path.GetFileName(filePath);
        }

        private static void OnNewDocument(object sender, DocumentEventArgs e)
        {
            lock (SyncRoot)
            {
                // A new document has no path yet, so it is not registered with ProcessFileTracker.
                StartSession(e.Document, null, isNewDocument: true, isInitialCapture: false);
            }
        }

        private static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            lock (SyncRoot)
            {
                // A merge imports into a document that is already open, so it starts no session.
                if (e.Merge)
                    return;
                StartSession(e.Document, e.FileName, isNewDocument: false, isInitialCapture: false);
            }
        }

        private static void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            lock (SyncRoot)
            {
                var record = FindActiveRecord(e.Document);
                // Closing a document with no open record does nothing; no file is unregistered.
                if (record == null)
                    return;

                record.MarkClosed(DateTime.UtcNow);
                // Only a record that registered a path unregisters it, which keeps register and
                // unregister calls paired.
                if (!string.IsNullOrEmpty(record.FilePath))
                    ProcessFileTracker.UnregisterFileClose(record.FilePath);
            }
        }
    }
}
