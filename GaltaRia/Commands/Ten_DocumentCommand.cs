/*
 * Gives document tracking a licensed command-line front end. After LicensedCommand checks the DOC
 * license, ExecuteCommand offers four options and routes to panel toggling, session listing,
 * folder management or export, all through static helpers over DocumentTrackingHost and
 * FolderPreferences. The folder manager nests prompts: ManageFolders loops over options,
 * HandleFolderOption maps the chosen index to a slot and a deferred flag, and PromptForFolder
 * loops until a path is saved, cleared or left unchanged. A Cancel at any inner prompt ends the
 * whole command with Cancel.
 */
using System;
using System.Linq;
using LicenceManager;
using ZalnoDor.Core.IO;
using ZalnoDor.Enhancements;
using ZalnoDor.Tracking;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Base command for Document Tracking features (Licensed).
  /// </summary>
  public sealed class Ten_DocumentCommand : LicensedCommand
  {
    public override string EnglishName => "Ten_Document";
    protected override string ProductId => "DOC";

    protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
    {
      // A Guid.Empty panel ID is taken to mean tracking is not set up, so no options are offered
      // and the command returns Failure.
      if (DocumentTrackingHost.PanelId == Guid.Empty)
      {
        RhinoApp.WriteLine("[Ten_Document] Document tracking is not initialized.");
        return Result.Failure;
      }

      var go = new GetOption();
      go.SetCommandPrompt("Choose document tracking option (Enter to show panel)");
      // Pressing Enter yields GetResult.Nothing, which is routed to ShowPanel, the same as
      // choosing the ShowPanel option.
      go.AcceptNothing(true);
      int showPanelIndex = go.AddOption("ShowPanel");
      int currentDocIndex = go.AddOption("CurrentDoc");
      int manageFolderIndex = go.AddOption("FolderManager");
      int exportIndex = go.AddOption("Export");

      var res = go.Get();
      if (res == GetResult.Cancel) return Result.Cancel;

      if (res == GetResult.Nothing)
      {
        return ShowPanel();
      }

      if (res == GetResult.Option)
      {
        var option = go.Option();
        if (option.Index == showPanelIndex) return ShowPanel();
        if (option.Index == currentDocIndex) return ShowCurrentDocuments();
        if (option.Index == manageFolderIndex) return ManageFolders();
        if (option.Index == exportIndex) return ExportSessions();
      }

      // Any other result, or an option index not matched above, also falls back to toggling the
      // panel.
      return ShowPanel();
    }

    private static Result ShowPanel()
    {
      var panelId = DocumentTrackingHost.PanelId;
      // The ID is rechecked here because ShowPanel is reached from several branches. This path
      // reports Nothing rather than Failure.
      if (panelId == Guid.Empty)
      {
        RhinoApp.WriteLine("[Ten_Document] Document tracking panel is not available in this Rhino version.");
        return Result.Nothing;
      }

      if (Panels.IsPanelVisible(panelId))
      {
        Panels.ClosePanel(panelId);
        RhinoApp.WriteLine("[Ten_Document] Document Tracking panel closed.");
      }
      else
      {
        Panels.OpenPanel(panelId);
        RhinoApp.WriteLine("[Ten_Document] Document Tracking panel opened.");
      }

      return Result.Success;
    }

    private static Result ShowCurrentDocuments()
    {
      // An empty list returns early, so the per-document summary below is printed only when at
      // least one session exists.
      var sessions = DocumentTrackingHost.GetDocumentSessions();
      if (sessions.Count == 0)
      {
        RhinoApp.WriteLine("[Ten_Document] No document open events captured yet.");
        return Result.Success;
      }

      RhinoApp.WriteLine("Document sessions (times shown in local time):");

      foreach (var session in sessions)
      {
        // Session times are held in UTC and converted to local time for display. A session with no
        // close time is still open and is shown as Active.
        string start = ParsingHelper.FormatDateTime(session.OpenedUtc.ToLocalTime());
        string end = session.ClosedUtc.HasValue
            ? ParsingHelper.FormatDateTime(session.ClosedUtc.Value.ToLocalTime())
            : "Active";
        string dur = TimeSpanHelper.FormatDuration(session.Duration);
        string type = session.IsNewDocument ? "New" : "Opened";

        RhinoApp.WriteLine($"- {session.DisplayName} | {type} | Start {start} | End {end} | Duration {dur}");
      }

      var summaries = DocumentTrackingHost.GetDocumentSummaries();
      RhinoApp.WriteLine("Summary by document:");
      foreach (var summary in summaries)
      {
        string total = TimeSpanHelper.FormatDuration(summary.TotalDuration);
        RhinoApp.WriteLine($"  - {summary.DocumentName}: {total} across {summary.SessionCount} session(s)");
      }

      return Result.Success;
    }

    private static Result ManageFolders()
    {
      // Assignments are printed before the first prompt and again after each handled option, so
      // the user sees each change take effect.
      PrintCurrentAssignments();

      var go = new GetOption();
      go.SetCommandPrompt("Choose folder option (Enter to finish). Deferred options save paths even if offline.");
      go.AcceptNothing(true);
      int workIndex = go.AddOption("SetWorkFolder");
      int workDeferredIndex = go.AddOption("SetWorkFolderDeferred");
      int checkIndex = go.AddOption("SetCheckFolder");
      int checkDeferredIndex = go.AddOption("SetCheckFolderDeferred");
      int editIndex = go.AddOption("SetEditFolder");
      int editDeferredIndex = go.AddOption("SetEditFolderDeferred");

      // The loop lets several slots be set in one run. Enter ends with Success, Cancel ends the
      // whole command with Cancel, and any other result leaves the loop.
      while (true)
      {
        var res = go.Get();
        if (res == GetResult.Cancel) return Result.Cancel;
        if (res == GetResult.Nothing)
        {
          RhinoApp.WriteLine("[Ten_Document] Folder manager complete.");
          break;
        }

        if (res == GetResult.Option)
        {
          var option = go.Option();

          var result = HandleFolderOption(option.Index, workIndex, workDeferredIndex, checkIndex, checkDeferredIndex, editIndex, editDeferredIndex);
          // A Cancel from the path prompt is passed up, so the command stops instead of showing
          // the menu again.
          if (result == Result.Cancel) return Result.Cancel;

          PrintCurrentAssignments();
        }
        else
        {
          break;
        }
      }

      return Result.Success;
    }

    /// <summary>
    /// Each slot has a plain option and a deferred option: the index picks both the slot and the
    /// flag passed to PromptForFolder. An index that matches none of them returns Success and
    /// changes nothing.
    /// </summary>
    private static Result HandleFolderOption(int index, int workIndex, int workDeferredIndex, int checkIndex, int checkDeferredIndex, int editIndex, int editDeferredIndex)
    {
      if (index == workIndex)
        return PromptForFolder(FolderSlot.Work, "Work", false);
      if (index == workDeferredIndex)
        return PromptForFolder(FolderSlot.Work, "Work", true);
      if (index == checkIndex)
        return PromptForFolder(FolderSlot.Check, "Check", false);
      if (index == checkDeferredIndex)
        return PromptForFolder(FolderSlot.Check, "Check", true);
      if (index == editIndex)
        return PromptForFolder(FolderSlot.Edit, "Edit", false);
      if (index == editDeferredIndex)
        return PromptForFolder(FolderSlot.Edit, "Edit", true);

      return Result.Success;
    }

    private static void PrintCurrentAssignments()
    {
      RhinoApp.WriteLine("Current folder assignments:");
      RhinoApp.WriteLine("  Work : {0}", DescribeFolder(FolderSlot.Work));
      RhinoApp.WriteLine("  Check: {0}", DescribeFolder(FolderSlot.Check));
      RhinoApp.WriteLine("  Edit : {0}", DescribeFolder(FolderSlot.Edit));
    }

    private static string DescribeFolder(FolderSlot slot)
    {
      // A stored path that is null, empty or whitespace only is shown as (not set).
      string path = FolderPreferences.GetFolder(slot);
      if (!string.IsNullOrWhiteSpace(path)) return path;
      return "(not set)";
    }

    private static Result PromptForFolder(FolderSlot slot, string label, bool allowDeferredValidation)
    {
      // The prompt repeats only when TryPersistFolder rejects the path; every other outcome
      // returns.
      while (true)
      {
        var gs = new GetString();
        string prompt = allowDeferredValidation
            ? $"Enter {label} folder path (type CLEAR to remove, Enter to cancel) — deferred validation enabled"
            : $"Enter {label} folder path (type CLEAR to remove, Enter to cancel)";
        gs.SetCommandPrompt(prompt);
        gs.AcceptNothing(true);

        var res = gs.Get();
        if (res == GetResult.Cancel) return Result.Cancel;
        if (res == GetResult.Nothing)
        {
          RhinoApp.WriteLine($"{label} folder unchanged.");
          return Result.Success;
        }
        if (res != GetResult.String) return Result.Success;

        string input = gs.StringResult();
        if (input == null)
        {
          return Result.Success;
        }

        // Input is trimmed before the checks, so whitespace-only text counts as unchanged and "
        // Clear " matches the clear keyword, which is compared case-insensitively.
        string trimmed = input.Trim();
        if (trimmed.Length == 0)
        {
          RhinoApp.WriteLine($"{label} folder unchanged.");
          return Result.Success;
        }

        if (trimmed.Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
          FolderPreferences.ClearFolder(slot);
          RhinoApp.WriteLine($"{label} folder cleared.");
          return Result.Success;
        }

        // allowDeferredValidation is passed straight to TryPersistFolder. On success the echoed
        // path is the normalized value it hands back, not the typed text.
        if (FolderPreferences.TryPersistFolder(slot, trimmed, out var normalized, out var error, allowDeferredValidation))
        {
          RhinoApp.WriteLine($"{label} folder set to: {normalized}");
          return Result.Success;
        }

        // A generic message is used when no error text comes back, and the loop then asks again.
        RhinoApp.WriteLine(error ?? "Unable to save folder path.");
      }
    }

    private static Result ExportSessions()
    {
      // The export runs on demand under the label ManualExport. The confirmation line is printed
      // after the call without checking any outcome.
      DocumentTrackingHost.ForceExport("ManualExport", false);
      RhinoApp.WriteLine("[Ten_Document] Sessions exported.");
      return Result.Success;
    }
  }
}
