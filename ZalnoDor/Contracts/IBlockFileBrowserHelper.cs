/*
 * Declares file choosing for block files: a browse dialog, a typed path, a pick from recent files,
 * and checking a file.
 */
using System.Windows.Forms;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block file browser operations.
    /// </summary>
    public interface IBlockFileBrowserHelper
    {
        FileBrowserResult BrowseForFile(string title, string initialPath, string filter);
        FileBrowserResult PromptForPath(string prompt, string currentPath, bool validateExists);
        FileBrowserResult SelectFromRecent(RecentFilesService recentFiles, bool showMissingIndicator);
        /// <summary>
        /// Reports failure through both the bool and errorMessage, so callers can show a reason.
        /// </summary>
        bool ValidateBlockFile(string filePath, out string errorMessage);
    }
}
