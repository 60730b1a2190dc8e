/*
 * Parses a text format into BlockDataRecord objects, rebuilds Rhino curves or points from those
 * records, and stores the raw text as a user string on block objects. The text starts with a
 * record count, then has one semicolon-separated segment per record, with fields split by tildes.
 * Names are escaped so that those two delimiters cannot appear inside them. DeserializeRecords
 * relies on ParseDoubles and UnescapeName. RecordToCurve and RecordToPoint consume the parsed
 * records, while ApplyToDefinition and ApplyToInstance write the undecoded string under
 * BlockDataKey. The explicit interface members forward to the static methods, so both call styles
 * behave the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.DocObjects;
using ZalnoDor.Contracts;
using Rhino;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    public sealed class BlockDataSerializer : IBlockDataSerializer
    {
        /// <summary>
        /// Shared instance for callers that go through the interface; the class keeps no
        /// per-instance state.
        /// </summary>
        public static IBlockDataSerializer Instance { get; } = new BlockDataSerializer();
        public const string BlockDataKey = "_bb_data";
        public const string BlockDataMarker = "BB64:";

        string IBlockDataSerializer.DataKey => BlockDataKey;

        string IBlockDataSerializer.DataMarker => BlockDataMarker;

        List<BlockDataRecord> IBlockDataSerializer.DeserializeRecords(string data) => DeserializeRecords(data);

        string IBlockDataSerializer.UnescapeName(string name) => UnescapeName(name);

        string IBlockDataSerializer.EscapeName(string name) => EscapeName(name);

        double[] IBlockDataSerializer.ParseDoubles(string csv) => ParseDoubles(csv);

        List<Point3d> IBlockDataSerializer.ParsePoints(double[] coords) => ParsePoints(coords);

        Curve IBlockDataSerializer.RecordToCurve(BlockDataRecord record) => RecordToCurve(record);

        Point3d? IBlockDataSerializer.RecordToPoint(BlockDataRecord record) => RecordToPoint(record);

        void IBlockDataSerializer.ApplyToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
            => ApplyToDefinition(doc, definition, data);

        void IBlockDataSerializer.ApplyToInstance(RhinoDoc doc, Guid instanceId, string data)
            => ApplyToInstance(doc, instanceId, data);

        /// <summary>
        /// For example, "2;Line~a~b~0,0,0,1,0,0~" declares two records but holds one segment, so it
        /// yields one Line record with empty Params.
        /// </summary>
        public static List<BlockDataRecord> DeserializeRecords(string data)
        {
            var records = new List<BlockDataRecord>();
            if (string.IsNullOrEmpty(data)) return records;

            var segments = data.Split(';');
            if (segments.Length < 1) return records;

            // A header that is not an integer yields an empty list rather than an error.
            if (!int.TryParse(segments[0], out int count)) return records;

            // The loop is bounded by both the declared count and the segments actually present, so
            // a count that is too large is tolerated and segments beyond the count are ignored.
            for (int i = 1; i <= count && i < segments.Length; i++)
            {
                var parts = segments[i].Split('~');
                // Segments with fewer than the five base fields are skipped without notice.
                if (parts.Length < 5) continue;

                var record = new BlockDataRecord
                {
                    Type = parts[0],
                    Name = UnescapeName(parts[1]),
                    SourceName = UnescapeName(parts[2]),
                    Points = ParseDoubles(parts[3]),
                    Params = ParseDoubles(parts[4])
                };

                // A segment with 8 to 11 fields gets only the first parent, because the second
                // parent needs all 12.
                if (parts.Length >= 8)
                {
                    record.ParentType = parts[5];
                    record.ParentPoints = ParseDoubles(parts[6]);
                    record.ParentParams = ParseDoubles(parts[7]);
                }

                if (parts.Length >= 12)
                {
                    record.SecondParentType = parts[8];
                    record.SecondParentPoints = ParseDoubles(parts[9]);
                    record.SecondParentParams = ParseDoubles(parts[10]);
                    record.SecondParentName = UnescapeName(parts[11]);
                }

                records.Add(record);
            }

            return records;
        }

        public static string UnescapeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return name.Replace("##SC##", ";").Replace("##TL##", "~");
        }

        /// <summary>
        /// Replaces ';' with "##SC##" and '~' with "##TL##", so "a;b~c" becomes "a##SC##b##TL##c";
        /// UnescapeName reverses this.
        /// </summary>
        public static string EscapeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return name.Replace(";", "##SC##").Replace("~", "##TL##");
        }

        /// <summary>
        /// Parses with the invariant culture, so the decimal separator is always '.'. Entries that
        /// fail to parse are dropped, so "1,x,3" gives [1,3] and every later value shifts position.
        /// </summary>
        public static double[] ParseDoubles(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<double>();
            var parts = csv.Split(',');
            var values = new List<double>();
            foreach (var part in parts)
            {
                if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) values.Add(value);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Groups values in threes, and a trailing one or two values are ignored; seven values give
        /// two points.
        /// </summary>
        public static List<Point3d> ParsePoints(double[] coords)
        {
            var points = new List<Point3d>();
            if (coords == null) return points;
            for (int i = 0; i + 2 < coords.Length; i += 3)
                points.Add(new Point3d(coords[i], coords[i + 1], coords[i + 2]));
            return points;
        }

        public static Curve RecordToCurve(BlockDataRecord rec)
        {
            // At least one full XYZ triple is required before any curve type is considered.
            if (rec == null || rec.Points == null || rec.Points.Length < 3) return null;
            var points = ParsePoints(rec.Points);
            if (points.Count == 0) return null;

            switch (rec.Type)
            {
                case "Line":
                    if (points.Count >= 2) return new LineCurve(points[0], points[1]);
                    break;
                case "Circle":
                    if (points.Count >= 2 && rec.Params.Length > 0)
                    {
                        var center = points[0];
                        // The second stored triple is read as the plane normal, not as a point on
                        // the circle, and Params[0] is the radius.
                        var normal = new Vector3d(points[1].X, points[1].Y, points[1].Z);
                        var plane = new Plane(center, normal);
                        var circle = new Circle(plane, rec.Params[0]);
                        return new ArcCurve(circle);
                    }
                    break;
                case "Polygon":
                case "PolyLine":
                case "Triangle":
                case "Rectangle":
                    // All four polyline-like types take the stored points in order; whether the
                    // result is closed depends only on whether the last point repeats the first.
                    if (points.Count >= 2)
                    {
                        var polyline = new Polyline(points);
                        return new PolylineCurve(polyline);
                    }
                    break;
                default:
                    if (points.Count >= 2)
                    {
                        // Params[0] is truncated to an integer degree, and 3 is used when Params
                        // is empty. A stored NURBS curve is tried first; otherwise the degree is
                        // clamped to one less than the point count, so three points with degree 3
                        // give a degree-2 curve.
                        int degree = rec.Params.Length > 0 ? (int)rec.Params[0] : 3;
                        return BlockDataGeometryService.TryCreateStoredNurbsCurve(points, rec.Params) ?? Curve.CreateControlPointCurve(points, Math.Min(degree, points.Count - 1));
                    }
                    break;
            }
            return null;
        }

        public static Point3d? RecordToPoint(BlockDataRecord rec)
        {
            // Only the first three values are used; any further coordinates are ignored.
            if (rec == null || rec.Points == null || rec.Points.Length < 3) return null;
            return new Point3d(rec.Points[0], rec.Points[1], rec.Points[2]);
        }

        public static void ApplyToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            // Writes the same string onto every object in the block definition. If GetObjects
            // throws, the definition is treated as having no objects.
            if (doc == null || definition == null || string.IsNullOrWhiteSpace(data)) return;
            RhinoObject[] objects = null;
            try { objects = definition.GetObjects(); }
            catch { objects = null; }
            if (objects == null || objects.Length == 0) return;

            foreach (var obj in objects)
            {
                if (obj == null) continue;
                try
                {
                    var attrs = obj.Attributes.Duplicate();
                    attrs.SetUserString(BlockDataKey, data);
                    // Each object's attributes are changed through a duplicate; a failure on one
                    // object is logged and the loop continues with the rest.
                    doc.Objects.ModifyAttributes(obj.Id, attrs, true);
                }
                catch (Exception ex)
                {
                    ZalnoDor.Core.Logging.LibraryLog.BestEffort("Apply block data to definition failed", ex);
                }
            }
        }

        public static void ApplyToInstance(RhinoDoc doc, Guid instanceId, string data)
        {
            if (doc == null || instanceId == Guid.Empty || string.IsNullOrWhiteSpace(data)) return;
            var inst = doc.Objects.Find(instanceId);
            // An id that is not found in the document returns silently, without logging.
            if (inst == null) return;
            try
            {
                var attrs = inst.Attributes.Duplicate();
                attrs.SetUserString(BlockDataKey, data);
                doc.Objects.ModifyAttributes(inst.Id, attrs, true);
            }
            catch (Exception ex)
            {
                ZalnoDor.Core.Logging.LibraryLog.BestEffort("Apply block data to instance failed", ex);
            }
        }
    }
}
