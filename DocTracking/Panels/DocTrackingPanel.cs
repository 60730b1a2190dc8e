/*
 * Shows the tracked document sessions in one list and the totals per document in another. Both
 * lists are read from DocumentTrackingHost and rebuilt from scratch by RefreshLists. They are
 * filled when the panel is built, when it becomes visible and when Refresh is clicked; nothing
 * else updates them, so each shows a snapshot from its last refresh.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZalnoDor.Core.IO;
using ZalnoDor.Tracking;

namespace DocTracking.Panels
{
    /// <summary>
    /// Rhino panel listing the tracked document sessions and the totals per document.
    /// </summary>
    [Guid("6C0F9A2E-3B1D-4E57-9A8C-2D4B7E1F5A93")]
    public sealed class DocTrackingPanel : UserControl
    {
        private readonly ListView _sessionsList;
        private readonly ListView _summariesList;

        public DocTrackingPanel()
        {
            Dock = DockStyle.Fill;

            var refreshButton = new Button { Text = "Refresh", Dock = DockStyle.Top };
            refreshButton.Click += (s, e) => RefreshLists();

            _sessionsList = CreateList(DockStyle.Fill, "Document", "Type", "Start", "End", "Duration");
            _summariesList = CreateList(DockStyle.Bottom, "Document", "Total", "Sessions", "Active");

            // Docking is laid out from the last-added control to the first. The Refresh button
            // takes the top, the summaries list takes the bottom, and the sessions list, added
            // first, fills what is left.
            Controls.Add(_sessionsList);
            Controls.Add(_summariesList);
            Controls.Add(refreshButton);

            VisibleChanged += (s, e) => { if (Visible) RefreshLists(); };
            RefreshLists();
        }

        private static ListView CreateList(DockStyle dock, params string[] columns)
        {
            var list = new ListView { View = View.Details, FullRowSelect = true, Dock = dock };
            // A width of -2 sizes each column to fit its header text.
            foreach (var column in columns)
                list.Columns.Add(column, -2);
            return list;
        }

        private void RefreshLists()
        {
            // BeginUpdate and EndUpdate hold repainting while the list is cleared and refilled, so
            // it redraws once.
            _sessionsList.BeginUpdate();
            _sessionsList.Items.Clear();
            foreach (var session in DocumentTrackingHost.GetDocumentSessions())
            {
                // Times are kept in UTC and shown in local time. A session with no close time
                // shows "Active" in the End column.
                _sessionsList.Items.Add(new ListViewItem(new[]
                {
                    session.DisplayName,
                    session.IsNewDocument ? "New" : "Opened",
                    ParsingHelper.FormatDateTime(session.OpenedUtc.ToLocalTime()),
                    session.ClosedUtc.HasValue ? ParsingHelper.FormatDateTime(session.ClosedUtc.Value.ToLocalTime()) : "Active",
                    TimeSpanHelper.FormatDuration(session.Duration)
                }));
            }
            _sessionsList.EndUpdate();

            _summariesList.BeginUpdate();
            _summariesList.Items.Clear();
            foreach (var summary in DocumentTrackingHost.GetDocumentSummaries())
            {
                _summariesList.Items.Add(new ListViewItem(new[]
                {
                    summary.DocumentName,
                    TimeSpanHelper.FormatDuration(summary.TotalDuration),
                    summary.SessionCount.ToString(),
                    summary.ActiveSessionCount.ToString()
                }));
            }
            _summariesList.EndUpdate();
        }
    }
}
