/*
 * Exercises the licence library with no reachable server: managers built on a loopback address
 * with a closed port, the clock-rollback guard, trial and licence record rules, the offline cache
 * and licence transfer packages. Server-facing calls are expected to fail with their failure
 * messages, while local checks such as the key prefix, the missing active licence and the transfer
 * passphrase answer first. Dispose removes the test products' registry keys after every test.
 */
using System;
using System.Threading.Tasks;
using LicenceManager;
using LicenceManager.Contracts;
using LicenceManager.Infrastructure;
using LicenceManager.Security;
using Microsoft.Win32;
using Xunit;

namespace GaltaRia.Tests
{
    // Every address licensing calls points at this machine (closed ports), so every server call is refused.
    // The credentials are passed directly: the credential variables are left to the plug-in's own runs.
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// Port 1 on the loopback address, so every connection is refused.
        /// </summary>
        private const string Server = "https://127.0.0.1:1";
        private static readonly string[] TestProducts = { "LTA", "LTB", "LTC" };

        static LicenceTests()
        {
            // Set once per process; PluginTests sets the same variables.
            Environment.SetEnvironmentVariable("GALTARIA_TOKEN_AUTHORITY", "http://127.0.0.1:1");
            Environment.SetEnvironmentVariable("GALTARIA_PING_HOSTS", "127.0.0.1");
            Environment.SetEnvironmentVariable("GALTARIA_TIME_SERVER", "127.0.0.1:1");
        }

        public void Dispose()
        {
            // xUnit makes a new instance for each test and disposes it afterwards, so registry
            // data under HKCU\Software\GaltaRia for the three test products is removed between
            // tests; missing keys are ignored.
            foreach (var product in TestProducts)
                Registry.CurrentUser.DeleteSubKeyTree($@"Software\GaltaRia\{product}", throwOnMissingSubKey: false);
        }

        private static PluginLicenceManager NewManager(string productId, bool enforceFingerprintQuality = true)
        {
            // The accepted key prefix is the product id plus '-', e.g. "LTA-", and the heartbeat
            // is off.
            return new PluginLicenceManager(productId, "Licence test", Server, "tenant", "client", "secret",
                new[] { productId + "-" }, 30, enforceFingerprintQuality, enableHeartbeat: false);
        }

        [Fact]
        public async Task ManagerPointedAtThisMachineIsRefusedAndItsCallsFail()
        {
            // Built with enforceFingerprintQuality false, unlike the other managers here.
            using (var manager = NewManager("LTA", enforceFingerprintQuality: false))
            {
                await manager.CheckLicenceStatusAsync();
                Assert.Equal(LicenceStatus.NotRegistered, manager.Status);
                Assert.False(manager.CanRun);

                // The lowercase key gets past the "LTA-" prefix and fails only at the server, as
                // the message is the activation failure and not the format error seen in the next
                // test.
                var (activated, activationMessage) = await manager.ActivateLicenceAsync("lta-1234-5678");
                Assert.False(activated);
                Assert.StartsWith("Activation failed: ", activationMessage);

                var trial = await manager.StartTrialAsync();
                Assert.False(trial.Success);
                Assert.StartsWith("Trial creation failed: ", trial.Message);
                // Failed calls leave the status where the first check put it.
                Assert.Equal(LicenceStatus.NotRegistered, manager.Status);
            }
        }

        [Fact]
        public async Task UnreachableServerLeavesBuiltInProductsUnlicensedAndKeysNeedTheirProductsPrefix()
        {
            // Registers the built-in products so the ids used below are known.
            ProductRegistry.InitializeBuiltInProducts();
            using (var manager = new MultiProductLicenceManager(Server, "tenant", "client", "secret", enableHeartbeat: false))
            {
                LicenceStatus? raised = null;
                // Captures the status carried by the change event raised during initialization.
                manager.LicenseStatusChanged += (sender, e) => raised = e.NewStatus;

                Assert.Equal(LicenceStatus.NotRegistered, await manager.InitializeProductAsync("BOS"));
                Assert.Equal(LicenceStatus.NotRegistered, raised);
                Assert.False(manager.IsValid("BOS"));

                // A key with another product's prefix is refused with the exact format message
                // before any server call, so the whole tuple can be matched.
                Assert.Equal((false, "Invalid licence key format. Expected prefix: BBD- or BB-"),
                    await manager.ActivateLicenseAsync("BBD", "BOS-1111-2222"));
                // This key passes the format check and fails only at the server.
                var (activated, message) = await manager.ActivateLicenseAsync("DOC", "dt-1111-2222");
                Assert.False(activated);
                Assert.StartsWith("Activation failed: ", message);
            }
        }

        [Fact]
        public async Task ClockSetBackBeforeTheLastValidationGivesClockTampered()
        {
            var clock = new ClockProtection("LTB");
            // A timestamp two minutes ahead, read back by a second ClockProtection for the same
            // product, must not count as rollback.
            clock.RecordValidationTimestamp(DateTime.UtcNow.AddMinutes(2));
            Assert.NotEqual(ClockErrorCode.ClockRollbackDetected, new ClockProtection("LTB").Validate().ErrorCode);

            // An hour ahead is beyond that, so the manager reports ClockTampered and marks itself
            // offline.
            clock.RecordValidationTimestamp(DateTime.UtcNow.AddHours(1));
            using (var manager = NewManager("LTB"))
            {
                await manager.CheckLicenceStatusAsync();
                Assert.Equal(LicenceStatus.ClockTampered, manager.Status);
                Assert.True(manager.IsOffline);
            }
        }

        [Fact]
        public void TrialAndLicenceRecordsDecideTheStatus()
        {
            var now = DateTime.UtcNow;
            // Started yesterday, with 29 days still to run.
            var running = new TrialRecord(Guid.NewGuid(), "M", "LTA", "Licence test", "lta(trial)", now.AddDays(-1), now.AddDays(29));
            // An ended trial with a key but no later date is expired and still not licensed.
            var keyOnly = new TrialRecord(Guid.NewGuid(), "M", "LTA", "Licence test", "lta(trial)", now.AddDays(-40), now.AddDays(-10), "LTA-1");
            // The extra date, five days ago, makes the record licensed even though its trial
            // ended.
            var licensed = new TrialRecord(Guid.NewGuid(), "M", "LTA", "Licence test", "lta(licensed)", now.AddDays(-40), now.AddDays(-10), "LTA-1", now.AddDays(-5));
            Assert.False(running.IsExpired);
            Assert.Equal(29, running.DaysRemaining);
            Assert.True(keyOnly.IsExpired);
            Assert.False(keyOnly.IsLicensed);
            Assert.True(licensed.IsLicensed);

            // Active with no expiry is valid and inactive is not; an expiry of yesterday makes an
            // active record expired and invalid.
            Assert.True(new LicenceRecord(Guid.NewGuid(), "LTA-1", "LTA", "Licence test", true, null).IsValid);
            Assert.False(new LicenceRecord(Guid.NewGuid(), "LTA-1", "LTA", "Licence test", false, null).IsValid);
            var expired = new LicenceRecord(Guid.NewGuid(), "LTA-1", "LTA", "Licence test", true, now.AddDays(-1));
            Assert.True(expired.IsExpired);
            Assert.False(expired.IsValid);
        }

        [Fact]
        public void OfflineCacheServesOnlyTheMachineThatValidatedOnline()
        {
            var cache = new OfflineValidationCache("LTC");
            // A new cache for LTC holds nothing to apply.
            Assert.False(cache.TryApplyCachedState(out _, out _));

            // Caches a trial valid for three more days, bound to machine id MACHINE-A.
            cache.UpdateCache(LicenceStatus.Trial, DateTime.UtcNow.AddDays(3), null, null, "MACHINE-A", 80);
            Assert.True(cache.TryApplyCachedState(out var state, out _));
            Assert.Equal(LicenceStatus.Trial, state.Status);
            Assert.True(cache.ValidateMachineId("MACHINE-A").Item1);
            Assert.False(cache.ValidateMachineId("MACHINE-B").Item1);

            // Clear empties it again.
            cache.Clear();
            Assert.False(cache.TryApplyCachedState(out _, out _));
        }

        [Fact]
        public async Task ImportedLicenceStillNeedsTheServer()
        {
            var snapshot = new LicenseTransferService.LicenseTransferSnapshot
            {
                ProductId = "LTA", LicenseKey = "LTA-1234", ExportedAtUtc = DateTime.UtcNow, ExportedByHost = "other"
            };
            // Packs the snapshot under the passphrase.
            var package = LicenseTransferService.CreateTransferPackage(snapshot, "passphrase");

            using (var manager = NewManager("LTA"))
            {
                // Export needs an active licence, which this manager lacks.
                Assert.Equal((false, null, "License export requires an active license on this machine."), manager.ExportLicense("passphrase"));
                // The wrong passphrase is refused before any server call, with one message for a
                // bad phrase or a changed package.
                Assert.Equal((false, "Wrong passphrase, or the transfer file was changed."), await manager.ImportLicenseAsync(package, "other phrase"));

                var (imported, message) = await manager.ImportLicenseAsync(package, "passphrase");
                Assert.False(imported);
                // The right passphrase opens the package, but activating its key needs the server,
                // so the import fails and the status is not Licensed.
                Assert.StartsWith("Failed to activate imported license: Activation failed: ", message);
                Assert.NotEqual(LicenceStatus.Licensed, manager.Status);
            }
        }
    }
}
