/*
 * Each fact starts from a fresh active document and a newly opened panel, made by the field
 * initializer and the constructor, and Dispose closes the panel, empties standard input and
 * replaces the document again. Click puts the typed answers on standard input before it performs
 * the click, so the prompts the handler raises read them in order. Status, Nodes and Geometry then
 * read the label, the tree and the document back. Because the class shares the "Rhino command
 * line" collection, xUnit never runs it at the same time as the storage tests, which use the same
 * static console input and active document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BlockBuilder;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace GaltaRia.Tests
{
    // The Block Builder panel, registered and opened through Panels as the plug-in and Ten_BlockBuilder do,
    // in a real window; its menus, buttons and hotkeys are driven, and their prompts answered on the command line.
    [Collection("Rhino command line")]
    public sealed class BlockBuilderPanelTests : IDisposable
    {
        /// <summary>
        /// An empty plug-in, needed only as the owner passed to Panels.RegisterPanel.
        /// </summary>
        sealed class Host : PlugIn { }

        /// <summary>
        /// RhinoDoc.New also makes this the active document, so everything the panel adds during a
        /// test lands here.
        /// </summary>
        readonly RhinoDoc _doc = RhinoDoc.New();
        readonly BlockBuilderPanel _panel;
        readonly TreeView _tree;

        public BlockBuilderPanelTests()
        {
            Panels.RegisterPanel(new Host(), typeof(BlockBuilderPanel), "Block Builder", SystemIcons.Application);
            Panels.OpenPanel(BlockBuilderPanel.PanelId);
            // Searches the direct children of every open form and takes the last panel found if
            // more than one form holds one.
            _panel = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<BlockBuilderPanel>()).Last();
            // Controls searches nested children too, and Single fails the test unless the panel
            // holds exactly one tree view.
            _tree = Controls(_panel).OfType<TreeView>().Single();
        }

        public void Dispose()
        {
            Panels.ClosePanel(BlockBuilderPanel.PanelId);
            // Leaves standard input empty, so no leftover answers reach the next test's prompts.
            Console.SetIn(new StringReader(""));
            RhinoDoc.New();
        }

        /// <summary>
        /// Yields every descendant depth first, each control before its own children.
        /// </summary>
        static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        // Clicks a menu item (or else a button) of the panel, with the typed answers to its prompts.
        void Click(string text, string answers = "")
        {
            Console.SetIn(new StringReader(answers));
            // Only the first level of each top menu's drop-down is searched. A menu item wins over
            // a button with the same text, and if neither matches, Single throws.
            var item = _panel.Controls.OfType<MenuStrip>().Single().Items.Cast<ToolStripMenuItem>()
                .SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).FirstOrDefault(i => i.Text == text);
            if (item != null) item.PerformClick();
            else Controls(_panel).OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// Only labels placed directly on the panel are searched, and there must be exactly one.
        /// </summary>
        string Status => _panel.Controls.OfType<Label>().Single().Text;
        /// <summary>
        /// In these tests category 0 holds points, 1 curves and 2 surfaces.
        /// </summary>
        string[] Nodes(int category) => _tree.Nodes[category].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        /// <summary>
        /// Keeps the document's order, filtered to the requested geometry type.
        /// </summary>
        List<T> Geometry<T>() where T : GeometryBase => _doc.Objects.Select(o => o.Geometry).OfType<T>().ToList();

        static void Near(Point3d expected, Point3d actual, double tolerance = 1e-9) =>
            Assert.True(expected.DistanceTo(actual) <= tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void CurvesAndPointsAreAddedFromTypedAnswers()
        {
            Click("Add Point", "5,5,0");
            // Answers are space-separated tokens: a center, then the radius 3.
            Click("Add Circle", "1,2,0 3");
            Click("Add Rectangle", "4,3,0 1,1,0");
            Console.SetIn(new StringReader("0,0,0 0,4,0"));
            // A hotkey goes through no Click, so its answers are put on standard input by hand
            // just before.
            Assert.True(BlockBuilderHotkeys.ProcessKey(Keys.Control | Keys.Shift | Keys.L));   // the Add Line hotkey
            // Enter ends the polyline after its three points.
            Click("Add Polyline", "0,0,0 1,0,0 1,1,0 Enter");
            Click("Add Circle", "Escape");
            Assert.Equal("Circle creation cancelled.", Status);

            Assert.Equal(new[] { "Point 1 (5.000, 5.000, 0.000)" }, Nodes(0));
            // Curves are numbered in their own series, so the first curve is 1 even though a point
            // came before it.
            Assert.Equal(new[] { "Circle 1", "Rectangle 2", "Line 3", "Polyline 4" }, Nodes(1));
            var curves = Geometry<Curve>();
            Assert.Equal(4, curves.Count);
            Assert.True(curves[0].TryGetCircle(out var circle));
            Near(new Point3d(1, 2, 0), circle.Center, 1e-6);
            Assert.Equal(3, circle.Radius, 6);
            // Corners typed as (4,3) then (1,1) still give a box from (1,1) to (4,3).
            var box = curves[1].GetBoundingBox(true);
            Near(new Point3d(1, 1, 0), box.Min);
            Near(new Point3d(4, 3, 0), box.Max);
            // The line runs from (0,0,0) to (0,4,0), so its length is 4.
            Assert.Equal(4, curves[2].GetLength(), 9);
            Assert.Equal(3, ((NurbsCurve)curves[3]).Points.Count);

            // The answer is the text of an existing object's id. The new entry continues the curve
            // numbering to 5 and adds one more curve to the document.
            Click("Add Curve", _doc.Objects.First().Id.ToString());
            Assert.Equal("Curve 5", Nodes(1).Last());
            Assert.Equal(5, Geometry<Curve>().Count);
        }

        [Fact]
        public void SurfacesAreMadeFromCurveEntries()
        {
            Click("Add Rectangle", "0,0,0 2,1,0");
            Click("Planar from Curve");
            Click("Deselect All");
            Click("Add Line", "1,0,0 1,0,2");
            // After Deselect All only the newly added line is used, and an open line makes no
            // planar surface, so the line is counted as skipped.
            Click("Planar from Curve");
            Assert.Equal("Created 0 planar surface(s) from 1 curve(s) (1 skipped)", Status);
            Click("Revolve around Z");
            Click("Cap Openings");

            // Surfaces have their own number series, and each names its source entry after the
            // arrow.
            Assert.Equal(new[] { "Planar 1 <- Rectangle 1", "Revolve 2 <- Line 2", "Cap 3 <- Revolve 2" }, Nodes(2));
            var breps = Geometry<Brep>();
            Assert.Equal(3, breps.Count);
            Assert.Equal(1, breps[0].Faces.Count);
            Near(new Point3d(2, 1, 0), breps[0].GetBoundingBox(true).Max);
            // Revolving the line at x=1 from z=0 to z=2 around Z gives a cylinder of radius 1,
            // whose box tops out at (1,1,2).
            Near(new Point3d(1, 1, 2), breps[1].GetBoundingBox(true).Max, 1e-3);
            // The capped cylinder has its side face plus the two caps.
            Assert.Equal(3, breps[2].Faces.Count);
        }

        [Fact]
        public void MirrorAndPolarArrayAddTransformedCopies()
        {
            Click("Add Line", "1,0,0 2,0,0");
            Click("Mirror YZ");
            Click("Deselect All");
            Click("Add Point", "0,3,0");
            Click("Mirror ZX");
            Click("Array Polar", "4");

            Assert.Equal("Mirror 2", Nodes(1)[1]);
            var mirrored = (LineCurve)Geometry<Curve>()[1];
            // Mirror YZ negates x, so (1,0,0)-(2,0,0) becomes (-1,0,0)-(-2,0,0).
            Near(new Point3d(-1, 0, 0), mirrored.Line.From);
            Near(new Point3d(-2, 0, 0), mirrored.Line.To);
            // Mirror ZX negates y: (0,3,0) becomes (0,-3,0).
            Assert.Equal(new[] { "Point 1 (0.000, 3.000, 0.000)", "Mirror Point 2 (0.000, -3.000, 0.000)" }, Nodes(0).Take(2));
            // A count of 4 includes the original, so each of the two points gets 3 copies at 90°
            // steps, 6 in all. One of them lands at (3,0,0).
            Assert.Equal("Created 6 polar array copies from 2 source(s)", Status);
            Assert.Equal(6, Nodes(0).Count(n => n.StartsWith("ArrayPolar Point")));
            Assert.Contains(Geometry<Rhino.Geometry.Point>(), p => p.Location.DistanceTo(new Point3d(3, 0, 0)) < 1e-9);
        }

        [Fact]
        public void UndoTakesBackAddsAndRestoresDeletedEntries()
        {
            Click("Undo");
            Assert.Equal("Nothing to undo.", Status);
            Click("Add Circle", "0,0,0 1");
            Click("Undo");
            Assert.Equal("Undone: Circle 1", Status);
            Assert.Empty(Nodes(1));
            Assert.Empty(_doc.Objects);

            Click("Add Line", "0,0,0 3,0,0");
            // The line just added is the one selected, so it is the entry deleted.
            Click("Delete Selected");
            Assert.Empty(Nodes(1));
            Click("Undo");
            Assert.Equal(new[] { "Line 2" }, Nodes(1));
            // Undoing the delete brings back exactly one line object, not two.
            Assert.Single(Geometry<LineCurve>());   // the deleted entry's geometry went with it and came back once

            Click("Clear All");
            Assert.Empty(_doc.Objects);
            Assert.True(BlockBuilderHotkeys.ProcessKey(Keys.Control | Keys.Z));
            // Ctrl+Z undoes Clear All, bringing back the one remaining entry.
            Assert.Equal("Restored 1 entries.", Status);
        }

        [Fact]
        public void SavedBlockLoadsBackAndTakesAttachedData()
        {
            Click("Add Rectangle", "0,0,0 2,1,0");
            Click("Planar from Curve");
            // Saving names the definition after the entry, as Rectangle 1, and places one instance
            // of it.
            Click("Save...");

            var definition = _doc.InstanceDefinitions.Find("Rectangle 1", true);
            // The definition's one object carries the block data as a user string that starts with
            // BB64:.
            Assert.StartsWith("BB64:", definition.GetObjects().Single().Attributes.GetUserString("_bb_data"));
            var instance = _doc.Objects.OfType<InstanceObject>().Single();
            Assert.Same(definition, instance.InstanceDefinition);

            // Load reads from the selected instance.
            instance.Select(true);
            Click("Load...");
            Assert.Equal("Loaded 2 items from 'Rectangle 1' (with history).", Status);
            Assert.Equal(new[] { "Rectangle 1" }, Nodes(1));
            Assert.Equal(new[] { "Planar 1 <- Rectangle 1" }, Nodes(2));
            Near(new Point3d(2, 1, 0), Geometry<Brep>().Last().GetBoundingBox(true).Max);

            Click("Attach");
            Assert.StartsWith("BB64:", instance.Attributes.GetUserString("_bb_data"));
            Click("UnAttach");
            Assert.Null(instance.Attributes.GetUserString("_bb_data"));
            // UnAttach removes the data from both the instance and the definition's object.
            Assert.Null(definition.GetObjects().Single().Attributes.GetUserString("_bb_data"));
        }
    }
}
