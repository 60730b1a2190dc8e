/*
 * Records which files each process of the current Windows user has open, and which such processes
 * are running, in two HKCU registry trees that every instance reads and writes. Initialize
 * registers this process's entry, sweeps dead entries from both trees and starts a one-minute
 * heartbeat timer. RegisterFileOpen and UnregisterFileClose then add and remove per-file values
 * named by PID, and UnregisterAllForCurrentProcess stops the timer and removes everything for this
 * PID. Query methods re-read the registry on each call and filter PIDs through
 * ProcessHelper.IsProcessRunning, so values left by ended processes are dropped from results.
 * SyncRoot orders threads of this process only; other processes edit the same keys without it.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics;
using System;
using ZalnoDor.Core.IO;
using System.Runtime.CompilerServices;

namespace ZalnoDor.Tracking
{
    /// <summary>
    /// Tracks open 3D files across ALL Rhino processes system-wide using HKCU registry.
    /// Registry is per-user, ensuring tracking is isolated to the current Windows user.
    /// Provides system-wide visibility into which files are open and by which process.
    /// </summary>
    public static class ProcessFileTracker
    {
        /// <summary>
        /// Holds one subkey per tracked file, named by GetFileKey; inside it each value name is a
        /// PID and each value is 'openedUtc|normalizedPath', with the time in round-trip O format.
        /// </summary>
        private const string RegistryBasePath = @"Software\DocTracking\OpenFiles";
        /// <summary>
        /// Holds one value per registered process, named by its decimal PID, with data
        /// 'registeredUtc|windowHandle|heartbeatUtc'; UpdateCurrentProcessWindowHandle writes only
        /// the first two fields.
        /// </summary>
        private const string ProcessRegistryPath = @"Software\DocTracking\Processes";

        /// <summary>
        /// Orders the static state and registry edits among threads of this process; it gives no
        /// exclusion against other processes sharing the same HKCU keys.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Zero until Initialize sets it; every value name written or deleted for the current
        /// process is this number as decimal text.
        /// </summary>
        private static int _currentPid;
        /// <summary>
        /// Recreated by Initialize and disposed by UnregisterAllForCurrentProcess; while it runs,
        /// UpdateHeartbeat can recreate a missing process entry.
        /// </summary>
        private static System.Threading.Timer? _heartbeatTimer;
        private const int HeartbeatIntervalMs = 60000; // 1 minute
        /// <summary>
        /// Three missed one-minute beats; GetAllRhinoProcesses only logs a warning past this age,
        /// while CleanupStaleProcesses deletes entries at its own ten-minute limit.
        /// </summary>
        private static readonly TimeSpan StaleHeartbeatThreshold = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Information about a registered file lock.
        /// </summary>
        public sealed class FileLockInfo
        {
            /// <summary>
            /// Built by GetFileLockInfo, GetAllOpenFiles and GetFileLockInfoBatch from one PID
            /// value of a file key; FilePath is the lowercased normalized path stored in the
            /// registry, not the caller's spelling.
            /// </summary>
            public string FilePath { get; set; } = string.Empty;
            public string FileName { get; set; } = string.Empty;
            public int ProcessId { get; set; }
            /// <summary>
            /// Stays DateTime.MinValue when the stored timestamp does not parse.
            /// </summary>
            public DateTime OpenedUtc { get; set; }
            public bool IsCurrentProcess { get; set; }
            /// <summary>
            /// Entries for the current process are reported even when this is false, because the
            /// current PID is exempt from the liveness filter.
            /// </summary>
            public bool IsProcessAlive { get; set; }
        }

        /// <summary>
        /// Information about a Rhino process.
        /// </summary>
        public sealed class RhinoProcessInfo
        {
            /// <summary>
            /// Created only by GetAllRhinoProcesses, and only for PIDs that ProcessHelper reports
            /// as running.
            /// </summary>
            public int ProcessId { get; set; }
            public DateTime RegisteredUtc { get; set; }
            public DateTime HeartbeatUtc { get; set; }
            /// <summary>
            /// Refreshed from the live process when it has a main window; otherwise the handle last
            /// stored in the registry.
            /// </summary>
            public IntPtr WindowHandle { get; set; }
            public bool IsCurrentProcess { get; set; }
            /// <summary>
            /// File names without directories, taken from BuildPidFilesIndex, so two open files
            /// with the same name in different folders appear as two identical strings.
            /// </summary>
            public List<string> OpenFiles { get; set; } = new List<string>();
            public string WindowTitle { get; set; } = string.Empty;
            
            /// <summary>
            /// Gets a display name for the process (first open file, document name from the window title, or "PID {id}").
            /// </summary>
            public string DisplayName
            {
                get
                {
                    // Prefers the first open file name; the window title is used only when no
                    // files are tracked for this PID. Example: no files and WindowTitle
                    // 'Bracket.3dm - Editor' gives 'Bracket.3dm'; 'Untitled - Editor' or a title
                    // without ' - ' gives 'PID 4120' for ProcessId 4120.
                    if (OpenFiles.Count > 0)
                        return OpenFiles[0];

                    if (!string.IsNullOrWhiteSpace(WindowTitle))
                    {
                        var separatorIndex = WindowTitle.IndexOf(" - ");
                        // Requires at least one character before the separator, so a title that
                        // starts with ' - ' falls through to the PID text.
                        if (separatorIndex > 0)
                        {
                            var titleName = WindowTitle.Substring(0, separatorIndex).Trim();
                            if (!string.IsNullOrWhiteSpace(titleName) && !titleName.Equals("Untitled", StringComparison.OrdinalIgnoreCase))
                                return titleName;
                        }
                    }

                    return $"PID {ProcessId}";
                }
            }
        }

        /// <summary>
        /// Initializes the tracker for the current process.
        /// Should be called once on workspace load.
        /// </summary>
        public static void Initialize()
        {
            // Holding SyncRoot keeps file registration on other threads waiting until the PID and
            // the process entry exist.
            lock (SyncRoot)
            {
                try
                {
                    // The PID is captured first because RegisterCurrentProcess and both cleanups
                    // name or compare values by it.
                    _currentPid = Process.GetCurrentProcess().Id;
                    // Registering before CleanupStaleProcesses means that sweep finds this PID
                    // alive with a fresh heartbeat and keeps it; CleanupStaleEntries drops file
                    // values of PIDs that are no longer running.
                    RegisterCurrentProcess();

                    // Clean up stale entries from ungracefully terminated processes
                    CleanupStaleEntries();
                    // Clean up stale process entries (processes that ended without proper cleanup)
                    CleanupStaleProcesses();

                    // Start heartbeat timer - updates periodically to detect closed processes
                    // Safe heartbeat - won't crash if registry fails
                    _heartbeatTimer?.Dispose();
                    // Due time equals the period, so the first beat comes one minute after the
                    // registration just written; disposing any earlier timer first keeps a
                    // repeated Initialize from running two heartbeats.
                    _heartbeatTimer = new System.Threading.Timer(
                        HeartbeatCallback,
                        null,
                        HeartbeatIntervalMs,
                        HeartbeatIntervalMs);

                    // Set only when no exception escaped the steps above; query methods log a
                    // warning through WarnIfNotInitialized while it is false, but still run.
                    IsInitialized = true;

                    DocumentTrackingLog.Info($"ProcessFileTracker initialized for PID {_currentPid}");
                }
                catch (Exception ex)
                {
                    // Failure is only logged: IsInitialized stays false, and if the throw came
                    // before the timer was created no heartbeat is ever written.
                    DocumentTrackingLog.Error($"Failed to initialize ProcessFileTracker: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs every minute — updates heartbeat so other instances
        /// can tell this process is still alive. Above
        /// StaleHeartbeatThreshold → consideredk dead.
        /// </summary>
        private static void HeartbeatCallback(object? state)
        {
            try
            {
                // Exceptions are swallowed here because one escaping a thread-pool timer callback
                // would end the whole process.
                UpdateHeartbeat();
            }
            catch (Exception ex)
            {
                DocumentTrackingLog.Verbose($"Heartbeat callback error (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Updates the registry timestamp for the current process.
        /// </summary>
        private static void UpdateHeartbeat()
        {
            // Safe heartbeat - won't crash if registry fails
            var success = RegistryHelper.RetryOperation(() =>
            {
                // CreateSubKey opens the process key, creating it when absent, so a beat never
                // fails just because the key was removed.
                using var key = Registry.CurrentUser.CreateSubKey(ProcessRegistryPath);
                if (key != null)
                {
                    // Read existing value to preserve registered time
                    var existing = key.GetValue(_currentPid.ToString()) as string;
                    var registeredUtc = DateTime.UtcNow;
                    IntPtr windowHandle;
                    string? processEntry;
                    DateTime heartbeatUtc;
                    
                    // A missing value, for example one deleted by another instance's
                    // CleanupStaleProcesses, is recreated through RegisterCurrentProcess, which
                    // stamps a new registered time with an equal heartbeat.
                    if (string.IsNullOrWhiteSpace(existing))
                    {
                        // Process entry doesn't exist - re-register instead of just updating heartbeat
                        RegisterCurrentProcess();
                        return;
                    }
                    
                    // On success registeredUtc and windowHandle hold the stored values, replacing
                    // the UtcNow placeholder assigned above.
                    if (!TryParseProcessRegistryValue(existing, out registeredUtc, out windowHandle, out heartbeatUtc))
                    {
                        DocumentTrackingLog.Warn($"Malformed heartbeat value, re-registering: '{existing}'");
                        RegisterCurrentProcess();
                        return;
                    }
                    
                    // Update window handle if we have a valid one
                    var currentWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
                    // MainWindowHandle is zero while the process has no main window; in that case
                    // the stored handle is kept rather than overwritten with zero.
                    if (currentWindowHandle != IntPtr.Zero)
                    {
                        windowHandle = currentWindowHandle;
                    }
                    
                    // Rewrites all three fields with only the heartbeat set to now. Example:
                    // stored 'R|65802|H' with a live handle of zero becomes 'R|65802|now'.
                    processEntry = $"{registeredUtc:O}|{windowHandle.ToInt64()}|{DateTime.UtcNow:O}";
                    
                    key.SetValue(_currentPid.ToString(), processEntry, RegistryValueKind.String);
                }
            }, maxRetries: 3, retryDelayMs: 50);

            // A false result from RetryOperation is only logged; the timer keeps firing and the
            // next beat tries again.
            if (!success)
            {
                DocumentTrackingLog.Error($"Failed to update heartbeat after {3} attempts");
            }
        }

        /// <summary>
        /// Registers the current process in the process registry.
        /// </summary>
        private static void RegisterCurrentProcess()
        {
            // Both timestamps are the same instant, so a fresh entry reads as heartbeat age zero;
            // the value replaces any earlier entry for this PID.
            if (!RegistryHelper.RetryOperation(() =>
            {
                using var key = Registry.CurrentUser.CreateSubKey(ProcessRegistryPath);
                if (key != null)
                {
                    var registeredUtc = DateTime.UtcNow;
                    // Can be zero early in startup; UpdateHeartbeat and
                    // UpdateCurrentProcessWindowHandle store a real handle later once a main
                    // window exists.
                    var windowHandle = Process.GetCurrentProcess().MainWindowHandle;
                    var processEntry = $"{registeredUtc:O}|{windowHandle.ToInt64()}|{registeredUtc:O}";

                    key.SetValue(_currentPid.ToString(), processEntry, RegistryValueKind.String);
                    DocumentTrackingLog.Info($"Registered process PID {_currentPid} with window handle {windowHandle}");
                }
            }, maxRetries: 3, retryDelayMs: 50))
            {
                DocumentTrackingLog.Error($"Failed to register process after {3} attempts");
            }
        }

        /// <summary>
        /// Unregisters the current process from the process registry.
        /// </summary>
        private static void UnregisterCurrentProcess()
        {
            try
            {
                // Opens without creating, so nothing is written when the process key is absent,
                // and throwOnMissingValue false makes a second unregister harmless.
                using var key = Registry.CurrentUser.OpenSubKey(ProcessRegistryPath, writable: true);
                key?.DeleteValue(_currentPid.ToString(), throwOnMissingValue: false);
                DocumentTrackingLog.Info($"Unregistered process PID {_currentPid}");
            }
            catch (Exception ex)
            {
                DocumentTrackingLog.Error($"Failed to unregister process: {ex.Message}");
            }
        }

        /// <summary>
        /// Exposes the tracker through the IProcessFileTracker contract by way of the adapter's
        /// shared instance.
        /// </summary>
        public static ZalnoDor.Contracts.IProcessFileTracker Service => ProcessFileTrackerAdapter.Instance;

        /// <summary>
        /// Becomes true only at the end of a successful Initialize and is not reset anywhere in
        /// this class.
        /// </summary>
        public static bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// The compiler fills caller with the calling member's name, so the log names the public
        /// method that ran too early.
        /// </summary>
        private static void WarnIfNotInitialized([CallerMemberName] string caller = null!)
        {
            if (!IsInitialized)
            {
                DocumentTrackingLog.Warn(
                    $"ProcessFileTracker.{caller} called before Initialize(). Results may be incomplete.");
            }
        }

        /// <summary>
        /// Gets all running Rhino processes with their registration info.
        /// </summary>
        /// <returns>List of Rhino process information.</returns>
        public static List<RhinoProcessInfo> GetAllRhinoProcesses()
        {
            WarnIfNotInitialized();
            var processes = new List<RhinoProcessInfo>();

            try
            {
                // Build PID → open files index once (O(n) instead of O(n*m))
                var pidFilesIndex = BuildPidFilesIndex();

                // A read-only open is enough here; a missing key means no process has registered
                // and the empty list is returned.
                using var processKey = Registry.CurrentUser.OpenSubKey(ProcessRegistryPath);
                if (processKey == null)
                    return processes;

                // Each value name should be a PID; non-numeric names and blank or unparseable
                // values are skipped here, not deleted.
                foreach (var valueName in processKey.GetValueNames())
                {
                    if (!int.TryParse(valueName, out var pid))
                        continue;

                    var processEntry = processKey.GetValue(valueName) as string;
                    if (string.IsNullOrWhiteSpace(processEntry))
                        continue;
                    
                    if (!TryParseProcessRegistryValue(processEntry, out var registeredUtc, out var windowHandle, out var heartbeatUtc))
                    {
                        DocumentTrackingLog.Verbose($"Malformed process registry value for PID {pid}: '{processEntry}'");
                        continue;
                    }

                    // Dead PIDs stay in the registry and are only left out of the result; deleting
                    // them is CleanupStaleProcesses' job during Initialize.
                    var isAlive = ProcessHelper.IsProcessRunning(pid);
                    if (isAlive)
                    {
                        try
                        {
                            // A nonzero live handle overrides the stored one; GetProcessById can
                            // throw if the process exits between the liveness check and this call,
                            // which is logged while the stored handle is kept.
                            var proc = Process.GetProcessById(pid);
                            var currentWindowHandle = proc.MainWindowHandle;
                            if (currentWindowHandle != IntPtr.Zero)
                            {
                                windowHandle = currentWindowHandle;
                            }
                        }
                        catch (Exception ex)
                        {
                            DocumentTrackingLog.Verbose($"Failed to get window handle for PID {pid}: {ex.Message}");
                        }
                    }

                    // Warn about stale heartbeats (informational — IsProcessRunning already confirmed alive)
                    if (isAlive)
                    {
                        // Only a log entry: an alive process with an old heartbeat is still
                        // returned. Example: a heartbeat four minutes old exceeds the three-minute
                        // threshold and triggers the warning.
                        var timeSinceHeartbeat = DateTime.UtcNow - heartbeatUtc;
                        if (timeSinceHeartbeat > StaleHeartbeatThreshold)
                        {
                            DocumentTrackingLog.Warn($"Process {pid} has stale heartbeat (last: {heartbeatUtc:u})");
                        }
                    }

                    if (isAlive)
                    {
                        // Get window title from the window handle
                        string windowTitle = WindowHelper.GetWindowTitle(windowHandle);
                        
                        // Use pre-built index — O(1)
                        pidFilesIndex.TryGetValue(pid, out var openFiles);

                        // OpenFiles falls back to an empty list so DisplayName can test Count
                        // without a null check; IsCurrentProcess marks this instance's own entry.
                        processes.Add(new RhinoProcessInfo
                        {
                            ProcessId = pid,
                            RegisteredUtc = registeredUtc,
                            HeartbeatUtc = heartbeatUtc,
                            WindowHandle = windowHandle,
                            IsCurrentProcess = pid == _currentPid,
                            OpenFiles = openFiles ?? new List<string>(),
                            WindowTitle = windowTitle
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the list returned holds whatever processes were added before the
                // exception.
                DocumentTrackingLog.Error($"Failed to get Rhino processes: {ex.Message}");
            }

            return processes;
        }
        
        /// <summary>
        /// Builds an O(n) index of PID → open file names. Single pass over all registry keys.
        /// </summary>
        private static Dictionary<int, List<string>> BuildPidFilesIndex()
        {
            // Maps each PID taken from a file key's value name to the file names it holds, in
            // registry enumeration order. Example: value 1200 under two file keys with paths
            // c:\proj\a.3dm and c:\proj\b.3dm gives 1200 mapped to [a.3dm, b.3dm].
            var index = new Dictionary<int, List<string>>();

            try
            {
                using var baseKey = Registry.CurrentUser.OpenSubKey(RegistryBasePath);
                if (baseKey == null)
                    return index;

                foreach (var keyName in baseKey.GetSubKeyNames())
                {
                    using var fileKey = baseKey.OpenSubKey(keyName);
                    if (fileKey == null)
                        continue;

                    foreach (var valueName in fileKey.GetValueNames())
                    {
                        // Non-PID value names and values lacking a '|' are ignored; no liveness
                        // check is made, so dead PIDs can sit in the index, but
                        // GetAllRhinoProcesses looks up only live ones.
                        if (!int.TryParse(valueName, out var lockerPid))
                            continue;

                        var lockInfo = fileKey.GetValue(valueName) as string;
                        if (string.IsNullOrWhiteSpace(lockInfo))
                            continue;

                        var parts = lockInfo.Split('|');
                        if (parts.Length >= 2)
                        {
                            var normalizedPath = parts[1];
                            // Only the file name is kept; the stored path was already lowercased
                            // by NormalizePath when it was written.
                            var fileName = System.IO.Path.GetFileName(normalizedPath);

                            if (!index.TryGetValue(lockerPid, out var files))
                            {
                                files = new List<string>();
                                index[lockerPid] = files;
                            }
                            files.Add(fileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error partway through returns the partial index instead of failing
                // GetAllRhinoProcesses.
                DocumentTrackingLog.Verbose($"Error building PID files index: {ex.Message}");
            }

            return index;
        }
        
        /// <summary>
        /// Gets open files for a specific process.
        /// </summary>
        private static List<string> GetOpenFilesForProcess(int processId)
        {
            var files = new List<string>();

            try
            {
                using var baseKey = Registry.CurrentUser.OpenSubKey(RegistryBasePath);
                if (baseKey == null)
                    return files;

                var pidStr = processId.ToString();

                foreach (var keyName in baseKey.GetSubKeyNames())
                {
                    using var fileKey = baseKey.OpenSubKey(keyName);
                    if (fileKey == null)
                        continue;

                    var lockerInfo = fileKey.GetValue(pidStr) as string;
                    if (string.IsNullOrWhiteSpace(lockerInfo))
                        continue;

                    var parts = lockerInfo.Split('|');
                    if (parts.Length >= 2)
                    {
                        var filePath = parts[1];
                        files.Add(System.IO.Path.GetFileName(filePath));
                    }
                }
            }
            catch (Exception ex)
            {
                DocumentTrackingLog.Verbose($"Failed to get open files for process {processId}: {ex.Message}");
            }

            return files;
        }
        
        /// <summary>
        /// Cleans up process entries that are not alive.
        /// This handles cases where processes ended without proper unregistration.
        /// </summary>
        private static void CleanupStaleProcesses()
        {
            try
            {
                // Opened writable because stale values are deleted in a second loop after every
                // name has been checked.
                using var processKey = Registry.CurrentUser.OpenSubKey(ProcessRegistryPath, writable: true);
                if (processKey == null)
                    return;

                var entriesToRemove = new List<string>();

                foreach (var valueName in processKey.GetValueNames())
                {
                    // A non-numeric value name can never match a process, so it is removed
                    // outright.
                    if (!int.TryParse(valueName, out var pid))
                    {
                        entriesToRemove.Add(valueName);
                        continue;
                    }

                    // Check if process is running
                    bool isAlive = false;
                    try
                    {
                        // GetProcessById throws when no process has this PID, which the catch
                        // treats as dead; HasExited covers a process that still resolves but has
                        // ended.
                        var proc = Process.GetProcessById(pid);
                        if (!proc.HasExited)
                        {
                            isAlive = true;
                        }
                    }
                    catch
                    {
                        // Process not found - not alive
                        isAlive = false;
                    }

                    if (!isAlive)
                    {
                        entriesToRemove.Add(valueName);
                        continue;
                    }

                    // Check heartbeat
                    var processEntry = processKey.GetValue(valueName) as string;
                    if (!string.IsNullOrWhiteSpace(processEntry))
                    {
                        var parts = processEntry.Split('|');
                        // Reads the third field of the process value; entries written by
                        // UpdateCurrentProcessWindowHandle have only two fields and so land in the
                        // MinValue case.
                        DateTime heartbeatUtc = parts.Length > 2 && DateTime.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var hb)
                            ? hb
                            : DateTime.MinValue;

                        // Removes even a running PID whose heartbeat is over ten minutes old; a
                        // missing or unparseable heartbeat stays MinValue and the entry is kept.
                        // Example: a heartbeat twelve minutes old is removed, one five minutes old
                        // is kept.
                        if (heartbeatUtc != DateTime.MinValue && (DateTime.UtcNow - heartbeatUtc) > TimeSpan.FromMinutes(10))
                        {
                            DocumentTrackingLog.Warn($"Removing entry for PID {pid} due to stale heartbeat (last: {heartbeatUtc:u})");
                            entriesToRemove.Add(valueName);
                        }
                    }
                }

                // Remove stale entries
                foreach (var staleEntry in entriesToRemove)
                {
                    // throwOnMissingValue false tolerates names already removed, for example by
                    // another instance sweeping at the same moment.
                    processKey.DeleteValue(staleEntry, throwOnMissingValue: false);
                    DocumentTrackingLog.Info($"Cleaned up stale process entry: {staleEntry}");
                }
            }
            catch (Exception ex)
            {
                // Any exception aborts the rest of the sweep; deletions already made stay made.
                DocumentTrackingLog.Error($"Failed to cleanup stale processes: {ex.Message}");
            }
        }

        /// <summary>
        /// Updates the window handle in the process registry for the current process.
        /// </summary>
        public static void UpdateCurrentProcessWindowHandle()
        {
            try
            {
                // Does nothing while the process has no main window, so a zero handle never
                // replaces a stored one.
                var currentWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
                if (currentWindowHandle != IntPtr.Zero)
                {
                    using var processKey = Registry.CurrentUser.CreateSubKey(ProcessRegistryPath);
                    if (processKey != null)
                    {
                        // Read existing value to preserve registered time
                        var existing = processKey.GetValue(_currentPid.ToString()) as string;
                        var registeredUtc = DateTime.UtcNow;
                        // When the old value is blank or its first field does not parse,
                        // registeredUtc stays at now, so the registration time restarts.
                        if (!string.IsNullOrWhiteSpace(existing))
                        {
                            var oldParts = existing.Split('|');
                            if (oldParts.Length > 0 && DateTime.TryParse(oldParts[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var oldUtc))
                            {
                                registeredUtc = oldUtc;
                            }
                        }

                        // Writes only 'registered|handle' with no heartbeat field; until
                        // UpdateHeartbeat rewrites it, TryParseProcessRegistryValue reports the
                        // registered time as the heartbeat and CleanupStaleProcesses sees no
                        // heartbeat at all.
                        var processEntry = $"{registeredUtc:O}|{currentWindowHandle.ToInt64()}";
                        processKey.SetValue(_currentPid.ToString(), processEntry, RegistryValueKind.String);
                        DocumentTrackingLog.Info($"Updated window handle for PID {_currentPid}: {currentWindowHandle}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Runs without RetryOperation, so a single registry error leaves the previous
                // entry unchanged and is only logged.
                DocumentTrackingLog.Error($"Failed to update window handle: {ex.Message}");
            }
        }

        /// <summary>
        /// Registers a file as open by the current process.
        /// Thread-safe with proper locking.
        /// </summary>
        public static void RegisterFileOpen(string filePath)
        {
            // Warns but still writes when called before Initialize; the value name then comes from
            // whatever _currentPid holds at that moment.
            WarnIfNotInitialized();
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            // UpdateCurrentProcessWindowHandle runs inside the lock, so its read-modify-write of
            // the process value does not interleave with other threads of this process.
            lock (SyncRoot)
            {
                // Update current process window handle on every file open to ensure it's current
                UpdateCurrentProcessWindowHandle();

                // The normalized, lowercased path both produces the key and is stored in the
                // value, so spellings that differ only in letter case map to one key.
                var normalizedPath = NormalizePath(filePath);
                var key = GetFileKey(normalizedPath);
                // The file name used in log text comes from the caller's original spelling.
                var fileName = Path.GetFileName(filePath);

                if (!RegistryHelper.RetryOperation(() =>
                {
                    // CreateSubKey makes the file key on the first open and reopens it on later
                    // ones.
                    using var fileKey = Registry.CurrentUser.CreateSubKey(Path.Combine(RegistryBasePath, key));
                    if (fileKey != null)
                    {
                        // Re-registering the same file overwrites this PID's value with a newer
                        // time instead of adding a second entry; other PIDs' values under the key
                        // are untouched.
                        var lockInfo = $"{DateTime.UtcNow:O}|{normalizedPath}";
                        fileKey.SetValue(_currentPid.ToString(), lockInfo, RegistryValueKind.String);
                        DocumentTrackingLog.Info($"Registered file open: {fileName} (PID {_currentPid})");
                    }
                }, maxRetries: 3, retryDelayMs: 50))
                {
                    DocumentTrackingLog.Error($"Failed to register file open after {3} attempts: {fileName}");
                }
            }
        }

        /// <summary>
        /// Registers a file as open for a specific process ID.
        /// </summary>
        public static void RegisterFileOpenForPid(int processId, string filePath)
        {
            // Unlike RegisterFileOpen this writes for an arbitrary PID, makes one attempt without
            // RetryOperation, refreshes no window handle and gives no warning before Initialize.
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            lock (SyncRoot)
            {
                try
                {
                    var normalizedPath = NormalizePath(filePath);
                    var key = GetFileKey(normalizedPath);

                    using var fileKey = Registry.CurrentUser.CreateSubKey(Path.Combine(RegistryBasePath, key));
                    if (fileKey != null)
                    {
                        var lockInfo = $"{DateTime.UtcNow:O}|{normalizedPath}";
                        // No check is made that processId is running; a value for a dead PID is
                        // skipped by the queries and deleted by the next CleanupStaleEntries in
                        // any instance.
                        fileKey.SetValue(processId.ToString(), lockInfo, RegistryValueKind.String);
                        DocumentTrackingLog.Info($"Registered file open for PID {processId}: {Path.GetFileName(filePath)}");
                    }
                }
                catch (Exception ex)
                {
                    DocumentTrackingLog.Error($"Failed to register file open for PID {processId}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Gets all process IDs holding a specific file.
        /// </summary>
        public static List<int> GetProcessesHoldingFile(string filePath)
        {
            WarnIfNotInitialized();
            var pids = new List<int>();

            if (string.IsNullOrWhiteSpace(filePath))
                return pids;

            lock (SyncRoot)
            {
                try
                {
                    var normalizedPath = NormalizePath(filePath);
                    var key = GetFileKey(normalizedPath);

                    // A read-only open; a missing key means no process has registered the file and
                    // the empty list is returned.
                    using var fileKey = Registry.CurrentUser.OpenSubKey(Path.Combine(RegistryBasePath, key));
                    if (fileKey == null)
                        return pids;

                    foreach (var valueName in fileKey.GetValueNames())
                    {
                        // Includes the current PID when it holds the file; dead PIDs are skipped
                        // but left in the registry.
                        if (int.TryParse(valueName, out var pid) && ProcessHelper.IsProcessRunning(pid))
                        {
                            pids.Add(pid);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DocumentTrackingLog.Error($"GetProcessesHoldingFile failed for '{filePath}': {ex.Message}");
                }
            }

            return pids;
        }

        /// <summary>
        /// Unregisters a file when closed by the current process.
        /// </summary>
        public static void UnregisterFileClose(string filePath)
        {
            // Blank input is ignored before the lock is taken.
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            lock (SyncRoot)
            {
                var normalizedPath = NormalizePath(filePath);
                var key = GetFileKey(normalizedPath);
                var fileName = Path.GetFileName(filePath);

                // Only this PID's value is removed; other processes that opened the same file keep
                // theirs.
                if (!RegistryHelper.RetryOperation(() =>
                {
                    using var fileKey = Registry.CurrentUser.OpenSubKey(Path.Combine(RegistryBasePath, key), writable: true);
                    if (fileKey != null)
                    {
                        fileKey.DeleteValue(_currentPid.ToString(), throwOnMissingValue: false);

                        // If no more locks for this file, delete the key
                        if (fileKey.GetValueNames().Length == 0)
                        {
                            // A key left with no values is deleted so later lookups find no key at
                            // all; the count is taken after the delete, so another process's value
                            // keeps the key alive.
                            using var baseKey = Registry.CurrentUser.OpenSubKey(RegistryBasePath, writable: true);
                            baseKey?.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
                        }

                        DocumentTrackingLog.Info($"Unregistered file close: {fileName} (PID {_currentPid})");
                    }
                }, maxRetries: 3, retryDelayMs: 50))
                {
                    DocumentTrackingLog.Error($"Failed to unregister file close after {3} attempts: {fileName}");
                }
            }
        }

        /// <summary>
        /// Unregisters ALL files for the current process across all sessions.
        /// Thread-safe with proper locking.
        /// </summary>
        public static void UnregisterAllForCurrentProcess()
        {
            lock (SyncRoot)
            {
                try
                {
                    // Stop heartbeat timer
                    _heartbeatTimer?.Dispose();
                    // The timer must stop before the entry is removed: UpdateHeartbeat recreates a
                    // missing entry through RegisterCurrentProcess, which would put this PID back.
                    _heartbeatTimer = null;

                    using var baseKey = Registry.CurrentUser.OpenSubKey(RegistryBasePath, writable: true);
                    if (baseKey == null)
                    {
                        // With no file tree there is nothing to sweep, but the process entry is
                        // still removed.
                        UnregisterCurrentProcess();
                        return;
                    }

                    var pidValue = _currentPid.ToString();
                    int removedCount = 0;
                    var emptyKeys = new List<string>();

                    // Scans every file key rather than a remembered list, so values written with
                    // this PID by RegisterFileOpen or by RegisterFileOpenForPid are all removed.
                    foreach (var keyName in baseKey.GetSubKeyNames())
                    {
                        using var fileKey = baseKey.OpenSubKey(keyName, writable: true);
                        if (fileKey == null)
                            continue;

                        // Counts only values that existed, so removedCount equals the number of
                        // files this PID held.
                        if (fileKey.GetValue(pidValue) != null)
                        {
                            fileKey.DeleteValue(pidValue, throwOnMissingValue: false);
                            removedCount++;
                        }

                        // Track empty keys for cleanup
                        if (fileKey.GetValueNames().Length == 0)
                        {
                            // Keys emptied by this sweep, and keys already empty from any process,
                            // are collected here and deleted once the loop is done.
                            emptyKeys.Add(keyName);
                        }
                    }

                    // Clean up empty parent keys
                    foreach (var keyName in emptyKeys)
                    {
                        baseKey.DeleteSubKeyTree(keyName, throwOnMissingSubKey: false);
                    }

                    if (removedCount > 0)
                    {
                        DocumentTrackingLog.Info($"Unregistered {removedCount} file(s) for PID {_currentPid}");
                    }

                    // Unregister this process
                    UnregisterCurrentProcess();
                }
                catch (Exception ex)
                {
                    // An exception here can leave some file values and the process entry behind;
                    // once this PID is no longer running, the cleanups another instance runs at
                    // Initialize remove them.
                    DocumentTrackingLog.Error($"Failed to unregister all files: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Gets lock info for a file if it's locked by any process.
        /// </summary>
        public static FileLockInfo? GetFileLockInfo(string filePath)
        {
            WarnIfNotInitialized();
            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            lock (SyncRoot)
            {
                try
                {
                    var normalizedPath = NormalizePath(filePath);
                    var key = GetFileKey(normalizedPath);

                    // A read-only handle for enumeration; stale values are deleted through a
                    // second, writable handle opened per value.
                    using var fileKey = Registry.CurrentUser.OpenSubKey(Path.Combine(RegistryBasePath, key));
                    if (fileKey == null)
                        return null;

                    // Value names are visited in registry order, and the first live PID other than
                    // the current one is returned at once. Example: values {current, 5120 alive}
                    // yield 5120's info; only {current} yields the current process's own lock.
                    foreach (var valueName in fileKey.GetValueNames())
                    {
                        if (int.TryParse(valueName, out var pid))
                        {
                            var lockInfo = fileKey.GetValue(valueName) as string;
                            
                            // When the value cannot be parsed the lock still counts: openedUtc
                            // stays MinValue and the path computed from the caller's input is
                            // reported instead.
                            if (!TryParseFileLockRegistryValue(lockInfo, out var openedUtc, out var storedPath))
                            {
                                // Fall back: still report lock, just without a timestamp
                                storedPath = normalizedPath;
                            }

                            var isAlive = ProcessHelper.IsProcessRunning(pid);
                            var isCurrentProcess = pid == _currentPid;

                            // Skip stale entries for OTHER processes rather than treating them as real locks.
                            if (!isAlive && !isCurrentProcess)
                            {
                                // Remove the stale value
                                using var cleanupKey = Registry.CurrentUser.OpenSubKey(
                                    Path.Combine(RegistryBasePath, key), writable: true);
                                // The dead PID's value is deleted while reading, so later calls
                                // and other instances no longer see it.
                                cleanupKey?.DeleteValue(valueName, throwOnMissingValue: false);
                                continue;
                            }

                            if (isCurrentProcess)
                            {
                                var info = new FileLockInfo
                                {
                                    FilePath = storedPath,
                                    FileName = Path.GetFileName(storedPath),
                                    ProcessId = pid,
                                    OpenedUtc = openedUtc,
                                    IsCurrentProcess = true,
                                    IsProcessAlive = isAlive
                                };

                                // GetValueNames re-reads the key, so values deleted above are not
                                // counted; with any other value present the loop continues looking
                                // for another process's lock.
                                if (fileKey.GetValueNames().Length == 1)
                                    return info; // Only current process lock — return it

                                continue;
                            }

                            // IsProcessAlive is always true here, because dead PIDs other than the
                            // current one were skipped above.
                            return new FileLockInfo
                            {
                                FilePath = storedPath,
                                FileName = Path.GetFileName(storedPath),
                                ProcessId = pid,
                                OpenedUtc = openedUtc,
                                IsCurrentProcess = false,
                                IsProcessAlive = isAlive
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    DocumentTrackingLog.Error($"Failed to get file lock info: {ex.Message}");
                }
            }

            // Null means no key, no value named by a live PID, only the current PID alongside
            // other values, or an error that was logged.
            return null;
        }

        /// <summary>
        /// Gets all currently open files with their lock info.
        /// </summary>
        public static List<FileLockInfo> GetAllOpenFiles()
        {
            WarnIfNotInitialized();
            var result = new List<FileLockInfo>();

            lock (SyncRoot)
            {
                try
                {
                    using var baseKey = Registry.CurrentUser.OpenSubKey(RegistryBasePath);
                    if (baseKey == null)
                        return result;

                    foreach (var keyName in baseKey.GetSubKeyNames())
                    {
                        using var fileKey = baseKey.OpenSubKey(keyName);
                        if (fileKey == null)
                            continue;

                        foreach (var valueName in fileKey.GetValueNames())
                        {
                            if (!int.TryParse(valueName, out var pid))
                                continue;

                            var lockInfo = fileKey.GetValue(valueName) as string;
                            // Values without a path part are skipped entirely, unlike
                            // GetFileLockInfo, which still reports them.
                            if (!TryParseFileLockRegistryValue(lockInfo, out var openedUtc, out var normalizedPath))
                                continue;

                            var isAlive = ProcessHelper.IsProcessRunning(pid);
                            var isCurrentProcess = pid == _currentPid;

                            // Dead PIDs other than the current one are skipped but, unlike in
                            // GetFileLockInfo, not deleted; one entry is produced per PID per
                            // file, so a file held by two processes appears twice.
                            if (isAlive || isCurrentProcess)
                            {
                                result.Add(new FileLockInfo
                                {
                                    FilePath = normalizedPath,
                                    FileName = Path.GetFileName(normalizedPath),
                                    ProcessId = pid,
                                    OpenedUtc = openedUtc,
                                    IsCurrentProcess = isCurrentProcess,
                                    IsProcessAlive = isAlive
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DocumentTrackingLog.Error($"Failed to get all open files: {ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        /// Gets file lock info for multiple files in a single pass.
        /// Optimized for bulk queries (e.g., when showing a dialog with many files open).
        /// </summary>
        public static Dictionary<string, FileLockInfo?> GetFileLockInfoBatch(IEnumerable<string> filePaths)
        {
            WarnIfNotInitialized();
            // Keyed case-insensitively by the caller's original strings; every non-blank input
            // gets an entry, which stays null when no lock is found.
            var result = new Dictionary<string, FileLockInfo?>(StringComparer.OrdinalIgnoreCase);

            if (filePaths is null)
                return result;

            // Clears ProcessHelper's cache before the IsProcessRunning checks below; the
            // single-file methods do not do this.
            InvalidateProcessCache();

            var normalizedMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Inputs that normalize to the same path share one key, so each key maps to every
            // original path that produced it and all of them receive the same result.
            var keyToOriginalPaths = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var originalPath in filePaths)
            {
                if (string.IsNullOrWhiteSpace(originalPath))
                    continue;

                result[originalPath] = null;

                var normalized = NormalizePath(originalPath);
                var key = GetFileKey(normalized);

                normalizedMap[normalized] = originalPath;

                if (!keyToOriginalPaths.TryGetValue(key, out var paths))
                {
                    paths = new List<string>();
                    keyToOriginalPaths[key] = paths;
                }
                paths.Add(originalPath);
            }

            // Returns the all-null map, or an empty one, when every input was blank, without
            // touching the registry.
            if (keyToOriginalPaths.Count == 0)
                return result;

            lock (SyncRoot)
            {
                try
                {
                    using var baseKey = Registry.CurrentUser.OpenSubKey(RegistryBasePath);
                    if (baseKey == null)
                        return result;

                    // One enumeration of subkey names lets each requested key be checked by a set
                    // lookup instead of a failed open.
                    var existingKeys = new HashSet<string>(baseKey.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);

                    foreach (var kvp in keyToOriginalPaths)
                    {
                        var key = kvp.Key;
                        var originalPaths = kvp.Value;

                        if (!existingKeys.Contains(key))
                            continue;

                        using var fileKey = baseKey.OpenSubKey(key);
                        if (fileKey == null)
                            continue;

                        // Another live process's lock wins over the current process's own; among
                        // several other processes the last one enumerated wins, since each
                        // overwrites bestLock.
                        FileLockInfo? bestLock = null;
                        FileLockInfo? currentProcessLock = null;

                        foreach (var valueName in fileKey.GetValueNames())
                        {
                            if (!int.TryParse(valueName, out var pid))
                                continue;

                            var lockInfo = fileKey.GetValue(valueName) as string;
                            if (!TryParseFileLockRegistryValue(lockInfo, out var openedUtc, out var normalizedPath))
                                continue;

                            var isAlive = ProcessHelper.IsProcessRunning(pid);
                            var isCurrentProcess = pid == _currentPid;

                            if (!isAlive && !isCurrentProcess)
                                continue;

                            var fileLockInfo = new FileLockInfo
                            {
                                FilePath = normalizedPath,
                                FileName = Path.GetFileName(normalizedPath),
                                ProcessId = pid,
                                OpenedUtc = openedUtc,
                                IsCurrentProcess = isCurrentProcess,
                                IsProcessAlive = isAlive
                            };

                            if (!isCurrentProcess)
                            {
                                bestLock = fileLockInfo;
                            }
                            else
                            {
                                currentProcessLock = fileLockInfo;
                            }
                        }

                        // Example: values {current, 5120 alive} give 5120's lock; {current} alone
                        // gives the current lock; {5120 dead} gives null.
                        var finalLock = bestLock ?? currentProcessLock;

                        foreach (var originalPath in originalPaths)
                        {
                            result[originalPath] = finalLock;
                        }
                    }
                }
                catch (Exception ex)
                {
                    DocumentTrackingLog.Error($"Failed to get file lock info batch: {ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        /// Checks if a file is locked by another process.
        /// </summary>
        public static bool IsFileOpenByAnotherProcess(string filePath)
        {
            // Calls the overload below and discards the owner PID.
            return IsFileOpenByAnotherProcess(filePath, out _);
        }

        /// <summary>
        /// Checks if a file is locked by another process and returns the owner PID.
        /// </summary>
        public static bool IsFileOpenByAnotherProcess(string filePath, out int otherPid)
        {
            // otherPid stays 0 on every false return.
            otherPid = 0;
            var lockInfo = GetFileLockInfo(filePath);

            if (lockInfo == null)
                return false;

            // The current process's own lock, which GetFileLockInfo reports only when it is the
            // key's sole value, does not count as another holder.
            if (lockInfo.IsCurrentProcess)
                return false;

            // If lock registration exists but the owner process is dead, treat as stale.
            // Callers should double-check file I/O availability before trusting lock state.
            if (!lockInfo.IsProcessAlive)
                return false;

            // Reached only for a live PID other than the current one.
            otherPid = lockInfo.ProcessId;
            return true;
        }

        /// <summary>
        /// Checks if a file is locked by the current process.
        /// </summary>
        public static bool IsFileOpenByCurrentProcess(string filePath)
        {
            // Returns true only when GetFileLockInfo found this PID as the key's only remaining
            // value; when another live process also holds the file, its lock is returned instead
            // and this gives false.
            var lockInfo = GetFileLockInfo(filePath);
            return lockInfo != null && lockInfo.IsCurrentProcess;
        }

        /// <summary>
        /// Gets the registered window handle for a given process ID.
        /// </summary>
        /// <param name="processId">The process ID to look up.</param>
        /// <returns>The window handle, or IntPtr.Zero if not found.</returns>
        private static IntPtr GetRegisteredWindowHandle(int processId)
        {
            try
            {
                // Reads the second field of the process value; zero means no entry, no handle
                // field, or a field that does not parse as a 64-bit integer.
                using var processKey = Registry.CurrentUser.OpenSubKey(ProcessRegistryPath);
                if (processKey == null)
                    return IntPtr.Zero;

                // Looks up the value named by the decimal PID, the same naming
                // RegisterCurrentProcess uses.
                var processEntry = processKey.GetValue(processId.ToString()) as string;
                if (!string.IsNullOrWhiteSpace(processEntry))
                {
                    var parts = processEntry.Split('|');
                    if (parts.Length > 1 && long.TryParse(parts[1], out var handleValue))
                    {
                        return new IntPtr(handleValue);
                    }
                }
            }
            catch (Exception ex)
            {
                DocumentTrackingLog.Verbose($"Failed to get registered window handle for PID {processId}: {ex.Message}");
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Switches to a specific Rhino instance's main window.
        /// </summary>
        public static bool GoToProcess(int processId)
        {
            WarnIfNotInitialized();
            try
            {
                // Get the registered window handle from the process registry
                var registeredWindowHandle = GetRegisteredWindowHandle(processId);
                // The registered handle can be zero or outdated; it is passed along with the PID
                // to WindowHelper.ActivateProcessWindow either way.
                DocumentTrackingLog.Verbose($"Registered window handle for PID {processId}: {registeredWindowHandle}");

                // Use WindowHelper.ActivateProcessWindow which handles both registered handle and process handle
                var result = WindowHelper.ActivateProcessWindow(processId, registeredWindowHandle);
                
                if (result)
                {
                    DocumentTrackingLog.Info($"Switched to process {processId}");
                }
                else
                {
                    DocumentTrackingLog.Warn($"Failed to switch to process {processId}");
                }

                return result;
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the activation path is reported as a missing process
                // and gives false rather than an error.
                DocumentTrackingLog.Warn($"Process {processId} not found.");
                return false;
            }
            catch (Exception ex)
            {
                DocumentTrackingLog.Error($"Failed to switch to process {processId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the current process ID.
        /// </summary>
        public static int CurrentProcessId => _currentPid;
        
        /// <summary>
        /// Cleans up stale entries (entries for processes that no longer exist).
        /// </summary>
        private static void CleanupStaleEntries()
        {
            try
            {
                // Each file key is opened writable so that values of PIDs no longer running can be
                // deleted after that key's own scan.
                using var key = Registry.CurrentUser.OpenSubKey(RegistryBasePath, writable: true);
                if (key == null)
                    return;
                    
                foreach (var fileKeyName in key.GetSubKeyNames())
                {
                using var fileKey = key.OpenSubKey(fileKeyName, writable: true);
                var entriesToRemove = new System.Collections.Generic.List<string>();
                
                // Blank values, non-numeric names and PIDs that are not running are all marked;
                // values for running processes stay, whatever their age.
                foreach (var valueName in fileKey.GetValueNames())
                {
                    var lockInfo = fileKey.GetValue(valueName) as string;
                    if (string.IsNullOrWhiteSpace(lockInfo))
                    {
                        entriesToRemove.Add(valueName);
                        continue;
                    }

                    var parts = lockInfo.Split('|');
                    if (parts.Length < 1)
                    {
                        entriesToRemove.Add(valueName);
                        continue;
                    }

                    if (!int.TryParse(valueName, out var pid))
                    {
                        entriesToRemove.Add(valueName);
                        continue;
                    }

                    // Keep entries for processes that are still running.
                    // Dead-PID entries are always stale — remove immediately.
                    if (!ProcessHelper.IsProcessRunning(pid))
                    {
                        entriesToRemove.Add(valueName);
                        continue;
                    }
                }
                
                // Remove stale entries
                foreach (var staleEntry in entriesToRemove)
                {
                    fileKey.DeleteValue(staleEntry, throwOnMissingValue: false);
                }
                
                // Keys emptied by this sweep remain as empty subkeys; GetFileLockInfo then finds
                // the key but returns null, and UnregisterAllForCurrentProcess later deletes them.
                if (entriesToRemove.Count > 0)
                {
                    DocumentTrackingLog.Info($"Cleaned up {entriesToRemove.Count} stale file lock(s)");
                }
                }
            }
            catch (Exception ex)
            {
                DocumentTrackingLog.Error($"Failed to cleanup stale entries: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the process information cache, forcing fresh queries on next lookup.
        /// </summary>
        public static void InvalidateProcessCache()
        {
            // Delegates to ProcessHelper.ClearCache; GetFileLockInfoBatch calls it before its
            // liveness checks.
            ProcessHelper.ClearCache();
        }



        private static string NormalizePath(string path)
        {
            // Blank input is returned unchanged, or as empty for null; the public callers already
            // reject blank paths before reaching here.
            if (string.IsNullOrWhiteSpace(path))
                return path ?? string.Empty;
            // Lowercasing the helper's result removes letter-case differences from both the key
            // and the path stored in each value, so every instance must use this same method to
            // find a file's key.
            return FilePathHelper.NormalizePath(path).ToLowerInvariant();
        }

        /// <summary>
        /// Gets a safe registry key from a normalized file path.
        /// Uses FilePathHelper for consistent hash-based key generation.
        /// </summary>
        private static string GetFileKey(string normalizedPath)
        {
            // Prefixes 'file_' to the helper's key in upper case; every method that reads or
            // writes a file key goes through here, so changing it strands keys written by running
            // instances.
            return $"file_{FilePathHelper.GetFileKey(normalizedPath).ToUpperInvariant()}";
        }

        /// <summary>
        /// Safely parses a process registry value string (format: "utcTicks|windowHandle|heartbeat").
        /// Returns true and populates out params if valid; false if malformed.
        /// </summary>
        private static bool TryParseProcessRegistryValue(
            string value,
            out DateTime registeredUtc,
            out IntPtr windowHandle,
            out DateTime heartbeatUtc)
        {
            // Defaults are set first so every out value is defined on the false return.
            registeredUtc = DateTime.MinValue;
            windowHandle = IntPtr.Zero;
            heartbeatUtc = DateTime.MinValue;

            if (string.IsNullOrWhiteSpace(value))
                return false;

            var parts = value.Split('|');
            if (parts.Length < 1)
                return false;

            // An unparseable first field still leads to true with registeredUtc at MinValue; only
            // blank input returns false.
            if (!DateTime.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out registeredUtc))
                registeredUtc = DateTime.MinValue;

            // The handle stays zero when the second field is missing or is not a 64-bit integer.
            if (parts.Length > 1 && long.TryParse(parts[1], out var handleValue))
                windowHandle = new IntPtr(handleValue);

            // Two-field values, such as those from UpdateCurrentProcessWindowHandle, report the
            // registered time as the heartbeat. Example: 'R|65802' gives registeredUtc R, handle
            // 65802 and heartbeatUtc R.
            if (parts.Length <= 2 || !DateTime.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out heartbeatUtc))
                heartbeatUtc = registeredUtc; // Fall back to registered time

            return true;
        }

        /// <summary>
        /// Safely parses a file lock registry value string (format: "utcTicks|normalizedPath").
        /// Returns true and populates out params if valid; false if malformed.
        /// </summary>
        private static bool TryParseFileLockRegistryValue(
            string? value,
            out DateTime openedUtc,
            out string normalizedPath)
        {
            openedUtc = DateTime.MinValue;
            normalizedPath = string.Empty;

            if (string.IsNullOrWhiteSpace(value))
                return false;

            var parts = value.Split('|');
            // At least two fields are needed; the timestamp may fail to parse and leave openedUtc
            // at MinValue, but a blank path makes the result false. Example: '|c:\a\x.3dm' returns
            // true with MinValue and path c:\a\x.3dm.
            if (parts.Length < 2)
                return false;

            DateTime.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out openedUtc);
            normalizedPath = parts[1];

            return !string.IsNullOrWhiteSpace(normalizedPath);
        }
    }
}
