/*
 * Runtime integrity checks for the licensing library. TamperProtection hashes this assembly's file
 * once per product when StoreAssemblyHash is called, and later compares a fresh hash against each
 * stored one. HardenedSecurityGuard keeps one instance per product and combines that comparison
 * with a debugger check and a scan of running process names; any failure latches its compromised
 * flag. SecureCredentialManager reads the licence server credentials from environment variables
 * each time it is asked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace LicenceManager.Security
{
    /// <summary>
    /// Detects changes to this licensing assembly after it was loaded, and attached debuggers.
    /// </summary>
    public static class TamperProtection
    {
        /// <summary>
        /// Maps product ID to the Base64 SHA-256 of the assembly file, with keys compared ignoring
        /// case. A product's first stored hash is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> StoredHashes =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void StoreAssemblyHash(string productId)
        {
            if (StoredHashes.ContainsKey(productId))
                return;
            var hash = ComputeAssemblyHash();
            // If the file can't be hashed, nothing is stored, so that product is never compared
            // later.
            if (hash != null)
                StoredHashes.TryAdd(productId, hash);
        }

        public static (bool IsValid, string Reason) PerformCheck()
        {
            // With no stored hashes there is nothing to compare against, and the check passes.
            if (StoredHashes.IsEmpty)
                return (true, string.Empty);

            var current = ComputeAssemblyHash();
            // The file is hashed once and compared with every stored value. If the file can't be
            // read now, current is null, every stored hash counts as changed, and one of those
            // products is named in the reason.
            var changed = StoredHashes.Where(kv => kv.Value != current).Select(kv => kv.Key).FirstOrDefault();
            return changed == null
                ? (true, string.Empty)
                : (false, $"Licensing assembly changed since product {changed} loaded it");
        }

        public static bool QuickDebuggerCheck() => Debugger.IsAttached;

        private static string ComputeAssemblyHash()
        {
            try
            {
                // Assembly.Location is empty for an assembly loaded from bytes, which makes the
                // hash null here.
                var path = typeof(TamperProtection).Assembly.Location;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return null;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                    return Convert.ToBase64String(sha.ComputeHash(stream));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Per-product security checks: debugger, running reverse-engineering or traffic-interception
    /// tools, and the integrity of the licensing assembly. A failed check marks the guard compromised.
    /// </summary>
    public sealed class HardenedSecurityGuard : IDisposable
    {
        private static readonly ConcurrentDictionary<string, HardenedSecurityGuard> Instances =
            new ConcurrentDictionary<string, HardenedSecurityGuard>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> AnalysisTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "dnSpy", "dnSpy-x86", "x64dbg", "x32dbg", "ollydbg", "ida", "ida64", "de4dot",
            "cheatengine-x86_64", "Fiddler", "HTTPDebuggerUI"
        };

        private readonly string _productId;
        /// <summary>
        /// The flag is volatile so a value set by a check on one thread is seen by readers on other
        /// threads. Nothing in this class sets it back to false.
        /// </summary>
        private volatile bool _compromised;

        private HardenedSecurityGuard(string productId)
        {
            _productId = productId;
        }

        /// <summary>
        /// GetOrAdd returns the same guard for IDs that differ only in case, so they share one
        /// compromised flag.
        /// </summary>
        public static HardenedSecurityGuard GetInstance(string productId)
            => Instances.GetOrAdd(productId, id => new HardenedSecurityGuard(id));

        public bool IsSecurityCompromised => _compromised;

        public (bool IsSecure, string Summary) PerformComprehensiveCheck(string callerFilePath, string callerMemberName)
        {
            var issues = new List<string>();
            if (Debugger.IsAttached)
                issues.Add("debugger attached");

            var tools = RunningAnalysisTools();
            if (tools.Count > 0)
                issues.Add("analysis tools running: " + string.Join(", ", tools));

            var tamper = TamperProtection.PerformCheck();
            if (!tamper.IsValid)
                issues.Add(tamper.Reason);

            // The caller label is the file name after the last slash or backslash, plus the
            // member. For example, "C:\src\Plugin.cs" and "OnLoad" give "Plugin.cs:OnLoad".
            var caller = (callerFilePath ?? string.Empty).Split('\\', '/').Last() + ":" + callerMemberName;
            if (issues.Count == 0)
                return (true, $"{_productId}: all checks passed ({caller})");

            _compromised = true;
            return (false, $"{_productId}: {string.Join("; ", issues)} ({caller})");
        }

        /// <summary>
        /// This checks for a debugger only; unlike the full check, it doesn't set the compromised
        /// flag.
        /// </summary>
        public bool QuickSecurityCheck() => !Debugger.IsAttached;

        public void Dispose()
        {
            // Removing the entry means the next GetInstance for this product builds a fresh guard
            // whose flag is clear.
            Instances.TryRemove(_productId, out _);
        }

        private static List<string> RunningAnalysisTools()
        {
            var found = new List<string>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // ProcessName carries no .exe extension, so it matches these entries directly,
                    // ignoring case.
                    if (AnalysisTools.Contains(process.ProcessName))
                        found.Add(process.ProcessName);
                }
                catch (Exception)
                {
                    // Process ended or is not readable
                }
                finally
                {
                    // Every Process from GetProcesses is disposed, whether it matched or not.
                    process.Dispose();
                }
            }
            return found;
        }
    }

    // The plug-in builds these three and hands them on, but nothing reads them back: they hold nothing.

    /// <summary>Per-product store the plug-in hands to its distributed validator.</summary>
    public sealed class ObfuscatedStorage
    {
        public ObfuscatedStorage(string productId)
        {
        }
    }

    /// <summary>Ties the plug-in's own licence manager to its security guard and storage.</summary>
    public sealed class DistributedLicenseValidator
    {
        public DistributedLicenseValidator(PluginLicenceManager licenceManager, HardenedSecurityGuard securityGuard,
            ObfuscatedStorage storage)
        {
        }
    }

    /// <summary>Process-wide holder of the plug-in's validator and guard.</summary>
    public static class LicenseGuard
    {
        public static void Initialize(DistributedLicenseValidator validator, HardenedSecurityGuard securityGuard)
        {
        }
    }

    /// <summary>
    /// Licence server credentials, read from the environment variables GALTARIA_DATAVERSE_URL,
    /// GALTARIA_TENANT_ID, GALTARIA_CLIENT_ID and GALTARIA_CLIENT_SECRET.
    /// </summary>
    public static class SecureCredentialManager
    {
        public sealed class DataverseCredentials
        {
            public string EnvironmentUrl { get; set; }
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }

            /// <summary>
            /// All four values must be present and non-blank. An unset variable reads as null and
            /// makes the set invalid.
            /// </summary>
            public bool IsValid => !string.IsNullOrWhiteSpace(EnvironmentUrl) && !string.IsNullOrWhiteSpace(TenantId)
                && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
        }

        public static DataverseCredentials GetCredentials()
        {
            return new DataverseCredentials
            {
                EnvironmentUrl = Environment.GetEnvironmentVariable("GALTARIA_DATAVERSE_URL"),
                TenantId = Environment.GetEnvironmentVariable("GALTARIA_TENANT_ID"),
                ClientId = Environment.GetEnvironmentVariable("GALTARIA_CLIENT_ID"),
                ClientSecret = Environment.GetEnvironmentVariable("GALTARIA_CLIENT_SECRET")
            };
        }
    }
}
