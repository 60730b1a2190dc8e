using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using ZalnoDor.Core.Logging;
using Rhino;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Settings for library folder paths and block source configuration.
    /// Thread-safe singleton implementation that persists both the library folder path
    /// and preview color to the Rhino PersistentSettings store under consolidated keys.
    /// Supports the Apply/Cancel workflow: changes are previewed in-memory and only
    /// persisted when <see cref="Commit"/> is called.
    /// </summary>
    public sealed class LibrarySettings : ZalnoDor.Contracts.ILibrarySettings
    {
        /// <summary>
        /// Lazy construction runs LoadFromSettings on the first access to Instance.
        /// SettingsProvider must be assigned before then, or the defaults stay until
        /// ReloadFromSettings is called.
        /// </summary>
        private static readonly Lazy<LibrarySettings> s_instance = new Lazy<LibrarySettings>(() => new LibrarySettings());

        public static LibrarySettings Instance => s_instance.Value;

        private readonly object _syncLock = new object();

        // Persisted setting keys (Rhino PersistentSettings) – new consolidated keys
        private const string SettingsKeyLibraryFolder = "GaltaRia.LibraryFolderPath";
        private const string SettingsKeyPreviewColor = "GaltaRia.OrientPreviewColor";

        private string _libraryFolderPath;
        private string _committedPath;
        private Color _previewColor;

        public event Action<string> LibraryFolderChanged;

        /// <summary>
        /// Provider for the Rhino PersistentSettings instance.
        /// When it is not set or returns null, settings are neither loaded nor saved.
        /// </summary>
        public static Func<PersistentSettings> SettingsProvider { get; set; }

        private LibrarySettings()
        {
            // Load defaults when Rhino.PersistentSettings is unavailable (e.g. unit tests).
            _libraryFolderPath = string.Empty;
            _committedPath = string.Empty;
            // This default stays until a stored color parses.
            _previewColor = Color.FromArgb(255, 118, 9);
            LoadFromSettings();
        }

        /// <summary>
        /// Library folder path used to resolve B_ block files.
        /// Thread-safe getter/setter implementation.
        /// </summary>
        public string LibraryFolderPath
        {
            get
            {
                lock (_syncLock)
                {
                    return _libraryFolderPath;
                }
            }
            set
            {
                lock (_syncLock)
                {
                    // The check runs before null is turned into empty. Assigning null while the
                    // path is empty therefore still raises the event and saves.
                    if (_libraryFolderPath == value) return;
                    _libraryFolderPath = value ?? string.Empty;
                }

                // Notify subscribers outside the lock to avoid deadlocks
                var handler = LibraryFolderChanged;
                handler?.Invoke(_libraryFolderPath);

                // Persist lazily to Rhino PersistentSettings
                SaveToSettings(_libraryFolderPath);
                LibraryLog.Info($"Library folder set to: {(string.IsNullOrEmpty(_libraryFolderPath) ? "(none)" : _libraryFolderPath)}");
            }
        }

        /// <summary>
        /// Orient preview line color. Persisted consolidated as "GaltaRia.OrientPreviewColor" (R,G,B CSV or "R;G;B").
        /// </summary>
        public Color PreviewColor
        {
            get
            {
                lock (_syncLock)
                {
                    return _previewColor;
                }
            }
            set
            {
                lock (_syncLock)
                {
                    // There is no equality check, so every assignment saves and logs, even with
                    // the same color.
                    _previewColor = value;
                }

                // Persist color lazily
                SaveToSettingsColor(_previewColor);
                LibraryLog.Info($"Orient preview color set to: {_previewColor.R},{_previewColor.G},{_previewColor.B}");
            }
        }

        /// <summary>
        /// The committed (last-applied) library folder path.
        /// </summary>
        public string CommittedPath
        {
            get { lock (_syncLock) { return _committedPath; } }
        }

        /// <summary>
        /// Returns true when the current (unsaved) path differs from the committed path.
        /// </summary>
        public bool HasUncommittedChanges
        {
            get
            {
                lock (_syncLock)
                {
                    // Uses an ordinal string comparison, so paths that differ only in case or a
                    // trailing separator count as uncommitted changes.
                    return _libraryFolderPath != _committedPath;
                }
            }
        }

        /// <summary>
        /// Returns true if library folder is configured and appears valid.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                lock (_syncLock)
                {
                    // Checks the disk under the lock on each call, so a folder deleted after
                    // configuration reads as not configured.
                    return !string.IsNullOrEmpty(_libraryFolderPath) && Directory.Exists(_libraryFolderPath);
                }
            }
        }

        /// <summary>
        /// Commits the current library folder path as the persisted/committed value.
        /// </summary>
        public void Commit()
        {
            lock (_syncLock)
            {
                _committedPath = _libraryFolderPath;
            }

            // Commit only moves the path into the committed slot and saves it. PreviewColor is
            // saved as soon as it is set and is not part of Commit or Revert.
            SaveToSettings(_committedPath);
            LibraryLog.Info($"Library folder committed: {(string.IsNullOrEmpty(_committedPath) ? "(none)" : _committedPath)}");
        }

        /// <summary>
        /// Reverts the current library folder path to the last committed value.
        /// </summary>
        public void Revert()
        {
            lock (_syncLock)
            {
                _libraryFolderPath = _committedPath;
            }

            var handler = LibraryFolderChanged;
            handler?.Invoke(_libraryFolderPath);

            // Writes the committed value back over the working path the setter already saved. The
            // event is raised even when nothing changed.
            SaveToSettings(_libraryFolderPath);
            LibraryLog.Info("Library folder reverted to committed path.");
        }
        /// <summary>
        /// Force reloads settings from PersistentSettings store.
        /// Useful after external changes (e.g. Settings Panel tab).
        /// </summary>
        public void ReloadFromSettings()
        {
            // Overwrites both the current and the committed path from the store without raising
            // LibraryFolderChanged.
            LoadFromSettings();
        }

        /// <summary>
        /// Clears the library folder path and removes the persisted setting.
        /// Both current and committed values are reset to empty.
        /// </summary>
        public void Clear()
        {
            // Going through the setter raises LibraryFolderChanged and saves. Clearing the
            // committed path afterwards leaves HasUncommittedChanges false.
            LibraryFolderPath = string.Empty;

            lock (_syncLock)
            {
                _committedPath = string.Empty;
            }

            // Persist the cleared state
            SaveToSettings(string.Empty);
        }
        /// <summary>
        /// Validates that the library folder path is set and the directory exists.
        /// Sets error message if validation fails.
        /// </summary>
        /// <param name="error">Error message if validation fails, null otherwise.</param>
        /// <returns>True if path is valid, false otherwise.</returns>
        public bool ValidatePath(out string error)
        {
            error = null;

            lock (_syncLock)
            {
                if (string.IsNullOrEmpty(_libraryFolderPath))
                {
                    error = "Library folder path is not set.";
                    return false;
                }

                if (!Directory.Exists(_libraryFolderPath))
                {
                    error = $"Library folder does not exist: {_libraryFolderPath}";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Attempts to locate the library .3dm file for the given size token (e.g. "_3.6x7.9x0.25").
        /// Supports multiple naming conventions: Block_{token}.3dm, B_{token}.3dm, {token}.3dm, etc.
        /// Returns null when the folder is not configured or the file cannot be found.
        /// </summary>
        public string GetBlockFilePath(string sizeToken, string extension = ".3dm")
        {
            // A null or empty token returns null. Lookup order is the exact name, then the
            // prefixes in array order, then a wildcard search; the empty prefix repeats the exact
            // name. For token "_3.6x7.9x0.25" the second try is "Block__3.6x7.9x0.25.3dm".
            if (string.IsNullOrEmpty(sizeToken)) return null;
            lock (_syncLock)
            {
                if (string.IsNullOrEmpty(_libraryFolderPath)) return null;

                // First try exact match: {token}{extension}
                var path = Path.Combine(_libraryFolderPath, sizeToken + extension);
                if (File.Exists(path))
                    return path;

                // Try with common prefixes
                var prefixes = new[] { "Block_", "block_", "", "B_", "b_" };
                foreach (var prefix in prefixes)
                {
                    var prefixedPath = Path.Combine(_libraryFolderPath, prefix + sizeToken + extension);
                    if (File.Exists(prefixedPath))
                        return prefixedPath;
                }

                // Try searching the directory for files matching the token
                try
                {
                    // The token goes into the search pattern as-is, so any * or ? in it act as
                    // wildcards. Directory.GetFiles gives no fixed order, so with several matches
                    // the file returned is not fixed.
                    var files = Directory.GetFiles(_libraryFolderPath, "*" + sizeToken + "*" + extension);
                    if (files.Length > 0)
                        return files[0];
                }
                catch (Exception ex)
                {
                    LibraryLog.BestEffort("Block file search failed", ex);
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the InstanceDefinition name to look up or import for a given size token.
        /// Uses the library folder name as the collection identifier: {collectionName}_{token}.
        /// Example: library folder "Block_3d_Bower_Lib" + token "_3.6x7.9x0.25" → "Block_3d_Bower_Lib_3.6x7.9x0.25".
        /// Returns null when the folder path is not configured or empty.
        /// </summary>
        public string GetBlockDefinitionName(string sizeToken)
        {
            if (string.IsNullOrEmpty(sizeToken)) return null;
            lock (_syncLock)
            {
                if (string.IsNullOrEmpty(_libraryFolderPath)) return null;
                // Use the folder name as the collection identifier
                var folderName = Path.GetFileName(_libraryFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // When no folder name remains, the bare token is used.
                if (string.IsNullOrEmpty(folderName))
                    return sizeToken;
                // The underscore is always inserted. Folder "Lib" with token "_3.6x7.9x0.25" gives
                // "Lib__3.6x7.9x0.25".
                return $"{folderName}_{sizeToken}";
            }
        }

        /// <summary>
        /// Returns all .3dm files in the library folder.
        /// </summary>
        public string[] GetAvailableBlockFiles(string extension = ".3dm")
        {
            lock (_syncLock)
            {
                if (string.IsNullOrEmpty(_libraryFolderPath) || !Directory.Exists(_libraryFolderPath))
                    return new string[0];

                try
                {
                    // A missing folder or a listing failure returns an empty array, never null.
                    return Directory.GetFiles(_libraryFolderPath, "*" + extension);
                }
                catch (Exception ex)
                {
                    LibraryLog.BestEffort("Failed to list block files", ex);
                    return new string[0];
                }
            }
        }

        /// <summary>
        /// A missing provider or store leaves the current values untouched. A missing key loads an
        /// empty path, and an unparsable color keeps the existing preview color. No
        /// LibraryFolderChanged is raised.
        /// </summary>
        private void LoadFromSettings()
        {
            try
            {
                var ps = SettingsProvider != null
                    ? SettingsProvider()
                    : null;
                if (ps == null) return;

                var folder = ps.GetString(SettingsKeyLibraryFolder, string.Empty) ?? string.Empty;
                var colorStr = ps.GetString(SettingsKeyPreviewColor, string.Empty) ?? string.Empty;

                lock (_syncLock)
                {
                    _libraryFolderPath = folder;
                    _committedPath = folder;

                    Color parsedColor;
                    if (TryParseColor(colorStr, out parsedColor))
                    {
                        _previewColor = parsedColor;
                    }
                }

                if (!string.IsNullOrEmpty(folder))
                {
                    LibraryLog.Info($"Library folder loaded from settings: {folder}");
                }
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Failed to load library folder from settings", ex);
            }
        }

        private void SaveToSettings(string path)
        {
            try
            {
                var ps = SettingsProvider != null
                    ? SettingsProvider()
                    : null;
                if (ps == null) return;

                ps.SetString(SettingsKeyLibraryFolder, path ?? string.Empty);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Failed to save library folder to settings", ex);
            }
        }
        
        private void SaveToSettingsColor(Color color)
        {
            try
            {
                var ps = SettingsProvider != null
                    ? SettingsProvider()
                    : null;
                if (ps == null) return;

                // Stored as "R,G,B" with invariant culture. Alpha is not kept and comes back as
                // 255.
                ps.SetString(SettingsKeyPreviewColor, string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", color.R, color.G, color.B));
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Failed to save preview color to settings", ex);
            }
        }

        /// <summary>
        /// Accepts a comma, semicolon or space between components and reads the first three;
        /// anything after is ignored, so "10;20;30;40" gives (10, 20, 30). Separators are not
        /// collapsed, so "10, 20, 30" splits into an empty second part and fails. Components
        /// outside 0–255 also fail. The default color is assigned even on failure.
        /// </summary>
        private static bool TryParseColor(string value, out Color color)
        {
            // Default orange
            color = Color.FromArgb(255, 118, 9);
            if (string.IsNullOrWhiteSpace(value)) return false;

            var parts = value.Split(new[] { ',', ';', ' ' });
            if (parts.Length < 3) return false;

            byte r, g, b;
            if (byte.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out r) &&
                byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out g) &&
                byte.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out b))
            {
                color = Color.FromArgb(r, g, b);
                return true;
            }

            return false;
        }
    }
}
