/*
 * Runs the block-placement commands end to end on a test document and checks the instances they
 * leave behind. PlacementFixture builds the document with a planar surface rising along y. It
 * points LibrarySettings at its own settings store and a temporary library folder, and writes a
 * block file there; AddSource adds source block instances to pick. Each command test feeds its
 * picks and options through Typed, then reads the instance transforms, user strings and stored
 * settings. The last three tests call the pairing, mirror and placement-transform services
 * directly with fixed points.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BlockOnSurface;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;
using ZalnoDor.Services;
using RhinoResult = Rhino.Commands.Result;
using static GaltaRia.Tests.CommandLine;

namespace GaltaRia.Tests
{
    // A document with a tilted planar surface, a plug-in settings store and a library folder of stand-in block files.
    internal sealed class PlacementFixture : IDisposable
    {
        /// <summary>
        /// A bare plug-in, used only so that its Settings give the fixture its own
        /// PersistentSettings store.
        /// </summary>
        private sealed class SettingsPlugIn : PlugIn { }

        // The surface z = y/2; its normal leans back from +Z.
        public static readonly Vector3d Normal = new Vector3d(0, -1, 2) / Math.Sqrt(5);
        /// <summary>
        /// The block data every written file carries; WriteBlock stores it in the file's JSON under
        /// a user string as BB64: followed by its UTF-8 bytes in base64.
        /// </summary>
        public const string BlockData = "1;Line~Orient Block on surface~~0,0,0,3.6,0,0~";

        public readonly RhinoDoc Doc = RhinoDoc.New();
        public readonly PersistentSettings Store = new SettingsPlugIn().Settings;
        /// <summary>
        /// Each fixture gets a new folder under the temp path, named with a new GUID, so fixtures
        /// never share library files; Dispose deletes it.
        /// </summary>
        public readonly string Library = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BosLib" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly Guid SurfaceId;
        public readonly string BlockFile;

        public PlacementFixture()
        {
            // LibrarySettings is pointed at the fixture's Store before the library folder is set
            // on it.
            LibrarySettings.SettingsProvider = () => Store;
            LibrarySettings.Instance.LibraryFolderPath = Library;
            // The corners (0,0,0), (20,0,0), (20,20,10) and (0,20,10) lie on the plane z = y/2, so
            // a pick at (x, y) lands at height y/2, as with (5,5,2.5), (12,12,6) and (10,10,5) in
            // the tests.
            SurfaceId = Doc.Objects.AddBrep(Brep.CreatePlanarBreps(new PolylineCurve(new[]
            {
                new Point3d(0, 0, 0), new Point3d(20, 0, 0), new Point3d(20, 20, 10), new Point3d(0, 20, 10), new Point3d(0, 0, 0)
            }))[0]);
            // The library starts with one file: a block 3.6 long named Block_3.6.
            BlockFile = WriteBlock("Block_3.6.3dm", 3.6);
        }

        // A flat size x size square face on the world XY plane, corner at the origin.
        public static Brep Square(double size) => Brep.CreatePlanarBreps(new PolylineCurve(new[]
        {
            new Point3d(0, 0, 0), new Point3d(size, 0, 0), new Point3d(size, size, 0), new Point3d(0, size, 0), new Point3d(0, 0, 0)
        }))[0];

        public string WriteBlock(string fileName, double length)
        {
            var path = Path.Combine(Library, fileName);
            var data = "BB64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(BlockData));
            // Invariant formatting writes the length with a decimal point under any culture; the
            // outline is a rectangle of that length by 1.
            File.WriteAllText(path, FormattableString.Invariant(
                $"{{\"objects\":[{{\"geometry\":{{\"type\":\"polyline\",\"points\":[[0,0,0],[{length},0,0],[{length},1,0],[0,1,0],[0,0,0]]}},\"attributes\":{{\"userStrings\":{{\"GaltaRia_BlockData\":\"{data}\"}}}}}}]}}"));
            return path;
        }


        // An instance of a length x 1 source block (size token: the length rounded down to 0.1) at the given point.
        public Guid AddSource(double length, Point3d at)
        {
            var name = "Src" + length;
            // Sources of one length share a definition found by name, so only a new length adds a
            // definition.
            int index = Doc.InstanceDefinitions.Find(name, true)?.Index ?? Doc.InstanceDefinitions.Add(name, string.Empty, Point3d.Origin,
                new GeometryBase[] { new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(length, 0, 0), new Point3d(length, 1, 0), new Point3d(0, 0, 0) }) });
            // The instance is translated so that its origin sits at 'at'.
            return Doc.Objects.AddInstanceObject(index, Transform.Translation(at - Point3d.Origin));
        }

        /// <summary>
        /// All instances except the sources, whose definition names start with Src, which leaves
        /// what the commands added.
        /// </summary>
        public InstanceObject[] Placed => Instances.Where(i => !i.InstanceDefinition.Name.StartsWith("Src")).ToArray();

        public InstanceObject[] Instances => Doc.Objects.OfType<InstanceObject>().ToArray();

        /// <summary>
        /// Clears the library folder setting, then deletes the folder with its files.
        /// </summary>
        public void Dispose()
        {
            LibrarySettings.Instance.LibraryFolderPath = string.Empty;
            Directory.Delete(Library, true);
        }
    }

    /// <summary>
    /// Both command-test classes share this xUnit collection, so their tests run one at a time and
    /// never overlap on the shared LibrarySettings and command line.
    /// </summary>
    [Collection("Rhino command line")]
    public class BlockOnSurfaceCommandTests
    {
        [Fact]
        public void BlockOnSrfPlacesTheFileBlockOnTheSurfaceAlongItsNormal()
        {
            using (var f = new PlacementFixture())
            {
                // Options and the surface go on the first line, then Key=W with a pick at 5,5,
                // then Enter to finish.
                var result = Typed($"BlockFilePath \"{f.BlockFile}\" Scale 10 Rotation 0 Elevation 0 {f.SurfaceId}\nKey=W 5,5\nEnter\n",
                    () => new Ten_BlockOnSrfCommand().Execute(f.Doc, default));

                Assert.Equal(RhinoResult.Success, result);
                var instance = Assert.Single(f.Instances);
                var xform = instance.InstanceXform;
                // The pick (5,5) lies at z 2.5 on the surface, and the instance origin stands 0.05
                // further along the normal, the same 0.05 recorded as the elevation below.
                Assert.Equal(0, (xform * Point3d.Origin - (new Point3d(5, 5, 2.5) + PlacementFixture.Normal * 0.05)).Length, 6);
                Assert.Equal(0, (xform * Vector3d.ZAxis - PlacementFixture.Normal).Length, 6);
                // The placement options begin with three 1 values, a 0 and the 0.05 elevation,
                // each written with six decimals.
                Assert.StartsWith("1.000000|1.000000|1.000000|0.000000|0.050000|", instance.Attributes.GetUserString("_ten_placement_options"));
                Assert.Contains("~Orient~", Encoding.UTF8.GetString(Convert.FromBase64String(instance.Attributes.GetUserString("_bb_data").Substring(5))));
                // The elevation is also kept in the plug-in store under the command's key.
                Assert.Equal("0.05", f.Store.GetString("BlockOnSurface.Ten_BlockOnSrf.Elevation", null));
                Assert.StartsWith(f.BlockFile, f.Store.GetString("GaltaRia.BlockOnSrf.RecentFiles", null));
            }
        }

        [Fact]
        public void EditBlockOnSrfMovesThePickedInstance()
        {
            using (var f = new PlacementFixture())
            {
                // The source sits at the surface point above (5,5).
                var original = f.AddSource(3.65, new Point3d(5, 5, 2.5));

                // Picks the original and ends the selection, then picks the surface, then the
                // points 5,5 and 12,12, then Enter.
                var result = Typed($"{original}\nEnter\n{f.SurfaceId}\n5,5\n12,12\nEnter\n",
                    () => new Ten_EditBlockOnSrfCommand().Execute(f.Doc, default));

                Assert.Equal(RhinoResult.Success, result);
                var moved = Assert.Single(f.Instances);
                // The original id no longer resolves and only one instance remains, so the edit
                // replaced the picked instance rather than adding one.
                Assert.Null(f.Doc.Objects.Find(original));
                Assert.Equal(new Point3d(12, 12, 6), moved.InstanceXform * Point3d.Origin);
                Assert.Equal(0, (moved.InstanceXform * Vector3d.ZAxis - PlacementFixture.Normal).Length, 6);

                // An instance placed flipped: a block added in its edit session stands flipped too.
                BlockAttributeService.SavePlacementOptions(f.Doc, moved.Id, 1, 1, 1, 0, 0, true);
                f.Doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(f.Doc.Objects.Find(f.SurfaceId).Geometry.GetBoundingBox(true));   // 3,15 lies off the label
                Typed($"{moved.Id}\nEnter\n{f.SurfaceId}\n3,15\nEnter\n", () => new Ten_EditBlockOnSrfCommand().Execute(f.Doc, default));
                var added = f.Instances.Single(i => (i.InstanceXform * Point3d.Origin).DistanceTo(new Point3d(3, 15, 7.5)) < 0.05);   // the click is taken at a pixel
                // Its Z axis is the reverse of the surface normal, matching the flipped flag saved
                // on the instance that was edited.
                Assert.Equal(0, (added.InstanceXform * Vector3d.ZAxis + PlacementFixture.Normal).Length, 6);
            }
        }

        [Fact]
        public void OrientOnSrfPairModeAddsTheMirroredCopyOnM()
        {
            using (var f = new PlacementFixture())
            {
                Point3d a = new Point3d(5, 2, 2), b = new Point3d(15, 2, 2);
                // Mode=Two takes the two sources, the surface follows, Key=M is pressed before the
                // placement point 10,10, and Enter ends the command.
                var result = Typed($"Mode=Two {f.AddSource(3.65, a)} {f.AddSource(3.65, b)}\n{f.SurfaceId}\nKey=M\n10,10\nEnter\n",
                    () => new Ten_OrientOnSrfCommand().Execute(f.Doc, default));

                Assert.Equal(RhinoResult.Success, result);
                var placed = f.Placed;
                Assert.Equal(2, placed.Length);
                // Both placed instances use a definition ending in _3.6, the size token of the
                // 3.65 sources.
                Assert.All(placed, i => Assert.EndsWith("_3.6", i.InstanceDefinition.Name));
                var plane = BlockPlacementUtilities.TryGetMirrorPlane((Brep)f.Doc.Objects.Find(f.SurfaceId).Geometry, a, b).Value;
                // A mirror reverses orientation, so the sign of the determinant tells the mirrored
                // copy apart from the block.
                var block = placed.Single(i => i.InstanceXform.Determinant > 0).InstanceXform;
                var mirrored = placed.Single(i => i.InstanceXform.Determinant < 0).InstanceXform;
                // (10,10) lies at z 5 on the surface.
                Assert.Equal(new Point3d(10, 10, 5), block * Point3d.Origin);
                // The mirrored copy equals the block followed by the mirror in the plane computed
                // from the two sources, checked at one sample point.
                Assert.Equal(0, ((Transform.Mirror(plane) * block) * new Point3d(1, 2, 3) - mirrored * new Point3d(1, 2, 3)).Length, 6);
            }
        }

        [Fact]
        public void BlockOnSrfRefusesABlockFileThatIsGone()
        {
            using (var f = new PlacementFixture())
            {
                // The remembered block file path points into the library at a file that was never
                // written.
                f.Store.SetString("BlockOnSurface.Ten_BlockOnSrf.BlockFilePath", Path.Combine(f.Library, "Gone.3dm"));
                var result = Typed($"{f.SurfaceId}\n", () => new Ten_BlockOnSrfCommand().Execute(f.Doc, default));

                Assert.Equal(RhinoResult.Failure, result);
                Assert.Empty(f.Instances);
            }
        }

        [Fact]
        public void OrientOnSrfRefusesWithoutALibraryFolder()
        {
            using (var f = new PlacementFixture())
            {
                // Clears the folder the fixture set; the source instance is still added, so the
                // check counts Placed rather than Instances.
                LibrarySettings.Instance.LibraryFolderPath = string.Empty;
                var result = Typed($"{f.AddSource(3.65, new Point3d(5, 2, 1))}\n{f.SurfaceId}\n5,5\nEnter\n",
                    () => new Ten_OrientOnSrfCommand().Execute(f.Doc, default));

                Assert.Equal(RhinoResult.Failure, result);
                Assert.Empty(f.Placed);
            }
        }

        [Fact]
        public void PairSizeTokenFindsItsLibraryFileByName()
        {
            using (var f = new PlacementFixture())
            {
                f.WriteBlock("B_4.0x1x0.3dm", 4.0);
                // Two sources, 3.65 and 4.05 long and 3 apart in y, each described with its length
                // as its size in x.
                var blocks = new[] { 3.65, 4.05 }.Select((length, i) =>
                {
                    var instance = (InstanceObject)f.Doc.Objects.Find(f.AddSource(length, new Point3d(2, 2 + 3 * i, 1)));
                    return new BlockInstanceInfo(instance, instance.InstanceDefinition, instance.InstanceXform * Point3d.Origin,
                        BoundingBox.Empty, string.Empty, new Vector3d(length, 1, 1));
                }).ToList();
                var pairing = BlockPairingService.Instance;

                // Big gives token 4.0, from the 4.05 block, and finds the file B_4.0x1x0 written
                // above by its name; Small gives the fixture's Block_3.6, matching the 3.65
                // block's token.
                var big = Assert.Single(pairing.BuildPairDefinitions(f.Doc, blocks, PlacementMode.Pair, ZalnoDor.Core.SizeOption.Big));
                var small = Assert.Single(pairing.BuildPairDefinitions(f.Doc, blocks, PlacementMode.Pair, ZalnoDor.Core.SizeOption.Small));
                Assert.Equal("4.0", big.SizeToken);
                Assert.Equal("B_4.0x1x0", big.First.Name);
                Assert.Equal("Block_3.6", small.First.Name);
                Assert.Empty(pairing.BuildPairDefinitions(f.Doc, blocks, PlacementMode.Pair, ZalnoDor.Core.SizeOption.Average));
            }
        }

        [Fact]
        public void MirrorPlaneStandsNormalToThePairAxisAtItsMidpoint()
        {
            var flat = PlacementFixture.Square(20);
            // On a flat 20 by 20 square, the pair (5,5,0) and (15,5,0) runs along X, so the plane
            // lies at their midpoint (10,5,0).
            var plane = BlockPairingService.Instance.ComputeMirrorPlane(flat, new Point3d(5, 5, 0), new Point3d(15, 5, 0)).Value;

            Assert.Equal(new Point3d(10, 5, 0), plane.Origin);
            // The dot product of the normal with X has size 1, so the normal points along X one
            // way or the other.
            Assert.Equal(0, Math.Abs(plane.ZAxis * Vector3d.XAxis) - 1, 9);
            // With an identity placement, the mirror transform sends the first pair point onto the
            // second.
            Assert.Equal(new Point3d(15, 5, 0), PlacementTransformService.Instance.ComputeMirrorTransform(plane, Transform.Identity) * new Point3d(5, 5, 0));

            var mirrors = PlacementStrategies.CreateWithMirror();   // one mirror wrapper for each mode, each found by its name
            Assert.Equal(new[] { PlacementMode.Single, PlacementMode.Pair, PlacementMode.Multi }, mirrors.GetAll().Select(s => s.Mode).ToArray());
            Assert.Equal(PlacementMode.Pair, mirrors.GetStrategy("MirrorPair").Mode);
        }

        [Fact]
        public void PlacementTransformStandsTheBlockOnTheNormalTurnedAboutIt()
        {
            var service = PlacementTransformService.Instance;
            // Placed at (1,2,3) on a normal along X, turned 90 degrees, scaled by 2, elevation
            // 0.5, with the boolean set; the second transform differs only in having a rotation of
            // 0.
            var xform = service.BuildPlacementTransform(new Point3d(1, 2, 3), Vector3d.XAxis, 90, 2, 0.5, true, Vector3d.Unset);
            var straight = service.BuildPlacementTransform(new Point3d(1, 2, 3), Vector3d.XAxis, 0, 2, 0.5, true, Vector3d.Unset);

            // The origin lands 0.5 from (1,2,3) along -X, and Z becomes -2X: with these arguments
            // the block stands against the normal at twice its size.
            Assert.Equal(new Point3d(0.5, 2, 3), xform * Point3d.Origin);
            Assert.Equal(-2 * Vector3d.XAxis, xform * Vector3d.ZAxis);
            // A 90 degree turn about the normal sends the X axis to where the unturned transform
            // sends Y.
            Assert.Equal(0, (xform * Vector3d.XAxis - straight * Vector3d.YAxis).Length, 9);
        }
    }
}
