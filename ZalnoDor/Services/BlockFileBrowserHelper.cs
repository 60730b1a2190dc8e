using System;
using System.IO;
using System.Windows.Forms;
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;
using ZalnoDor.Contracts;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Centralized file browser helper for block file selection.
    /// Provides multiple methods to select or input block file paths.
    /// </summary>
    public sealed class BlockFileBrowserHelper : IBlockFileBrowserHelper
    {
        /// <summary>Singleton instance for convenient access</summary>
        public static readonly BlockFileBrowserHelper Instance = new BlockFileBrowserHelper();

        /// <summary>Default file filter for block files</summary>
        public const string DefaultFilter = "Rhino 3D Files (*.3dm)|*.3dm|All Files (*.*)|*.*";

        #region IBlockFileBrowserHelper Implementation

        /// <summary>
        /// Interface members forward to the static methods, so both entry points behave the same.
        /// </summary>
        FileBrowserResult IBlockFileBrowserHelper.BrowseForFile(string title, string initialPath, string filter)
        {
            return BrowseForFile(title, initialPath, filter);
        }

        FileBrowserResult IBlockFileBrowserHelper.PromptForPath(string prompt, string currentPath, bool validateExists)
        {
            return PromptForPath(prompt, currentPath, validateExists);
        }

        FileBrowserResult IBlockFileBrowserHelper.SelectFromRecent(RecentFilesService recentFiles, bool showMissingIndicator)
        {
            return SelectFromRecent(recentFiles, showMissingIndicator);
        }

        bool IBlockFileBrowserHelper.ValidateBlockFile(string filePath, out string errorMessage)
        {
            return ValidateBlockFile(filePath, out errorMessage);
        }

        #endregion

        #region Native File Dialog

        /// <summary>
        /// Show native Windows file browser dialog.
        /// Best for users with GUI preference.
        /// </summary>
        /// <param name="title">Dialog title</param>
        /// <param name="initialPath">Initial directory or file path</param>
        /// <param name="filter">File type filter</param>
        /// <returns>FileBrowserResult with selected path or error</returns>
        public static FileBrowserResult BrowseForFile(
            string title = "Select Block File",
            string initialPath = null,
            string filter = DefaultFilter)
        {
            try
            {
                // ShowDialog needs an STA thread. Any exception from creating or showing the
                // dialog becomes an Error result below.
                using var dialog = new OpenFileDialog();
                
                dialog.Title = title;
                dialog.Filter = filter;
                // FilterIndex is 1-based, so this selects the first entry of the filter.
                dialog.FilterIndex = 1;
                // Puts the process current directory back after the dialog closes.
                dialog.RestoreDirectory = true;
                
                // Set initial directory if path provided
                if (!string.IsNullOrEmpty(initialPath))
                {
                    // initialPath may be an existing file, an existing folder, or a missing file
                    // inside an existing folder. Any other path keeps the dialog default.
                    // Path.GetDirectoryName returns null for a root, so Directory.Exists is false
                    // there.
                    if (File.Exists(initialPath))
                    {
                        dialog.InitialDirectory = Path.GetDirectoryName(initialPath);
                        dialog.FileName = Path.GetFileName(initialPath);
                    }
                    else if (Directory.Exists(initialPath))
                    {
                        dialog.InitialDirectory = initialPath;
                    }
                    else if (Directory.Exists(Path.GetDirectoryName(initialPath)))
                    {
                        dialog.InitialDirectory = Path.GetDirectoryName(initialPath);
                    }
                }

                // Show dialog
                var result = dialog.ShowDialog();
                
                // Cancel and every other non-OK result map to Cancelled, not Error.
                if (result == DialogResult.OK)
                {
                    string selectedPath = dialog.FileName;
                    
                    // Checked again so a file removed after it was picked is reported as an Error.
                    if (!File.Exists(selectedPath))
                    {
                        return FileBrowserResult.Error($"Selected file does not exist: {selectedPath}");
                    }
                    
                    LibraryLog.Info($"File selected via browser: {selectedPath}");
                    return FileBrowserResult.Ok(selectedPath);
                }
                else
                {
                    return FileBrowserResult.Cancelled();
                }
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("File browser dialog failed", ex);
                return FileBrowserResult.Error($"File browser error: {ex.Message}");
            }
        }

        #endregion

        #region Command-Line Prompt

        /// <summary>
        /// Prompt user to enter file path via Rhino command line.
        /// Best for users who prefer keyboard input or can't use GUI dialogs.
        /// </summary>
        /// <param name="prompt">Prompt message</param>
        /// <param name="currentPath">Current path to display as default</param>
        /// <param name="validateExists">Whether to validate file existence</param>
        /// <returns>FileBrowserResult with entered path or error</returns>
        public static FileBrowserResult PromptForPath(
            string prompt = "Enter block file path (.3dm)",
            string currentPath = null,
            bool validateExists = true)
        {
            try
            {
                using var getString = new GetString();
                getString.SetCommandPrompt(prompt);
                
                if (!string.IsNullOrEmpty(currentPath))
                {
                    getString.SetDefaultString(currentPath);
                }
                
                var commandResult = getString.Get();
                
                if (commandResult == GetResult.String)
                {
                    string enteredPath = getString.StringResult();
                    
                    // Blank input is treated as a cancel, not an error.
                    if (string.IsNullOrWhiteSpace(enteredPath))
                    {
                        return FileBrowserResult.Cancelled();
                    }
                    
                    // Handle environment variables in path (e.g., %USERPROFILE%\Desktop\file.3dm)
                    enteredPath = Environment.ExpandEnvironmentVariables(enteredPath);
                    
                    // Environment variables were already expanded, so "%USERPROFILE%\a.3dm" is
                    // checked in its expanded form. When validateExists is false, any non-blank
                    // path is returned, and the extension is not checked here.
                    if (validateExists && !File.Exists(enteredPath))
                    {
                        // The message goes to the command line as well as into the returned
                        // result.
                        RhinoApp.WriteLine($"File not found: {enteredPath}");
                        return FileBrowserResult.Error($"File not found: {enteredPath}");
                    }
                    
                    LibraryLog.Info($"File path entered: {enteredPath}");
                    return FileBrowserResult.Ok(enteredPath);
                }
                
                // Any other GetResult, such as Cancel or Nothing, is reported as Cancelled.
                return FileBrowserResult.Cancelled();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Path entry failed", ex);
                return FileBrowserResult.Error($"Path entry error: {ex.Message}");
            }
        }

        #endregion

        #region Recent Files Selection

        /// <summary>
        /// Select from list of recently used files.
        /// Best for frequently used block files.
        /// </summary>
        /// <param name="recentFiles">Recent files service</param>
        /// <param name="showMissingIndicator">Mark missing files with indicator</param>
        /// <returns>FileBrowserResult with selected path or error</returns>
        public static FileBrowserResult SelectFromRecent(RecentFilesService recentFiles, bool showMissingIndicator = true)
        {
            if (recentFiles == null || !recentFiles.HasFiles)
            {
                RhinoApp.WriteLine("No recent files available.");
                return FileBrowserResult.Cancelled();
            }

            var fileList = recentFiles.Files;
            
            // Display file list
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            RhinoApp.WriteLine("Recent Block Files:");
            
            // Numbers shown to the user are 1-based. The chosen number minus 1 gives the list
            // index.
            for (int i = 0; i < fileList.Count; i++)
            {
                bool exists = File.Exists(fileList[i]);
                string indicator = showMissingIndicator && !exists ? " [missing]" : "";
                RhinoApp.WriteLine($"  {i + 1}. {Path.GetFileName(fileList[i])}{indicator}");
            }
            
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

            // Prompt for selection
            try
            {
                using var getInt = new Rhino.Input.Custom.GetInteger();
                getInt.SetCommandPrompt($"Select file number (1-{fileList.Count})");
                // With strict set to false the limits are inclusive, so both 1 and Count are
                // accepted.
                getInt.SetLowerLimit(1, strict: false);
                getInt.SetUpperLimit(fileList.Count, strict: false);
                getInt.SetDefaultInteger(1);
                
                var result = getInt.Get();
                
                if (result == GetResult.Number)
                {
                    int selectedIndex = getInt.Number() - 1;
                    if (selectedIndex >= 0 && selectedIndex < fileList.Count)
                    {
                        string selectedPath = fileList[selectedIndex];
                        
                        // Verify file still exists
                        if (!File.Exists(selectedPath))
                        {
                            RhinoApp.WriteLine($"File no longer exists: {selectedPath}");
                            // A missing file is removed from the recent list and returned as
                            // NotFound, which is distinct from Error.
                            recentFiles.Remove(selectedPath);
                            return FileBrowserResult.NotFound("Selected file no longer exists");
                        }
                        
                        // Re-add to push it to top of recent list
                        recentFiles.Add(selectedPath);
                        LibraryLog.Info($"File selected from recent: {selectedPath}");
                        return FileBrowserResult.Ok(selectedPath);
                    }
                }
                
                return FileBrowserResult.Cancelled();
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Recent file selection failed", ex);
                return FileBrowserResult.Error($"Selection error: {ex.Message}");
            }
        }

        #endregion

        #region Validation and Helpers

        /// <summary>
        /// Validate that a file is a valid block file.
        /// </summary>
        /// <param name="filePath">Path to validate</param>
        /// <param name="errorMessage">Error message if invalid</param>
        /// <returns>True if valid block file</returns>
        public static bool ValidateBlockFile(string filePath, out string errorMessage)
        {
            // Stays null when the file passes every check.
            errorMessage = null;
            
            if (string.IsNullOrWhiteSpace(filePath))
            {
                errorMessage = "File path is empty";
                return false;
            }
            
            // Existence is checked before the extension, so a missing file of the wrong type
            // reports "not found".
            if (!File.Exists(filePath))
            {
                errorMessage = $"File not found: {filePath}";
                return false;
            }
            
            // Check file extension
            string ext = Path.GetExtension(filePath);
            // Path.GetExtension returns an empty string when there is no extension, which fails
            // this check.
            if (!ext.Equals(".3dm", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = $"Invalid file type: {ext}. Expected .3dm";
                return false;
            }
            
            // Check file is readable
            try
            {
                // Opening only proves the file is readable right now; its content is not parsed as
                // 3dm. Only access and IO exceptions are turned into messages, and any other
                // exception reaches the caller.
                using var stream = File.OpenRead(filePath);
                if (!stream.CanRead)
                {
                    errorMessage = "File cannot be read";
                    return false;
                }
            }
            catch (UnauthorizedAccessException)
            {
                errorMessage = "Access denied to file";
                return false;
            }
            catch (IOException ex)
            {
                errorMessage = $"Cannot access file: {ex.Message}";
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Get display-friendly name for a file path.
        /// </summary>
        /// <param name="filePath">Full file path</param>
        /// <returns>Filename only, or the path itself if it cannot be parsed</returns>
        public static string GetDisplayName(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return "(not set)";
            
            // Path.GetFileName can throw on invalid path characters, in which case the full path
            // is shown instead.
            try
            {
                return Path.GetFileName(filePath);
            }
            catch
            {
                return filePath;
            }
        }

        /// <summary>
        /// Get status string for UI display.
        /// </summary>
        /// <param name="currentPath">Current block file path</param>
        /// <returns>Human-readable status</returns>
        public static string GetStatusSummary(string currentPath)
        {
            if (string.IsNullOrEmpty(currentPath))
            {
                return "Block: (not set) - use Browse or BlockFilePath to select";
            }
            
            string name = GetDisplayName(currentPath);
            // Existence is checked on every call and never cached, so the [missing] tag reflects
            // the disk at that moment.
            bool exists = File.Exists(currentPath);
            
            return exists 
                ? $"Block: {name}" 
                : $"Block: {name} [missing]";
        }

        #endregion
    }
}
