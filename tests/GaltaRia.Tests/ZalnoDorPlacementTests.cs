/*
 * Drives the block placement services against Rhino documents and checks what ends up in
 * doc.Objects. Each session test builds a new document, a square brep from PlacementFixture and a
 * line-curve definition. It then runs the session inside Typed, which feeds the command-line
 * tokens the session reads as hotkeys and points. PlaceOnBrep, NoHotkey and Pair supply the
 * delegates and pair records the sessions take. The other tests cover the brep ray hit, the
 * placement transform, library lookup by size token, the block data round-trip, the keyboard
 * adapter and the recent-files list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using ZalnoDor.Enhancements;
using ZalnoDor.Interaction;
using ZalnoDor.Services;
using Keys = System.Windows.Forms.Keys;
using static GaltaRia.Tests.CommandLine;

namespace GaltaRia.Tests
{
    // The stand-in's command line (typed tokens, the active document) is shared by the whole process.
    [Collection("Rhino command line")]
    public class ZalnoDorPlacementTests
    {
        /// <summary>
        /// Adds a definition holding one line along X from -halfLength to halfLength, with its base
        /// point at the origin, and looks it up by the index Add returns. A halfLength of 1.6
        /// therefore gives a block 3.2 wide.
        /// </summary>
        private static InstanceDefinition AddDefinition(RhinoDoc doc, string name, double halfLength = 1) =>
            doc.InstanceDefinitions[doc.InstanceDefinitions.Add(name, string.Empty, Point3d.Origin,
                new GeometryBase[] { new LineCurve(new Point3d(-halfLength, 0, 0), new Point3d(halfLength, 0, 0)) })];

        // The sessions' point getter: a ray hit on the brep, placed with the default transform.
        private static bool PlaceOnBrep(RhinoDoc d, Brep b, Func<InstanceDefinition> getDefinition, string prompt, out Transform t, out string error,
            BlockPlacementConfig config, Func<List<Transform>> previews) =>
            BlockPlacementSessionService.TryGetBlockPlacementOnBrep(d, b, getDefinition, prompt, out t, out error, config,
                () => previews(), () => false, BlockTransformService.BuildPlacementTransform);

        /// <summary>
        /// Ignores every key, so only the typed points drive the sessions that take it.
        /// </summary>
        private static void NoHotkey(Keys key, BlockPlacementConfig config, RhinoDoc d, List<Guid> ids, ref int count) { }

        /// <summary>
        /// Uses d as both definitions and passes a fixed 2,1,1 size, a null argument and identity
        /// transforms. The single and edit tests pass Vector3d.Unset and origin points for the axis
        /// and the ends.
        /// </summary>
        private static ZalnoDor.Core.PairDefinitionInfo Pair(InstanceDefinition d, string token, Vector3d axis, Point3d first, Point3d second) =>
            new ZalnoDor.Core.PairDefinitionInfo(d, d, token, axis, first, second, new Vector3d(2, 1, 1), null, Transform.Identity, Transform.Identity);

        [Fact]
        public void SingleSessionPlacesTheTypedPointWithTheHotkeyElevation()
        {
            var doc = RhinoDoc.New();
            var brep = PlacementFixture.Square(10);
            var definition = AddDefinition(doc, "Probe");
            var pair = Pair(definition, "2.0", Vector3d.Unset, Point3d.Origin, Point3d.Origin);

            // Key=W is typed before the point 5,5,0, and the empty lines then end the session. The
            // asserts expect W to raise the elevation to 0.05, both in the instance transform and
            // in the saved placement options.
            int placed = Typed("Key=W 5,5,0\n\n", () => BlockPlacementSessionService.RunSingleBlockPlacementSession(
                doc, brep, null, pair,
                PlaceOnBrep,
                (Keys key, BlockPlacementConfig config, RhinoDoc d, List<Guid> ids, ref int count) =>
                    BlockHotkeyService.HandleBasicHotkey(key, config, d, ids, ref count),
                BlockAttributeService.ApplyPlacementAttributes,
                BlockAttributeService.ApplyBlockDataToInstance,
                BlockAttributeService.ApplyBlockDataToDefinition));

            Assert.Equal(1, placed);
            var instance = Assert.Single(doc.Objects.OfType<InstanceObject>());
            Assert.Equal(new Point3d(5, 5, 0.05), instance.InstanceXform * Point3d.Origin);
            Assert.True(BlockAttributeService.TryGetPlacementOptions(doc, instance.Id, out _, out _, out _, out _, out double elevation, out _));
            Assert.Equal(0.05, elevation, 6);
            // No object named __GaltaRiaBlockPreview may remain, so the session has to remove its
            // preview objects before it returns.
            Assert.Empty(doc.Objects.Where(o => o.Attributes.Name == "__GaltaRiaBlockPreview"));
        }

        [Fact]
        public void MultiPairSessionPlacesTheBlockOfThePairChosenWithN()
        {
            var doc = RhinoDoc.New();
            var brep = PlacementFixture.Square(10);
            var first = AddDefinition(doc, "Pair1");
            var second = AddDefinition(doc, "Pair2");
            var pairs = new List<ZalnoDor.Core.PairDefinitionInfo>
            {
                Pair(first, "1.0", Vector3d.XAxis, new Point3d(1, 2, 0), new Point3d(3, 2, 0)),
                Pair(second, "2.0", Vector3d.XAxis, new Point3d(6, 2, 0), new Point3d(8, 2, 0))
            };

            // Key=N comes before the point, and the asserts expect the second pair's definition,
            // so N moves the session from the first pair to the second. NoHotkey, the
            // null-returning lookup and the empty callbacks keep the other paths out of the
            // result.
            int placed = Typed("Key=N 5,5,0\n\n", () => BlockPlacementSessionService.RunMultiPairPlacementSession(
                doc, brep, null, pairs,
                PlaceOnBrep,
                NoHotkey,
                BlockAttributeService.ApplyPlacementAttributes,
                BlockAttributeService.ApplyBlockDataToInstance,
                BlockAttributeService.ApplyBlockDataToDefinition,
                BlockPlacementUtilities.TryGetMirrorPlane,
                (d, token) => null,
                BlockPlacementUtilities.Instance.GetDefinitionBoundingBox,
                e => { },
                name => { }));

            Assert.Equal(1, placed);
            var instance = Assert.Single(doc.Objects.OfType<InstanceObject>());
            Assert.Same(second, instance.InstanceDefinition);
            // With no hotkey lift, the block origin lands exactly on the typed point.
            Assert.Equal(new Point3d(5, 5, 0), instance.InstanceXform * Point3d.Origin);
        }

        [Fact]
        public void EditSessionReplacesTheInstancesKeepingTheirPlacementAndAddsTheTypedOne()
        {
            var doc = RhinoDoc.New();
            var brep = PlacementFixture.Square(100);
            var definition = AddDefinition(doc, "Edited");
            var original = Transform.Translation(new Vector3d(2, 2, 0));
            var originalId = doc.Objects.AddInstanceObject(definition.Index, original);
            // The original sits at 2,2,0 with options 1.5, 1, 1, 30, 0, false. The asserts later
            // read 1.5 back as the X scale and 30 as the rotation of the replacement.
            BlockAttributeService.SavePlacementOptions(doc, originalId, 1.5, 1, 1, 30, 0, false);
            var pair = Pair(definition, "2.0", Vector3d.Unset, Point3d.Origin, Point3d.Origin);

            // One replaced instance plus one typed point gives the count of 2 asserted below.
            int placed = Typed("60,60,0\n\n", () => BlockPlacementSessionService.RunEditBlockPlacementSession(
                doc, brep, null, pair,
                PlaceOnBrep,
                NoHotkey,
                BlockAttributeService.ApplyPlacementAttributes,
                BlockAttributeService.ApplyBlockDataToInstance,
                BlockAttributeService.ApplyBlockDataToDefinition,
                new List<Transform> { original }, new List<Guid> { originalId }));

            Assert.Equal(2, placed);
            // The old id must be gone, so the session deletes the original and adds a new instance
            // rather than editing it in place.
            Assert.Null(doc.Objects.Find(originalId));
            var instances = doc.Objects.OfType<InstanceObject>().ToList();
            // The replacement enumerates before the typed instance and keeps the original
            // transform exactly.
            Assert.Equal(original, instances[0].InstanceXform);
            Assert.True(BlockAttributeService.TryGetPlacementOptions(doc, instances[0].Id, out double scaleX, out _, out _, out double rotation, out _, out _));
            Assert.Equal(1.5, scaleX, 6);
            Assert.Equal(30, rotation, 6);
            Assert.Equal(new Point3d(60, 60, 0), instances[1].InstanceXform * Point3d.Origin);
            // Only the two placed instances remain: no preview and no leftover original.
            Assert.Equal(2, doc.Objects.Count());
        }

        [Fact]
        public void RayHitOnBrepFacesTheViewerOnEitherSide()
        {
            var brep = PlacementFixture.Square(10);
            // Rays from 50 above and 50 below both hit the square at 2,3,0. The ray at x 20 passes
            // outside the square and misses.
            var fromAbove = BrepHitTest.RayShoot(new Ray3d(new Point3d(2, 3, 50), -Vector3d.ZAxis), brep);
            var fromBelow = BrepHitTest.RayShoot(new Ray3d(new Point3d(2, 3, -50), Vector3d.ZAxis), brep);
            var miss = BrepHitTest.RayShoot(new Ray3d(new Point3d(20, 3, 50), -Vector3d.ZAxis), brep);

            Assert.True(fromAbove.Success);
            Assert.Equal(0, fromAbove.Value.Point.DistanceTo(new Point3d(2, 3, 0)), 6);
            // The normal points back toward the ray origin, so the same face reports Z from above
            // and -Z from below.
            Assert.Equal(Vector3d.ZAxis, fromAbove.Value.Normal);
            Assert.Equal(0, fromAbove.Value.ComponentIndex.Index);
            Assert.Equal(-Vector3d.ZAxis, fromBelow.Value.Normal);
            Assert.False(miss.Success);
        }

        [Fact]
        public void PlacementTransformLiftsAlongTheFlippedNormalAndTurnsAboutIt()
        {
            // The asserts treat 90 as the turn about the normal, 2 as the lift along it and true
            // as flipping it. The origin goes to 3,4,2, or to 3,4,-2 with Z mapped to -Z when
            // flipped.
            var lifted = BlockTransformService.BuildPlacementTransformXY(new Point3d(3, 4, 0), Vector3d.ZAxis, 90, 1, 1, 1, 2, false, null);
            var flipped = BlockTransformService.BuildPlacementTransformXY(new Point3d(3, 4, 0), Vector3d.ZAxis, 0, 1, 1, 1, 2, true, null);

            Assert.Equal(0, (lifted * Point3d.Origin).DistanceTo(new Point3d(3, 4, 2)), 9);
            Assert.Equal(0, (flipped * Point3d.Origin).DistanceTo(new Point3d(3, 4, -2)), 9);
            Assert.Equal(0, (flipped * Vector3d.ZAxis - -Vector3d.ZAxis).Length, 9);
            // A 90 degree turn about Z leaves the image of X with no X or Z part, so it lies along
            // Y.
            var turnedX = lifted * Vector3d.XAxis;
            Assert.Equal(0, turnedX * Vector3d.XAxis, 9);
            Assert.Equal(0, turnedX * Vector3d.ZAxis, 9);
        }

        [Fact]
        public void SizeTokenFindsTheLibraryFileOnceAndCarriesItsBlockData()
        {
            var doc = RhinoDoc.New();
            // A unique folder under the temp path keeps runs apart, and it is deleted in finally.
            var library = Path.Combine(Path.GetTempPath(), "ZalnoLib" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(library);
            File.WriteAllText(Path.Combine(library, "Block_3.6.3dm"),
                "{\"objects\":[{\"geometry\":{\"type\":\"line\",\"from\":[0,0,0],\"to\":[3.6,0,0]}," +
                "\"attributes\":{\"userStrings\":{\"GaltaRia_BlockData\":\"1;Line~Orient~~0,0,0,3.6,0,0~\"}}}]}");
            var settings = LibrarySettings.Instance;
            var previous = settings.LibraryFolderPath;
            // LibrarySettings is a shared singleton, so the previous folder is put back in
            // finally.
            settings.LibraryFolderPath = library;
            try
            {
                // A size 3.68 wide maps to the token 3.6, per the assert below.
                var token = BlockPlacementUtilities.Instance.ComputeSizeToken(new Vector3d(3.68, 2, 1));
                var first = BlockDefinitionLoaderService.Instance.LoadBlockDefinitionFromLibrary(doc, token);
                // Loading twice must reuse the first definition, giving the same index with one
                // definition in the document, named from the folder name plus _3.6.
                var second = BlockDefinitionLoaderService.Instance.LoadBlockDefinitionFromLibrary(doc, token);

                Assert.Equal("3.6", token);
                Assert.Equal(Path.GetFileName(library) + "_3.6", first.Name);
                Assert.Equal(first.Index, second.Index);
                Assert.Equal(1, doc.InstanceDefinitions.Count);
                Assert.Equal("1;Line~Orient~~0,0,0,3.6,0,0~", BlockDataService.TryGetBlockDataFromDefinition(first));
                // An unknown token yields null unless a fallback definition is passed, in which
                // case that same object comes back.
                Assert.Null(BlockDefinitionLoaderService.Instance.LoadBlockDefinitionFromLibrary(doc, "9.9"));
                Assert.Same(first, BlockDefinitionLoaderService.Instance.LoadBlockDefinitionFromLibrary(doc, "9.9", first));

                // A pair of 3.2 and 4.0 wide blocks, averaged, asks the library for the 3.6 block.
                ZalnoDor.Core.BlockInstanceInfo Placed(double halfLength, double x)
                {
                    // Each call adds a new definition named W plus halfLength, places one instance
                    // at x,10,0, and wraps it with its bounding box and an empty string.
                    var id = doc.Objects.AddInstanceObject(AddDefinition(doc, "W" + halfLength, halfLength).Index, Transform.Translation(new Vector3d(x, 10, 0)));
                    var instance = (InstanceObject)doc.Objects.Find(id);
                    return new ZalnoDor.Core.BlockInstanceInfo(instance, instance.InstanceDefinition, new Point3d(x, 10, 0), instance.Geometry.GetBoundingBox(true), string.Empty);
                }
                string applied = null;
                // The two instances sit 4 apart along X, and the asserts expect X as the helper
                // axis, 3.6 as the pair's X size, and the callback to receive the pair's block
                // data.
                var pairs = BlockPlacementUtilities.BuildPairDefinitionsFromLibrary(doc, new[] { Placed(1.6, 10), Placed(2, 14) },
                    ZalnoDor.Core.BlockSelectionMode.Pair, ZalnoDor.Core.SizeOption.Average, (d, definition, data) => applied = data);
                var pair = Assert.Single(pairs);
                Assert.Same(first, pair.First);
                Assert.Equal("3.6", pair.SizeToken);
                Assert.Equal(Vector3d.XAxis, pair.HelperAxis);
                Assert.Equal(3.6, pair.PairSize.X, 9);
                Assert.Equal(pair.BlockData, applied);

                // Three blocks in a row in Multi mode: the middle one goes into one pair, not two.
                Assert.Single(BlockPlacementUtilities.BuildPairDefinitionsFromLibrary(doc, new[] { Placed(1.62, 10), Placed(2.01, 14), Placed(1.61, 18) },
                    ZalnoDor.Core.BlockSelectionMode.Multi, ZalnoDor.Core.SizeOption.Average, (d, definition, data) => { }));
            }
            finally
            {
                // Restored before the folder is deleted, so later tests see the earlier library
                // path.
                settings.LibraryFolderPath = previous;
                Directory.Delete(library, true);
            }
        }

        [Fact]
        public void BlockDataOnAnInstanceRoundTripsToItsNamedCurves()
        {
            var doc = RhinoDoc.New();
            var instanceId = doc.Objects.AddInstanceObject(AddDefinition(doc, "Data").Index, Transform.Identity);
            // The leading number matches the record count, fields are separated by ~, and records
            // by ;. The stored form is Base64 UTF-8 behind a BB64: prefix, which the test strips
            // before decoding.
            var raw = "2;Line~Orient~~0,0,0,4,0,0~;Circle~Block~Circles~1,1,0,0,0,1~2.5";
            var encoded = "BB64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));

            BlockAttributeService.ApplyBlockDataToInstance(doc, instanceId, encoded);
            var stored = BlockAttributeService.GetBlockDataFromInstance(doc, instanceId);
            var records = BlockDataGeometryService.DeserializeBlockDataRecords(
                Encoding.UTF8.GetString(Convert.FromBase64String(stored.Substring("BB64:".Length))));

            // The instance must keep the encoded string exactly, prefix included.
            Assert.Equal(encoded, stored);
            var block = BlockDataGeometryService.TryGetNamedCurve(records, "Block", false, "Circle");
            Assert.True(block.TryGetCircle(out Circle circle));
            // The Circle record's last field, 2.5, comes back as the radius.
            Assert.Equal(2.5, circle.Radius, 9);
            // The Orient line runs from 0,0,0 to 4,0,0, hence a joined length of 4.
            Assert.Equal(4, BlockDataGeometryService.TryGetAllNamedCurvesJoined(records, "Orient", true).GetLength(), 9);
        }
        [Fact]
        public void KeyboardAdapterRunsBindingsAndSkipsModifiedKeys()
        {
            var heard = new List<Keys>();
            int nextPair = 0;
            // The binding for N counts its runs in nextPair and returns true.
            HotkeyRegistry.Instance.Register(new HotkeyBinding(Keys.N, "Probe.Next", "next", () => ++nextPair > 0));
            try
            {
                using (var adapter = new CommandKeyboardAdapter(HotkeyRegistry.Instance, false, false))
                using (var gp = new GetPoint())
                {
                    adapter.HotkeyTriggered += (sender, key) => heard.Add(key);
                    adapter.SuppressEcho(new[] { Keys.Q, Keys.Z, Keys.N });
                    // The asserts expect Q as the only key heard and the N binding to run once.
                    // The Z typed after ControlKey is skipped as modified, and E is not monitored.
                    adapter.StartMonitoring(new[] { Keys.Q, Keys.Z, Keys.N });
                    Typed("Key=ControlKey Key=Z Key=Q Key=N Key=E\n", () => gp.Get());
                }
            }
            finally
            {
                // HotkeyRegistry.Instance is shared, so the probe binding is removed in finally.
                HotkeyRegistry.Instance.Unregister("Probe.Next");
            }

            Assert.Equal(Keys.Q, Assert.Single(heard));
            Assert.Equal(1, nextPair);
        }

        private sealed class ProbePlugIn : PlugIn { }

        [Fact]
        public void RecentFilesKeepNewestFirstWithinTheLimitAcrossSessions()
        {
            // A new plug-in's settings store and a random key keep this list apart from other
            // runs.
            var store = new ProbePlugIn().Settings;
            var key = "Probe.Recent." + Guid.NewGuid().ToString("N");
            var recent = new RecentFilesService(key, () => store, null, 2);
            recent.Add("a.3dm");
            recent.Add("b.3dm");
            // With a limit of 2, the list goes a, then b,a, then A.3DM,b, because A.3DM replaces
            // a.3dm regardless of case and moves to the front. Adding c.3dm then drops b.3dm.
            recent.Add("A.3DM");
            recent.Add("c.3dm");

            Assert.Equal(new[] { "c.3dm", "A.3DM" }, recent.Files);
            // A second service on the same key and store reads the same list, so each Add is
            // persisted.
            Assert.Equal(new[] { "c.3dm", "A.3DM" }, new RecentFilesService(key, () => store, null, 2).Files);
            recent.Remove("c.3dm");
            // After c.3dm is removed, only A.3DM is left, and index 1 past the end gives null.
            Assert.Equal("A.3DM", recent.GetByIndex(0));
            Assert.Null(recent.GetByIndex(1));
        }
    }
}
