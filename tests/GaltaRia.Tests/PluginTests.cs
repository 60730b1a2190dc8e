/*
 * Loads GaltaRiaPlugIn through RhinoApp.LoadPlugIn and drives its commands as scripts, checking
 * printed output, settings and licence status. Load sets the four credential variables to a
 * loopback URL or removes them before loading, choosing between licensing against an unreachable
 * server and licensing with no credentials. Dispose shuts RhinoApp down and removes the
 * credentials so the next test loads from scratch.
 */
using System;
using System.IO;
using System.Linq;
using LicenceManager;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;
using ZalnoDor.Tracking;
using static GaltaRia.Tests.CommandLine;

namespace GaltaRia.Tests
{
    // The plug-in loaded through the stand-in as the example host loads it; every licence address is this machine.
    [Collection("Rhino command line")]
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Load sets all four to the loopback URL or removes them.
        /// </summary>
        private static readonly string[] Credentials = { "GALTARIA_DATAVERSE_URL", "GALTARIA_TENANT_ID", "GALTARIA_CLIENT_ID", "GALTARIA_CLIENT_SECRET" };

        static PluginTests()
        {
            Environment.SetEnvironmentVariable("GALTARIA_TOKEN_AUTHORITY", "https://127.0.0.1:1");
            Environment.SetEnvironmentVariable("GALTARIA_PING_HOSTS", "127.0.0.1");
            Environment.SetEnvironmentVariable("GALTARIA_TIME_SERVER", "127.0.0.1:1");
        }

        public void Dispose()
        {
            RhinoApp.Shutdown();
            foreach (var name in Credentials) Environment.SetEnvironmentVariable(name, null);
        }

        private static string Load(bool withCredentials)
        {
            foreach (var name in Credentials)
                Environment.SetEnvironmentVariable(name, withCredentials ? "https://127.0.0.1:1" : null);
            string errorMessage = null;
            // Captures the console output of the load, which the tests search for status lines.
            var output = Capture(() => Assert.Equal(LoadReturnCode.Success, RhinoApp.LoadPlugIn(typeof(GaltaRiaPlugIn), out errorMessage)));
            Assert.Equal(string.Empty, errorMessage);
            return output;
        }

        [Fact]
        public void LoadedAsTheHostLoadsItOnAnOpenedDocumentFreeCommandsKeepTheFolderAndPlaceBlocksAtTypedPoints()
        {
            // A temp library holding floor.3dm, a 20 x 10 planar surface named Floor, and a small
            // polyline block file.
            var library = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PluginLib" + Guid.NewGuid().ToString("N"))).FullName;
            var document = Path.Combine(library, "floor.3dm");
            File.WriteAllText(document, "{\"objects\":[{\"geometry\":{\"type\":\"planar\",\"boundary\":{\"type\":\"polyline\"," +
                "\"points\":[[0,0,0],[20,0,0],[20,10,0],[0,10,0],[0,0,0]]}},\"attributes\":{\"name\":\"Floor\"}}]}");
            File.WriteAllText(Path.Combine(library, "Block.3dm"), "{\"objects\":[{\"geometry\":{\"type\":\"polyline\",\"points\":[[0,0,0],[1,0,0],[1,1,0]]}}]}");
            try
            {
                // The document is opened before the plug-in loads.
                var doc = RhinoDoc.OpenDocument(document);
                Assert.Contains("GaltaRia plugin loaded successfully", Load(withCredentials: false));
                // Set then Commit stores the folder, read back from the plug-in's own settings.
                Assert.Contains($"Library folder set to: {library}", Run($"Ten_FreeLibraryFolder Set \"{library}\" Ten_FreeLibraryFolder Commit"));
                Assert.Equal(library, GaltaRiaPlugIn.Instance.Settings.GetString("GaltaRia.LibraryFolderPath", null));

                // The opened floor fills the plan view, so the second point is not a click on the first block's label.
                Assert.Contains("Session Complete: 2 block(s) placed", Run($"Ten_FreeBlockOnSrf BlockFilePath \"{Path.Combine(library, "Block.3dm")}\" Scale 10 Rotation 0 Floor 5,5,0 15,5,0 Enter"));
                var placed = doc.Objects.OfType<InstanceObject>().Select(i => i.InstanceXform * Point3d.Origin).OrderBy(p => p.X).ToArray();
                Assert.Equal(2, placed.Length);
                // The placed origins, sorted by X, must be within 0.05 of the typed points.
                Assert.True(placed[0].DistanceTo(new Point3d(5, 5, 0)) < 0.05 && placed[1].DistanceTo(new Point3d(15, 5, 0)) < 0.05);
                Run("Ten_FreeLibraryFolder Clear Yes");
            }
            finally
            {
                // Replaces the opened floor.3dm with a new document before its folder is deleted.
                RhinoDoc.CreateDocument();
                Directory.Delete(library, true);
            }
        }

        [Fact]
        public void LicensedCommandRefusesWithoutItsLicence()
        {
            // With credentials but no reachable server, the licensed command prints the
            // unregistered message and how to get a licence.
            Load(withCredentials: true);
            var output = Run("Ten_BlockOnSrf");
            Assert.Contains("[BlockOnSurface] Product not registered.", output);
            Assert.Contains("Run Ten_ProductLicense to start a trial or enter a license key.", output);
        }

        [Fact]
        public void EachProductHasItsOwnStatusAndNoPanelIsRegisteredWithoutAValidLicence()
        {
            // All three products start NotRegistered, so neither panel is registered and the
            // tracking panel id stays empty.
            var output = Load(withCredentials: true);
            var plugin = GaltaRiaPlugIn.Instance;
            foreach (var product in new[] { "BBD", "BOS", "DOC" })
                Assert.Equal(LicenceStatus.NotRegistered, plugin.GetProductLicenseStatus(product));
            Assert.Contains("Block Builder panel not registered: BBD license is not valid", output);
            Assert.Contains("DocTracking panel not registered: DOC license is not valid", output);
            Assert.Equal(Guid.Empty, DocumentTrackingHost.PanelId);
        }

        [Fact]
        public void WithoutCredentialsLicensingIsOffAndEveryProductIsUnknown()
        {
            // Without credentials, About reports the hub as unconfigured, statuses are Unknown,
            // and a licensed command still refuses.
            Load(withCredentials: false);
            Assert.Contains("License Status: OK Hub ready (credentials not configured)", Run("Ten_About"));
            Assert.Equal(LicenceStatus.Unknown, GaltaRiaPlugIn.Instance.GetProductLicenseStatus("BBD"));
            Assert.Contains("Product not registered.", Run("Ten_BlockBuilder"));
        }
    }
}
