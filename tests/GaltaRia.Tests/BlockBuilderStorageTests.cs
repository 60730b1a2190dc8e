/*
 * Tests BlockSerializer and geometry chains together. A BuilderEntry with parent data and an
 * operation chain is saved into a named block definition, saved again under the same name, and
 * loaded back field by field, also under a culture with a decimal comma. A joined curve goes
 * through GeometryStorage, the block and GeometryReconstructor and must keep its length. Records
 * attached to an instance's user string are read back, or rejected with an error code. The second
 * test rebuilds a serialized chain into a brep and checks the errors ChainReconstructor reports
 * for a failing step, for a chain with no base points and for asking a brep chain for a curve.
 */
using System.Globalization;
using System.Linq;
using BlockBuilder;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace GaltaRia.Tests
{
    // The block data the panel saves and loads, and the operation chains it rebuilds geometry from.
    [Collection("Rhino command line")]
    public sealed class BlockBuilderStorageTests
    {
        /// <summary>
        /// A circle chain made planar and then mirrored in the world YZ plane; it is built afresh
        /// at each call, so the serialized text of two separate copies can be compared.
        /// </summary>
        static GeometryChain CircleChain() =>
            GeometryChain.FromCurve("Circle", new double[] { 3, 0, 0, 0, 0, 1 }, new double[] { 1 })
                .Then(OperationStep.Planar())
                .Then(OperationStep.Mirror(Plane.WorldYZ));

        [Fact]
        public void RecordsRoundTripThroughTheBlockAndTheInstanceDataComesFirst()
        {
            var doc = RhinoDoc.New();
            // 0.5 in ParentPoints and 1.25 in ParentParams need a decimal separator when written,
            // which the de-DE save below exercises.
            var entry = new BuilderEntry(BuilderEntryType.Surface, "Disc;1~a", "src", Point3d.Unset, System.Guid.Empty)
            {
                StoredType = "Planar",
                ParentType = "Circle",
                ParentPoints = new[] { 0.5, -2, 0, 0, 0, 1 },
                ParentParams = new[] { 1.25 },
                OperationChain = CircleChain()
            };
            // Value is the index of the block definition that was written.
            int index = BlockSerializer.TrySaveToBlock(doc, "B", new[] { entry }).Value;
            var placed = doc.Objects.AddInstanceObject(index, Transform.Identity);
            Assert.Equal(index, BlockSerializer.TrySaveToBlock(doc, "B", new[] { entry }).Value);   // saved again: replaced in place
            var instance = (InstanceObject)doc.Objects.Find(placed);
            Assert.NotNull(instance);

            // Single requires exactly one record back for the one entry saved.
            var loaded = BlockSerializer.LoadFromDefinition(doc, doc.InstanceDefinitions.Find("B", true), out _).Single();
            Assert.Equal(new[] { "Planar", "Surface", "Disc;1~a", "src", "Circle" },
                new[] { loaded.Type, loaded.EntryType, loaded.Name, loaded.SourceName, loaded.ParentType });
            Assert.Equal(entry.ParentPoints, loaded.ParentPoints);
            Assert.Equal(entry.ParentParams, loaded.ParentParams);
            // The two chains are separate objects, so they are compared by their serialized text.
            Assert.Equal(CircleChain().Serialize(), loaded.OperationChain.Serialize());

            // The culture is switched to de-DE for one save and load and restored in finally, so a
            // failing assert cannot leave later tests running with a decimal comma.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // a decimal comma
            try
            {
                BlockSerializer.TrySaveToBlock(doc, "C", new[] { entry });
                Assert.Equal(entry.ParentPoints, BlockSerializer.LoadFromDefinition(doc, doc.InstanceDefinitions.Find("C", true), out _).Single().ParentPoints);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var joined = new PolyCurve();   // a circle and a line: rational once converted, with a double knot at the joint
            joined.Append(new ArcCurve(new Circle(Plane.WorldXY, 2)));
            joined.Append(new LineCurve(new Point3d(2, 0, 0), new Point3d(4, 0, 0)));
            var curveEntry = new BuilderEntry(BuilderEntryType.Curve, "Joined", "src", Point3d.Unset, System.Guid.Empty);
            GeometryStorage.StoreCurveGeometry(curveEntry, joined);
            BlockSerializer.TrySaveToBlock(doc, "D", new[] { curveEntry });
            var curveRecord = BlockSerializer.LoadFromDefinition(doc, doc.InstanceDefinitions.Find("D", true), out _).Single();
            // The rebuilt length must match the original to three decimal places.
            Assert.Equal(joined.GetLength(), GeometryReconstructor.ReconstructCurve(curveRecord.Type, curveRecord.Points, curveRecord.Params).GetLength(), 3);

            // A record serialized for attaching goes straight onto the instance under _bb_data,
            // and TryLoadFromInstance reads it from there.
            instance.Attributes.SetUserString("_bb_data", BlockSerializer.SerializeRecordsForAttach(new[] { new GeometryRecord { Type = "Point", Name = "P" } }));
            Assert.Equal("P", BlockSerializer.TryLoadFromInstance(doc, instance).Value.Single().Name);

            // The BB64 prefix is kept but the rest is not valid base64, so the load returns a
            // failed result with BB_SERIAL_FAIL instead of throwing.
            instance.Attributes.SetUserString("_bb_data", "BB64:not base64!");
            var bad = BlockSerializer.TryLoadFromInstance(doc, instance);
            Assert.False(bad.Success);
            Assert.Equal("BB_SERIAL_FAIL", bad.ErrorCode);
        }

        [Fact]
        public void ChainRebuildsItsGeometryAndNamesTheStepThatFails()
        {
            var chain = GeometryChain.Deserialize(CircleChain().Serialize());
            var brep = ChainReconstructor.TryGetBrep(chain).Value;
            var box = brep.GetBoundingBox(true);
            // The box checked runs x -4 to -2 and y -1 to 1: a radius 1 disc about (3,0,0) spans x
            // 2 to 4, and the YZ mirror moves it to the negative side.
            Assert.True(box.Min.DistanceTo(new Point3d(-4, -1, 0)) < 1e-6 && box.Max.DistanceTo(new Point3d(-2, 1, 0)) < 1e-6);

            // Loft with null arguments, appended after Planar and Mirror, returns null; the
            // failure is reported at index 2 with the step's name in the message.
            var failing = ChainReconstructor.TryReconstruct(chain.Extend(OperationStep.Create("Loft", null)));
            Assert.False(failing.Success);
            Assert.Equal(2, failing.FailedOperationIndex);
            Assert.Equal("Operation 'Loft' returned null.", failing.Error);

            // A curve chain built with null points yields this error from TryGetCurve instead of a
            // curve.
            Assert.Equal("Chain has no base curve points.",
                ChainReconstructor.TryGetCurve(GeometryChain.FromCurve("Line", null)).Error);
            // The circle chain ends in a brep, so asking it for a curve fails; only the start of
            // the message is fixed.
            Assert.StartsWith("Reconstructed geometry is not a Curve", ChainReconstructor.TryGetCurve(chain).Error);
        }
    }
}
