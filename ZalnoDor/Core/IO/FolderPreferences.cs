using System;
using System.IO;
using Microsoft.Win32;

namespace ZalnoDor.Core.IO
{
    public enum FolderSlot
    {
        Work,
        Check,
        Edit
    }

    /// <summary>
    /// The Work, Check and Edit folders of document tracking, kept per user in HKCU.
    /// </summary>
    public static class FolderPreferences
    {
        private const string RegistryPath = @"Software\DocTracking\Folders";

        public static string GetFolder(FolderSlot slot)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // A missing key or a non-string value gives an empty string, never null.
            return key?.GetValue(slot.ToString()) as string ?? string.Empty;
        }

        public static void ClearFolder(FolderSlot slot)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            // A missing key or value is a silent no-op.
            key?.DeleteValue(slot.ToString(), throwOnMissingValue: false);
        }

        /// <summary>
        /// Saves the folder for a slot. Deferred validation saves a path that cannot be reached now (offline share).
        /// </summary>
        public static bool TryPersistFolder(FolderSlot slot, string path, out string normalized, out string error, bool deferValidation)
        {
            normalized = null;
            error = null;

            try
            {
                // Environment variables are expanded before normalizing, so "%USERPROFILE%\Work"
                // is stored as a full path. A malformed path fails even when validation is
                // deferred.
                normalized = FilePathHelper.NormalizePath(Environment.ExpandEnvironmentVariables(path));
            }
            catch (Exception ex)
            {
                error = $"Invalid folder path '{path}': {ex.Message}";
                return false;
            }

            // deferValidation skips only the existence check.
            if (!deferValidation && !Directory.Exists(normalized))
            {
                error = $"Folder not found: {normalized}";
                return false;
            }

            // CreateSubKey opens the key or creates it on first save.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue(slot.ToString(), normalized, RegistryValueKind.String);
            return true;
        }
    }
}
