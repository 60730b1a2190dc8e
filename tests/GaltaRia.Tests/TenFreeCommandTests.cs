/*
 * Runs the free library folder, orient and block-on-surface commands against a PlacementFixture.
 * The folder test scripts its command through RhinoApp.RunScript and follows each action into
 * LibrarySettings and the fixture's settings store; the other two feed their prompts through Typed
 * and call Execute directly.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using TenFree.Commands;
using Xunit;
using ZalnoDor.Services;
using static GaltaRia.Tests.CommandLine;

namespace GaltaRia.Tests
{
    // The stand-in's command line and the library settings are shared by the whole process.
    [Collection("Rhino command line")]
    public class TenFreeCommandTests
    {
        [Fact]
        public void LibraryFolderActionsAreKeptInThePlugInSettings()
        {
            using (var f = new PlacementFixture())
            {
                var settings = LibrarySettings.Instance;
                var other = f.Library + "_new";
                // Registered so the scripts below can run it by name.
                RhinoApp.AddCommand(new Ten_LibraryFolderCommand());
                try
                {
                    // Set then Commit finds the one file the fixture wrote.
                    Assert.Contains("Found 1 block file(s)", Run($"Ten_FreeLibraryFolder Set \"{f.Library}\" Ten_FreeLibraryFolder Commit"));
                    Assert.Equal(f.Library, settings.CommittedPath);
                    Assert.Equal(f.Library, f.Store.GetString("GaltaRia.LibraryFolderPath", null));

                    // A folder that does not exist yet: Yes creates it, and Status reports it as
                    // set but not committed; Revert then leaves the stored path at the committed
                    // one.
                    var output = Run($"Ten_FreeLibraryFolder Set \"{other}\" Yes Ten_FreeLibraryFolder Status Enter");
                    Assert.Contains("Created directory", output);
                    Assert.Contains("Uncommitted changes", output);
                    Assert.True(settings.HasUncommittedChanges);
                    Run("Ten_FreeLibraryFolder Revert");
                    Assert.Equal(f.Library, f.Store.GetString("GaltaRia.LibraryFolderPath", null));

                    // The list shows the block name, indented two spaces, without its extension.
                    Assert.Contains("  Block_3.6", Run("Ten_FreeLibraryFolder List"));
                    Run("Ten_FreeLibraryFolder Color 10,20,30");
                    Assert.Equal("10,20,30", f.Store.GetString("GaltaRia.OrientPreviewColor", null));

                    // Clear Yes empties the stored path and leaves nothing configured.
                    Run("Ten_FreeLibraryFolder Clear Yes");
                    Assert.False(settings.IsConfigured);
                    Assert.Equal(string.Empty, f.Store.GetString("GaltaRia.LibraryFolderPath", null));
                }
                finally
                {
                    // Removes the folder that Set with Yes created.
                    Directory.Delete(other, true);
                }
            }
        }

        [Fact]
        public void FreeOrientMultiModeStepsToTheNextPairOnN()
        {
            using (var f = new PlacementFixture())
            {
                // A 4.0 file so that both source sizes have a block.
                f.WriteBlock("Block_4.0.3dm", 4.0);
                // Two 3.65 sources and two 4.05 sources, each sitting on the surface z = y/2.
                var sources = string.Join(" ", f.AddSource(3.65, new Point3d(2, 2, 1)), f.AddSource(3.65, new Point3d(2, 5, 2.5)),
                    f.AddSource(4.05, new Point3d(14, 2, 1)), f.AddSource(4.05, new Point3d(14, 5, 2.5)));
                // Multi mode takes all four sources, then the surface; the first pair goes at
                // 5,12, and N moves to the next pair, placed at 12,12.
                var result = Typed($"Mode=Multi {sources}\nEnter\n{f.SurfaceId}\n5,12\nKey=N\n12,12\nEnter\n",
                    () => new Ten_FreeOrientCommand().Execute(f.Doc, default));

                Assert.Equal(Rhino.Commands.Result.Success, result);
                var placed = f.Placed;
                // Compares the last four characters of each name: the 3.6 block first, then the
                // 4.0 one.
                Assert.Equal(new[] { "_3.6", "_4.0" }, placed.Select(i => i.InstanceDefinition.Name.Substring(i.InstanceDefinition.Name.Length - 4)));
                Assert.All(placed, i => Assert.Equal(0, (i.InstanceXform * Vector3d.ZAxis - PlacementFixture.Normal).Length, 6));
            }
        }

        [Fact]
        public void FreeBlockOnSrfPlacesTheBlockWithTheTypedScaleAndRotation()
        {
            using (var f = new PlacementFixture())
            {
                // Scale 20 and rotation 90, placed at 5,5 with elevation 0.
                var result = Typed($"BlockFilePath \"{f.BlockFile}\" Scale 20 Rotation 90 Elevation 0 {f.SurfaceId}\n5,5\nEnter\n",
                    () => new Ten_FreeBlockOnSrfCommand().Execute(f.Doc, default));

                Assert.Equal(Rhino.Commands.Result.Success, result);
                var instance = Assert.Single(f.Instances);
                // With no elevation the origin lies exactly on the surface, (5,5,2.5), and +Z maps
                // to twice the unit normal because Scale 20 means a factor of 2.
                Assert.Equal(new Point3d(5, 5, 2.5), instance.InstanceXform * Point3d.Origin);
                Assert.Equal(0, (instance.InstanceXform * Vector3d.ZAxis - 2 * PlacementFixture.Normal).Length, 6);
                Assert.StartsWith("2.000000|2.000000|2.000000|90.000000|0.000000|", instance.Attributes.GetUserString("_ten_placement_options"));
                // Values are saved under this command's own keys.
                Assert.Equal("2", f.Store.GetString("BlockOnSurface.Ten_FreeBlockOnSrf.ScaleFactorX", null));
                Assert.Equal("90", f.Store.GetString("BlockOnSurface.Ten_FreeBlockOnSrf.Rotation", null));
            }
        }
    }
}
