/*
 * A Rhino command for viewing and changing the shared LibrarySettings: a working folder path for
 * .3dm block files, a separately committed path, and a preview color. RunCommand prints the status
 * and then prompts with a GetOption list. Each option except Status hands off to one handler and
 * returns that handler's Result, which ends the command. Set and Browse change only the working
 * LibraryFolderPath. Commit validates that path and stores it, Revert goes back to the committed
 * path, and Clear empties the working path. Color turns typed text into a Color through
 * TryParseColor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZalnoDor.Services;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TenFree.Commands
{
    /// <summary>
    /// Command to configure the library folder containing block files.
    /// </summary>
    [Rhino.Commands.CommandStyle(Style.ScriptRunner)]
    public sealed class Ten_LibraryFolderCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// The name the user types at the Rhino command line to run this command.
        /// </summary>
        public override string EnglishName => "Ten_FreeLibraryFolder";

        /// <summary>
        /// The new modifier hides any inherited Execute instead of overriding it, so this method is
        /// only reached through a reference typed as this class. It passes the call straight to
        /// RunCommand.
        /// </summary>
        public new Result Execute(RhinoDoc doc, RunMode mode)
        {
            return RunCommand(doc, mode);
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Every handler below gets this one shared settings instance, so a change made by one
            // handler is what Commit, Revert and ShowStatus see next.
            var settings = LibrarySettings.Instance;

            // Show current state
            ShowStatus(settings);

            // Get sub-option
            using (var go = new GetOption())
            {
                go.SetCommandPrompt("Select action (Set/Browse/Commit/Revert/Clear/Status/List/Color)");
                // Pressing Enter with no option returns GetResult.Nothing, which the loop treats
                // as a successful exit with nothing changed.
                go.AcceptNothing(true);

                // AddOption returns an index for each option, and OptionIndex is compared against
                // these to route the choice to its handler.
                var setIndex = go.AddOption("Set");
                var browseIndex = go.AddOption("Browse");
                var commitIndex = go.AddOption("Commit");
                var revertIndex = go.AddOption("Revert");
                var clearIndex = go.AddOption("Clear");
                var statusIndex = go.AddOption("Status");
                var listIndex = go.AddOption("List");
                var colorIndex = go.AddOption("Color");

                // The loop only matters for Status, which reprints and prompts again; every other
                // option returns, which ends the command.
                while (true)
                {
                    var result = go.Get();

                    if (result == GetResult.Cancel)
                        return Result.Cancel;

                    if (result == GetResult.Nothing)
                        return Result.Success;

                    if (result == GetResult.Option)
                    {
                        var index = go.OptionIndex();

                        if (index == setIndex)
                            return HandleSet(settings);

                        if (index == browseIndex)
                            return HandleBrowse(settings);

                        if (index == commitIndex)
                            return HandleCommit(settings);

                        if (index == revertIndex)
                            return HandleRevert(settings);

                        if (index == clearIndex)
                            return HandleClear(settings);

                        if (index == statusIndex)
                        {
                            ShowStatus(settings);
                            continue;
                        }

                        if (index == listIndex)
                            return HandleList(settings);

                        if (index == colorIndex)
                            return HandleColor(settings);
                    }
                }
            }
        }

        /// <summary>
        /// Shows current library settings status.
        /// </summary>
        private static void ShowStatus(LibrarySettings settings)
        {
            RhinoApp.WriteLine("=== Ten Library Folder Settings ===");

            // The working path and the committed path are read separately, because a difference
            // between them is what the uncommitted-changes notice reports.
            var currentPath = settings.LibraryFolderPath;
            var committedPath = settings.CommittedPath;

            if (string.IsNullOrEmpty(currentPath))
            {
                RhinoApp.WriteLine("Current path: (not set)");
                RhinoApp.WriteLine("  Tip: Use 'Set' to type a path or 'Browse' to select a folder.");
            }
            else
            {
                RhinoApp.WriteLine($"Current path: {currentPath}");
                // A path can be set but still fail IsConfigured, so both the path and its validity
                // are shown.
                RhinoApp.WriteLine($"  Status: {(settings.IsConfigured ? "[OK] Valid" : "[!] Invalid or not found")}");
            }

            // The committed line is printed only when a committed path exists, so a first-time
            // user sees just the current path.
            if (!string.IsNullOrEmpty(committedPath))
            {
                RhinoApp.WriteLine($"Committed path: {committedPath}");
            }

            if (settings.HasUncommittedChanges)
            {
                RhinoApp.WriteLine("  [*] Uncommitted changes - use 'Commit' to save or 'Revert' to discard");
            }

            var color = settings.PreviewColor;
            RhinoApp.WriteLine($"Preview color: {color.R},{color.G},{color.B}");
            RhinoApp.WriteLine("===================================");
        }

        /// <summary>
        /// Handle the Set option - type a path.
        /// </summary>
        private static Result HandleSet(LibrarySettings settings)
        {
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Enter library folder path");

                // Offering the current path as the default lets Enter keep it unchanged.
                if (!string.IsNullOrEmpty(settings.LibraryFolderPath))
                {
                    gs.SetDefaultString(settings.LibraryFolderPath);
                }

                // GetLiteralString reads the whole typed line, so a path containing spaces comes
                // back as one string.
                var result = gs.GetLiteralString();

                if (result == GetResult.Cancel)
                    return Result.Cancel;

                var path = gs.StringResult();

                // Empty or whitespace-only input returns Nothing and leaves the settings
                // untouched.
                if (string.IsNullOrWhiteSpace(path))
                {
                    RhinoApp.WriteLine("No path entered. Use 'Browse' to select a folder visually.");
                    return Result.Nothing;
                }

                // Trim quotes if user included them
                path = path.Trim().Trim('"');

                // Validate exists
                if (!Directory.Exists(path))
                {
                    // The path checked here has already been trimmed of surrounding whitespace and
                    // double quotes, so a pasted quoted path such as "C:\Blocks" is tested as
                    // C:\Blocks.
                    RhinoApp.WriteLine($"Warning: Directory does not exist: {path}");
                    using (var create = new GetOption())
                    {
                        create.SetCommandPrompt("Create directory?");
                        var yesIndex = create.AddOption("Yes");
                        create.AddOption("No");

                        // Only an explicit Yes creates the folder. No, Escape or any other result
                        // returns Cancel and leaves the path unchanged.
                        if (create.Get() == GetResult.Option && create.OptionIndex() == yesIndex)
                        {
                            try
                            {
                                Directory.CreateDirectory(path);
                                RhinoApp.WriteLine($"Created directory: {path}");
                            }
                            catch (Exception ex)
                            {
                                // A creation error reports the exception message and returns
                                // Failure before the settings are assigned.
                                RhinoApp.WriteLine($"Failed to create directory: {ex.Message}");
                                return Result.Failure;
                            }
                        }
                        else
                        {
                            return Result.Cancel;
                        }
                    }
                }

                // Only the working path is assigned here; storing it permanently takes a later
                // Commit.
                settings.LibraryFolderPath = path;
                RhinoApp.WriteLine($"Library folder set to: {path}");

                // Show what blocks are available
                var blocks = settings.GetAvailableBlockFiles(".3dm");
                // The block count is informational only; Set returns Success whether or not the
                // folder holds any .3dm files.
                if (blocks.Length > 0)
                {
                    RhinoApp.WriteLine($"Found {blocks.Length} block file(s) in folder.");
                }
                else
                {
                    RhinoApp.WriteLine("No .3dm block files found in folder.");
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Handle the Browse option - show folder dialog.
        /// </summary>
        private static Result HandleBrowse(LibrarySettings settings)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select Block Library Folder";
                dialog.ShowNewFolderButton = true;

                // The dialog starts at the current folder only when that folder still exists;
                // otherwise it opens at its own default location.
                if (!string.IsNullOrEmpty(settings.LibraryFolderPath) &&
                    Directory.Exists(settings.LibraryFolderPath))
                {
                    dialog.SelectedPath = settings.LibraryFolderPath;
                }

                var result = dialog.ShowDialog();

                if (result == DialogResult.OK)
                {
                    var selectedPath = dialog.SelectedPath;

                    // The selected folder is checked again before it is assigned, and a missing
                    // folder returns Failure with the settings unchanged.
                    if (Directory.Exists(selectedPath))
                    {
                        settings.LibraryFolderPath = selectedPath;
                        RhinoApp.WriteLine("Library folder set to: {0}", selectedPath);
                        RhinoApp.WriteLine("Use 'Commit' to save this path permanently.");
                        return Result.Success;
                    }

                    RhinoApp.WriteLine("Selected folder does not exist.");
                    return Result.Failure;
                }

                RhinoApp.WriteLine("Folder selection cancelled.");
                return Result.Cancel;
            }
        }

        /// <summary>
        /// Handle the Commit option.
        /// </summary>
        private static Result HandleCommit(LibrarySettings settings)
        {
            // Commit is refused when nothing differs from the committed state, returning Nothing
            // instead of rewriting the same value.
            if (!settings.HasUncommittedChanges)
            {
                RhinoApp.WriteLine("No uncommitted changes to commit.");
                return Result.Nothing;
            }

            // ValidatePath must pass before committing, and its error text is shown to the user as
            // it is returned.
            if (!settings.ValidatePath(out var error))
            {
                RhinoApp.WriteLine($"Cannot commit: {error}");
                return Result.Failure;
            }

            // CommittedPath is printed after Commit so the message shows the value that was
            // actually stored.
            settings.Commit();
            RhinoApp.WriteLine($"Library folder committed: {settings.CommittedPath}");
            return Result.Success;
        }

        /// <summary>
        /// Handle the Revert option.
        /// </summary>
        private static Result HandleRevert(LibrarySettings settings)
        {
            if (!settings.HasUncommittedChanges)
            {
                RhinoApp.WriteLine("No changes to revert.");
                return Result.Nothing;
            }

            // The working path is captured before Revert replaces it, so the message can show both
            // the old and the new value.
            var current = settings.LibraryFolderPath;
            settings.Revert();

            // Empty values on either side are shown as (none), for example "Reverted from 'D:\New'
            // to '(none)'".
            RhinoApp.WriteLine($"Reverted from '{(string.IsNullOrEmpty(current) ? "(none)" : current)}' to '{(string.IsNullOrEmpty(settings.LibraryFolderPath) ? "(none)" : settings.LibraryFolderPath)}'");
            return Result.Success;
        }

        /// <summary>
        /// Handle the Clear option.
        /// </summary>
        private static Result HandleClear(LibrarySettings settings)
        {
            // Clearing an already empty path returns Nothing without asking for confirmation.
            if (string.IsNullOrEmpty(settings.LibraryFolderPath))
            {
                RhinoApp.WriteLine("Library folder is already cleared.");
                return Result.Nothing;
            }

            using (var go = new GetOption())
            {
                go.SetCommandPrompt($"Clear library path '{settings.LibraryFolderPath}'?");
                var yesIndex = go.AddOption("Yes");
                go.AddOption("No");

                // Anything other than an explicit Yes, including Escape, cancels and keeps the
                // path.
                if (go.Get() != GetResult.Option || go.OptionIndex() != yesIndex)
                {
                    RhinoApp.WriteLine("Clear cancelled.");
                    return Result.Cancel;
                }

                settings.Clear();
                RhinoApp.WriteLine("Library folder cleared. Use 'Set' or 'Browse' to configure a new path.");
                return Result.Success;
            }
        }

        /// <summary>
        /// Handle the List option.
        /// </summary>
        private static Result HandleList(LibrarySettings settings)
        {
            // Listing needs a configured folder; otherwise Nothing is returned and no files are
            // searched.
            if (!settings.IsConfigured)
            {
                RhinoApp.WriteLine("Library folder is not configured or does not exist.");
                return Result.Nothing;
            }

            var files = settings.GetAvailableBlockFiles(".3dm");

            if (files.Length == 0)
            {
                RhinoApp.WriteLine("No .3dm block files found in library folder.");
                return Result.Nothing;
            }

            RhinoApp.WriteLine($"=== Block Files in Library ({files.Length}) ===");
            foreach (var file in files)
            {
                // Only the bare file name is printed, so C:\Lib\Door.3dm is listed as Door.
                var name = System.IO.Path.GetFileNameWithoutExtension(file);
                RhinoApp.WriteLine($"  {name}");
            }

            RhinoApp.WriteLine("=====================================");
            return Result.Success;
        }

        /// <summary>
        /// Handle the Color option.
        /// </summary>
        private static Result HandleColor(LibrarySettings settings)
        {
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Enter preview color as R,G,B (e.g., 255,118,9)");
                var current = settings.PreviewColor;
                // The current color is the default, so pressing Enter re-applies it unchanged.
                gs.SetDefaultString($"{current.R},{current.G},{current.B}");

                var result = gs.Get();

                if (result == GetResult.Cancel)
                    return Result.Cancel;

                var colorStr = gs.StringResult();

                if (string.IsNullOrWhiteSpace(colorStr))
                {
                    RhinoApp.WriteLine("No color entered.");
                    return Result.Nothing;
                }

                // When parsing fails, the stored preview color is not touched and Failure is
                // returned.
                if (!TryParseColor(colorStr, out var color))
                {
                    RhinoApp.WriteLine("Invalid color format. Use R,G,B with values 0-255 (e.g., 255,118,9).");
                    return Result.Failure;
                }

                settings.PreviewColor = color;
                RhinoApp.WriteLine($"Preview color set to: {color.R},{color.G},{color.B}");
                return Result.Success;
            }
        }

        /// <summary>
        /// Try to parse a color from R,G,B string.
        /// </summary>
        private static bool TryParseColor(string value, out Color color)
        {
            // The out parameter must be assigned on every path, so it starts as this default.
            // Callers use it only when the method returns true.
            color = Color.FromArgb(255, 118, 9); // Default

            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Comma, semicolon and space all act as separators, and empty entries are dropped. So
            // "255, 118, 9" and "10;20 30" each give three parts.
            var parts = value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than three parts fails. Extra parts are ignored, so "1,2,3,4" parses as 1,2,3.
            if (parts.Length < 3)
                return false;

            // byte.TryParse limits each channel to 0–255, so "256,0,0" or "-1,0,0" fails the whole
            // parse.
            if (byte.TryParse(parts[0].Trim(), out var r) &&
                byte.TryParse(parts[1].Trim(), out var g) &&
                byte.TryParse(parts[2].Trim(), out var b))
            {
                // The three-argument FromArgb gives a fully opaque color, with alpha 255.
                color = Color.FromArgb(r, g, b);
                return true;
            }

            return false;
        }
    }
}
