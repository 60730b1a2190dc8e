/*
 * Immutable outcome of a file-browse step, created only through the static factories.
 */
using Rhino;
using Rhino.UI;

namespace ZalnoDor.Services
{
    public sealed class FileBrowserResult
    {
        public bool Success { get; }
        public string FilePath { get; }
        public string ErrorMessage { get; }
        public bool FileNotFound { get; }

        private FileBrowserResult(bool success, string filePath, string errorMessage, bool fileNotFound = false)
        {
            Success = success;
            FilePath = filePath;
            ErrorMessage = errorMessage;
            FileNotFound = fileNotFound;
        }

        /// <summary>
        /// Only Ok sets Success and a path. Cancelled and Error differ solely by whether
        /// ErrorMessage is null, and NotFound is the only case with FileNotFound set.
        /// </summary>
        public static FileBrowserResult Ok(string filePath) => new FileBrowserResult(true, filePath, null);
        public static FileBrowserResult Cancelled() => new FileBrowserResult(false, null, null);
        public static FileBrowserResult Error(string message) => new FileBrowserResult(false, null, message);
        public static FileBrowserResult NotFound(string message) => new FileBrowserResult(false, null, message, true);
    }
}
