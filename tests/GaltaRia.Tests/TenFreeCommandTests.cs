using System;
using System.IO;
using Rhino;
using Rhino.PlugIns;
using TenFree.Commands;
using Xunit;
using ZalnoDor.Services;

namespace GaltaRia.Tests
{
    // The stand-in's command line and the library settings are shared by the whole process.
    [Collection("Rhino command line")]
    public class TenFreeCommandTests
    {
        private sealed class SettingsPlugIn : PlugIn { }

        private static string Run(string script)
        {
            var saved = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { RhinoApp.RunScript(script, false); }
            finally { Console.SetOut(saved); }
            return output.ToString();
        }

        [Fact]
        public void LibraryFolderActionsAreKeptInThePlugInSettings()
        {
            var store = new SettingsPlugIn().Settings;
            LibrarySettings.SettingsProvider = () => store;
            var settings = LibrarySettings.Instance;
            var library = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TenLib" + Guid.NewGuid().ToString("N"))).FullName;
            var other = library + "_new";
            File.WriteAllText(Path.Combine(library, "Block_3.6.3dm"), "{\"objects\":[]}");
            RhinoApp.AddCommand(new Ten_LibraryFolderCommand());
            try
            {
                Assert.Contains("Found 1 block file(s)", Run($"Ten_FreeLibraryFolder Set \"{library}\" Ten_FreeLibraryFolder Commit"));
                Assert.Equal(library, settings.CommittedPath);
                Assert.Equal(library, store.GetString("GaltaRia.LibraryFolderPath", null));

                var output = Run($"Ten_FreeLibraryFolder Set \"{other}\" Yes Ten_FreeLibraryFolder Status Enter");
                Assert.Contains("Created directory", output);
                Assert.Contains("Uncommitted changes", output);
                Assert.True(Directory.Exists(other));
                Assert.True(settings.HasUncommittedChanges);
                Run("Ten_FreeLibraryFolder Revert");
                Assert.Equal(library, store.GetString("GaltaRia.LibraryFolderPath", null));

                Assert.Contains("  Block_3.6", Run("Ten_FreeLibraryFolder List"));
                Run("Ten_FreeLibraryFolder Color 10,20,30");
                Assert.Equal("10,20,30", store.GetString("GaltaRia.OrientPreviewColor", null));

                Run("Ten_FreeLibraryFolder Clear Yes");
                Assert.False(settings.IsConfigured);
                Assert.Equal(string.Empty, store.GetString("GaltaRia.LibraryFolderPath", null));
            }
            finally
            {
                Directory.Delete(library, true);
                Directory.Delete(other, true);
            }
        }
    }
}
