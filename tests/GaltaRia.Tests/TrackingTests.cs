/*
 * Checks document tracking: the panel, sessions of opened and closed documents, the folder
 * preferences, the Excel export, and the cleanup of file locks left by ended processes. The
 * constructor snapshots every FolderSlot folder and starts DocumentTrackingHost with the panel
 * type and the plug-in's own exporter. Dispose shuts the host down, restores each folder and
 * deletes the temp directory, so each test starts with a new host and its own directory. Documents
 * are written as minimal files into that directory, then opened and closed through RhinoDoc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClosedXML.Excel;
using DocTracking.Panels;
using DocTracking.Tracking;
using Microsoft.Win32;
using Rhino;
using Rhino.UI;
using Xunit;
using ZalnoDor.Core.IO;
using ZalnoDor.Tracking;

namespace GaltaRia.Tests
{
    // Ten_Document's jobs (ShowPanel, CurrentDoc, FolderManager, Export) tried behind the DOC licence check,
    // through the classes the command calls, on documents opened and closed on the stand-in.
    public class TrackingTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; documents and workbooks are written here.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tracking-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Folder preference values from before the test, restored in Dispose.
        /// </summary>
        private readonly Dictionary<FolderSlot, string> _savedFolders = new Dictionary<FolderSlot, string>();

        public TrackingTests()
        {
            Directory.CreateDirectory(_dir);
            foreach (FolderSlot slot in Enum.GetValues(typeof(FolderSlot)))
                _savedFolders[slot] = FolderPreferences.GetFolder(slot);
            // Starts tracking before any document in the test is opened.
            DocumentTrackingHost.Initialize(new DocumentTrackingConfiguration
            {
                PanelType = typeof(DocTrackingPanel),
                ExcelExporter = ExcelExporter,
            });
        }

        public void Dispose()
        {
            DocumentTrackingHost.Shutdown();
            foreach (var saved in _savedFolders)
            {
                // An empty saved value means the slot was unset, so it is cleared; otherwise the
                // saved folder is written back with the last argument true, which accepts a folder
                // that no longer exists.
                if (saved.Value.Length == 0) FolderPreferences.ClearFolder(saved.Key);
                else FolderPreferences.TryPersistFolder(saved.Key, saved.Value, out _, out _, true);
            }
            Directory.Delete(_dir, true);
        }

        // The plug-in's own exporter, which DocumentTrackingHost.Initialize receives from GaltaRiaPlugIn.
        private static readonly Action<string, string, IReadOnlyCollection<DocumentSummaryInfo>> ExcelExporter =
            (Action<string, string, IReadOnlyCollection<DocumentSummaryInfo>>)Delegate.CreateDelegate(
                typeof(Action<string, string, IReadOnlyCollection<DocumentSummaryInfo>>),
                typeof(GaltaRiaPlugIn).GetMethod("ExportDocTrackingToExcel", BindingFlags.NonPublic | BindingFlags.Static));

        private string Document(string name)
        {
            var path = Path.Combine(_dir, name);
            // A document with no objects.
            File.WriteAllText(path, "{ \"objects\": [] }");
            return path;
        }

        private static List<DocumentSessionInfo> SessionsOf(string name) =>
            DocumentTrackingHost.GetDocumentSessions().Where(s => s.DisplayName == name).ToList();

        /// <summary>
        /// Single: exactly one summary per document name is expected.
        /// </summary>
        private static DocumentSummaryInfo SummaryOf(string name) =>
            DocumentTrackingHost.GetDocumentSummaries().Single(s => s.DocumentName == name);

        private static List<string[]> Rows(string workbookPath)
        {
            using var workbook = new XLWorkbook(workbookPath);
            // Reads the first six columns of each used row on the "Tracking" sheet as text.
            return workbook.Worksheet("Tracking").RowsUsed()
                .Select(r => Enumerable.Range(1, 6).Select(c => r.Cell(c).GetString()).ToArray()).ToList();
        }

        [Fact]
        public void ShowPanelOpensThePanelListingTheTrackedDocuments()
        {
            RhinoDoc.OpenDocument(Document("panel.3dm"));
            // Opening a document registers the panel under the GUID of DocTrackingPanel.
            Assert.Equal(typeof(DocTrackingPanel).GUID, DocumentTrackingHost.PanelId);

            Panels.OpenPanel(DocumentTrackingHost.PanelId);
            Assert.True(Panels.IsPanelVisible(DocumentTrackingHost.PanelId));
            // Exactly one DocTrackingPanel must exist among the open forms.
            var panel = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<DocTrackingPanel>()).Single();
            var lists = panel.Controls.OfType<ListView>().ToList();
            // The first list shows the document with "Active" in its fourth column; the second
            // list also names it.
            Assert.Contains(lists[0].Items.Cast<ListViewItem>(), i => i.Text == "panel.3dm" && i.SubItems[3].Text == "Active");
            Assert.Contains(lists[1].Items.Cast<ListViewItem>(), i => i.Text == "panel.3dm");

            Panels.ClosePanel(DocumentTrackingHost.PanelId);
            Assert.False(Panels.IsPanelVisible(DocumentTrackingHost.PanelId));
        }

        [Fact]
        public void CurrentDocShowsASessionFromOpenToClose()
        {
            var path = Document("current.3dm");
            var doc = RhinoDoc.OpenDocument(path);
            DocumentTrackingHost.Initialize(new DocumentTrackingConfiguration()); // a second call changes nothing

            // One open session: no close time, not a new document, the full path, and the file
            // marked open by this process.
            var active = Assert.Single(SessionsOf("current.3dm"));
            Assert.Null(active.ClosedUtc);
            Assert.False(active.IsNewDocument);
            Assert.Equal(Path.GetFullPath(path), active.FilePath);
            Assert.True(ProcessFileTracker.IsFileOpenByCurrentProcess(path));

            doc.Close();
            var closed = Assert.Single(SessionsOf("current.3dm"));
            // After the close, the duration is exactly close time minus open time and the file is
            // no longer marked open.
            Assert.Equal(closed.ClosedUtc.Value - closed.OpenedUtc, closed.Duration);
            Assert.False(ProcessFileTracker.IsFileOpenByCurrentProcess(path));
            var untitled = RhinoDoc.CreateDocument();
            // Finds the untitled document's session by its runtime serial number; it counts as new
            // and is named Untitled.
            var fresh = DocumentTrackingHost.GetDocumentSessions().Last(s => s.DocumentId == (int)untitled.RuntimeSerialNumber);
            Assert.True(fresh.IsNewDocument);
            Assert.Equal("Untitled", fresh.DisplayName);
        }

        [Fact]
        public void FolderManagerSetsAndClearsTheWorkCheckAndEditFolders()
        {
            var missing = Path.Combine(_dir, "offline");
            foreach (FolderSlot slot in Enum.GetValues(typeof(FolderSlot)))
            {
                // A trailing separator is trimmed before the folder is stored.
                Assert.True(FolderPreferences.TryPersistFolder(slot, _dir + Path.DirectorySeparatorChar, out var normalized, out _, false));
                Assert.Equal(_dir, normalized);
                Assert.Equal(_dir, FolderPreferences.GetFolder(slot));

                // A missing folder is refused with an error naming it, and the previous folder is
                // kept, unless the last argument is true.
                Assert.False(FolderPreferences.TryPersistFolder(slot, missing, out _, out var error, false));
                Assert.Contains(missing, error);
                Assert.Equal(_dir, FolderPreferences.GetFolder(slot));
                Assert.True(FolderPreferences.TryPersistFolder(slot, missing, out _, out _, true));
                Assert.Equal(missing, FolderPreferences.GetFolder(slot));

                // Clearing leaves an empty string.
                FolderPreferences.ClearFolder(slot);
                Assert.Equal("", FolderPreferences.GetFolder(slot));
            }
        }

        [Fact]
        public void ExportWritesClosedSessionsOnceToTheWorkbookInTheWorkFolder()
        {
            // The export workbook is written into the Work folder.
            FolderPreferences.TryPersistFolder(FolderSlot.Work, _dir, out _, out _, false);
            var workbook = Path.Combine(_dir, "DocTracking.xlsx");
            // first.3dm is opened and closed, while second.3dm stays open.
            RhinoDoc.OpenDocument(Document("first.3dm")).Close();
            var second = RhinoDoc.OpenDocument(Document("second.3dm"));

            DocumentTrackingHost.ForceExport("ManualExport", false);
            var rows = Rows(workbook);
            Assert.Equal(ExcelHelper.StandardHeaders, rows[0]);
            // The workbook has the standard header and first.3dm with one session in the fifth
            // column; the still-open document is left out.
            Assert.Contains(rows, r => r[1] == "first.3dm" && r[4] == "1");
            Assert.DoesNotContain(rows, r => r[1] == "second.3dm"); // still open

            second.Close();
            DocumentTrackingHost.ForceExport("ManualExport", false);
            rows = Rows(workbook);
            // A second export after second.3dm closes adds it once and does not repeat first.3dm.
            Assert.Single(rows, r => r[1] == "first.3dm");
            Assert.Single(rows, r => r[1] == "second.3dm");
        }

        [Fact]
        public void ExcelExporterAppendsOneRowPerDocumentUnderOneHeader()
        {
            var workbook = Path.Combine(_dir, "export.xlsx");
            var version = RhinoApp.Version.ToString();
            // Two calls append to the same workbook: one header plus three rows.
            ExcelExporter(workbook, "Tracking", new[]
            {
                new DocumentSummaryInfo("a.3dm", TimeSpan.FromMinutes(90), 2, 0, version),
                new DocumentSummaryInfo("b.3dm", new TimeSpan(26, 3, 4), 1, 1, version),
            });
            ExcelExporter(workbook, "Tracking", new[] { new DocumentSummaryInfo("a.3dm", TimeSpan.FromSeconds(30), 1, 0, version) });

            var rows = Rows(workbook);
            Assert.Equal(4, rows.Count);
            Assert.Equal(ExcelHelper.StandardHeaders, rows[0]);
            // 90 minutes shows as 01:30:00 and 1.5 hours, followed by the session count 2 and the
            // version.
            Assert.Equal(new[] { "a.3dm", "01:30:00", "1.5", "2", version }, rows[1].Skip(1));
            // Hours run past 24 instead of rolling into days: 26 h 3 min 4 s shows as 26:03:04.
            Assert.Equal(new[] { "b.3dm", "26:03:04" }, rows[2].Skip(1).Take(2));
            Assert.Equal(new[] { "a.3dm", "00:00:30" }, rows[3].Skip(1).Take(2));
            // The first column holds a timestamp.
            Assert.True(DateTime.TryParse(rows[3][0], out _));
        }

        [Fact]
        public void SummaryAddsUpTheSessionsOfOneDocument()
        {
            var path = Document("twice.3dm");
            RhinoDoc.OpenDocument(path).Close();
            // Closed once and reopened: two sessions, one of them active.
            var reopened = RhinoDoc.OpenDocument(path);
            var sessions = SessionsOf("twice.3dm");
            Assert.Equal(2, sessions.Count);
            Assert.Equal(1, SummaryOf("twice.3dm").ActiveSessionCount);

            reopened.Close();
            sessions = SessionsOf("twice.3dm");
            var summary = SummaryOf("twice.3dm");
            Assert.Equal(2, summary.SessionCount);
            Assert.Equal(0, summary.ActiveSessionCount);
            // After the second close the summary counts two sessions, none active, with a total
            // equal to the two durations added.
            Assert.Equal(sessions[0].Duration + sessions[1].Duration, summary.TotalDuration);
        }

        [Fact]
        public void StartingTheTrackerRemovesFileLocksOfEndedProcesses()
        {
            // A lock key under HKCU holding one value per process id, each with the text
            // "time|file".
            const string lockKey = @"Software\DocTracking\OpenFiles\file_TRACKINGTEST";
            int endedPid;
            // Starts a short process and waits for it to end, giving a process id that no longer
            // runs.
            using (var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
            {
                ended.WaitForExit();
                endedPid = ended.Id;
            }
            var livePid = Process.GetCurrentProcess().Id;
            using (var key = Registry.CurrentUser.CreateSubKey(lockKey))
            {
                key.SetValue(endedPid.ToString(), $"{DateTime.UtcNow:O}|ended.3dm");
                key.SetValue(livePid.ToString(), $"{DateTime.UtcNow:O}|live.3dm");
            }
            try
            {
                // Initialize keeps only the value for the running process.
                ProcessFileTracker.Initialize();
                using var key = Registry.CurrentUser.OpenSubKey(lockKey);
                Assert.Equal(new[] { livePid.ToString() }, key.GetValueNames());
            }
            finally
            {
                // Removes the key even when an assert fails.
                Registry.CurrentUser.DeleteSubKeyTree(lockKey, throwOnMissingSubKey: false);
            }
        }
    }
}
