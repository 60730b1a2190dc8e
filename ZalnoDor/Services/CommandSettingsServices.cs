/*
 * Persists command state in Rhino PersistentSettings. RecentFilesService keeps paths in memory,
 * newest first and capped at a maximum, and writes the whole list back as one '|'-joined string
 * after each change. CommandSettingsService caches per-command strings under a "section.command."
 * key prefix, loading only the keys it is asked for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Most-recently-used file paths, kept newest first in a plug-in settings store under one key.
    /// </summary>
    public sealed class RecentFilesService
    {
        private const char Separator = '|';
        private readonly string _key;
        private readonly Func<PersistentSettings> _getStore;
        private readonly Action<string> _log;
        private readonly int _maxCount;
        private readonly List<string> _files = new List<string>();

        public RecentFilesService(string key, Func<PersistentSettings> getStore, Action<string> log, int maxCount)
        {
            _key = key;
            _getStore = getStore;
            _log = log;
            // A limit below one is raised to one, so the list can always hold the latest path.
            _maxCount = Math.Max(1, maxCount);
            var stored = _getStore?.Invoke()?.GetString(_key, string.Empty);
            if (!string.IsNullOrEmpty(stored))
                _files.AddRange(stored.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries).Take(_maxCount));
        }

        public bool HasFiles => _files.Count > 0;

        public IReadOnlyList<string> Files => _files.AsReadOnly();

        public string GetByIndex(int index) => index >= 0 && index < _files.Count ? _files[index] : null;

        /// <summary>Puts the path first (once), dropping the oldest past the limit.</summary>
        public void Add(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Removing case-insensitively first makes re-adding move a path to the front instead
            // of duplicating it. With [b, a] and limit 2, Add("C") gives [C, b], and Add("A")
            // gives [A, b].
            _files.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            _files.Insert(0, path);
            if (_files.Count > _maxCount) _files.RemoveRange(_maxCount, _files.Count - _maxCount);
            Save();
        }

        public void Remove(string path)
        {
            if (_files.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)) > 0)
                Save();
        }

        private void Save()
        {
            var store = _getStore?.Invoke();
            // Without a store the change stays in memory only and nothing is logged.
            if (store == null) return;
            store.SetString(_key, string.Join(Separator.ToString(), _files));
            _log?.Invoke($"Recent files saved ({_files.Count})");
        }
    }

    /// <summary>
    /// A command's own persisted values, stored as "section.command.key" in a plug-in settings store.
    /// </summary>
    public sealed class CommandSettingsService
    {
        private readonly string _prefix;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public CommandSettingsService(string commandName, string section)
        {
            _prefix = $"{section}.{commandName}.";
        }

        public void LoadSettings(PersistentSettings store, string[] keys)
        {
            if (store == null || keys == null) return;
            foreach (var key in keys)
            {
                // A key missing from the store leaves any cached value in place, so reads fall
                // back to the caller's default.
                var value = store.GetString(_prefix + key, null);
                if (value != null) _values[key] = value;
            }
        }

        public string GetString(string key, string defaultValue) =>
            _values.TryGetValue(key, out var value) ? value : defaultValue;

        public double GetDouble(string key, double defaultValue) =>
            _values.TryGetValue(key, out var value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d
                : defaultValue;

        public void SaveString(string key, string value, PersistentSettings store)
        {
            _values[key] = value ?? string.Empty;
            // The cache is updated even without a store, so later reads in this session see the
            // value.
            store?.SetString(_prefix + key, _values[key]);
        }

        public void SaveDouble(string key, double value, PersistentSettings store) =>
            SaveString(key, value.ToString("R", CultureInfo.InvariantCulture), store);
    }
}
