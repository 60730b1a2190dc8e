/*
 * Turns a compact text encoding of block data into records and then into Rhino curves and points.
 * The text is split on ';' into a leading record count and the records, and each record is split
 * on '~' into type, escaped names, comma-separated coordinate and parameter lists, and optional
 * parent groups. A lazily created singleton implements the interface by forwarding to the same
 * private Core methods that the public static wrappers call, so both entry points behave
 * identically. Name lookups pick one record or join several same-named records into a single
 * curve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalnoDor.Contracts;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    /// <summary>
    /// 块数据记录
    /// </summary>
    public sealed class BlockDataRecord
    {
        /// <summary>
        /// Chooses the branch in RecordToCurveCore, where it is compared case-sensitively; the name
        /// lookups compare it case-insensitively.
        /// </summary>
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        /// <summary>
        /// Flat x,y,z triples; values left over after the last full triple are ignored when points
        /// are built.
        /// </summary>
        public double[] Points { get; set; } = Array.Empty<double>();
        /// <summary>
        /// For "Circle", element 0 is the radius; for curve types, element 0 is the degree,
        /// followed by the stored NURBS layout that TryCreateStoredNurbsCurve checks.
        /// </summary>
        public double[] Params { get; set; } = Array.Empty<double>();
        /// <summary>
        /// The three Parent fields are filled only when a record line has at least 8 '~' fields;
        /// otherwise they keep their empty defaults.
        /// </summary>
        public string ParentType { get; set; } = string.Empty;
        public double[] ParentPoints { get; set; } = Array.Empty<double>();
        public double[] ParentParams { get; set; } = Array.Empty<double>();
        /// <summary>
        /// The four SecondParent fields are filled only when a record line has at least 12 fields.
        /// </summary>
        public string SecondParentType { get; set; } = string.Empty;
        public double[] SecondParentPoints { get; set; } = Array.Empty<double>();
        public double[] SecondParentParams { get; set; } = Array.Empty<double>();
        public string SecondParentName { get; set; } = string.Empty;
    }

    public sealed class BlockDataGeometryService : IBlockDataGeometryService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode builds the single instance once, on first access to
        /// Instance, even under concurrent access.
        /// </summary>
        private static readonly Lazy<BlockDataGeometryService> s_instance = new Lazy<BlockDataGeometryService>(() => new BlockDataGeometryService());
        public static BlockDataGeometryService Instance => s_instance.Value;

        private BlockDataGeometryService() { }

        List<BlockDataRecord> IBlockDataGeometryService.DeserializeBlockDataRecords(string data)
        {
            return DeserializeBlockDataRecordsCore(data);
        }

        string IBlockDataGeometryService.UnescapeBlockDataName(string name)
        {
            return UnescapeBlockDataNameCore(name);
        }

        double[] IBlockDataGeometryService.ParseBlockDataDoubles(string csv)
        {
            return ParseBlockDataDoublesCore(csv);
        }

        Curve IBlockDataGeometryService.RecordToCurve(BlockDataRecord rec)
        {
            return RecordToCurveCore(rec);
        }

        Point3d? IBlockDataGeometryService.RecordToPoint(BlockDataRecord rec)
        {
            return RecordToPointCore(rec);
        }

        List<Point3d> IBlockDataGeometryService.ParseBlockDataPoints(double[] coords)
        {
            return ParseBlockDataPointsCore(coords);
        }

        Curve IBlockDataGeometryService.TryGetNamedCurve(List<BlockDataRecord> records, string name, bool preferPolyline, string typeFilter)
        {
            return TryGetNamedCurveCore(records, name, preferPolyline, typeFilter);
        }

        public static List<BlockDataRecord> DeserializeBlockDataRecords(string data)
        {
            return DeserializeBlockDataRecordsCore(data);
        }

        public static string UnescapeBlockDataName(string name)
        {
            return UnescapeBlockDataNameCore(name);
        }

        public static double[] ParseBlockDataDoubles(string csv)
        {
            return ParseBlockDataDoublesCore(csv);
        }

        public static Curve RecordToCurve(BlockDataRecord rec)
        {
            return RecordToCurveCore(rec);
        }

        public static Point3d? RecordToPoint(BlockDataRecord rec)
        {
            return RecordToPointCore(rec);
        }

        /// <summary>
        /// The stored NURBS curve when its params hold the weights and knots after degree and closure; else null.
        /// </summary>
        public static Curve TryCreateStoredNurbsCurve(List<Point3d> pts, double[] parms)
        {
            // The expected length is 2 + n weights + (n + degree - 1) knots = 2n + degree + 1; for
            // example, degree 3 with 4 points needs 12 params. Any other length falls back to the
            // caller's control-point curve.
            if (parms == null || parms.Length < 1 || parms.Length != 2 * pts.Count + (int)parms[0] + 1) return null;
            // Dimension 3 and rational, so the weights set below take effect; the order is degree
            // + 1.
            var nurbs = new NurbsCurve(3, true, (int)parms[0] + 1, pts.Count);
            // Weights start at index 2, and params[1] is not read here.
            for (int i = 0; i < pts.Count; i++) nurbs.Points.SetPoint(i, pts[i], parms[2 + i]);
            // Knots follow the n weights, so with 4 points they are read from index 6 onward.
            for (int i = 0; i < nurbs.Knots.Count; i++) nurbs.Knots[i] = parms[2 + pts.Count + i];
            return nurbs;
        }

        public static List<Point3d> ParseBlockDataPoints(double[] coords)
        {
            return ParseBlockDataPointsCore(coords);
        }

        public static Curve TryGetNamedCurve(List<BlockDataRecord> records, string name, bool preferPolyline, string typeFilter = null)
        {
            return TryGetNamedCurveCore(records, name, preferPolyline, typeFilter);
        }

        /// <summary>
        /// 尝试获取与名称匹配的所有曲线并合并（用于面分割数据）
        /// </summary>
        public static Curve TryGetAllNamedCurvesJoined(List<BlockDataRecord> records, string name, bool preferPolyline, string typeFilter = null)
        {
            // A null list or a blank name yields null instead of an empty result.
            if (records == null || string.IsNullOrWhiteSpace(name)) return null;

            var curves = new List<Curve>();
            foreach (var rec in records)
            {
                if (rec == null) continue;
                // Names match case-insensitively, and the type is checked only when a filter is
                // given.
                if (!string.Equals(rec.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrWhiteSpace(typeFilter))
                {
                    if (!string.Equals(rec.Type, typeFilter, StringComparison.OrdinalIgnoreCase)) continue;
                }

                Curve c = RecordToCurveCore(rec);
                if (c != null)
                    curves.Add(c);
            }

            if (curves.Count == 0) return null;
            // A single match is returned as is, without a join attempt.
            if (curves.Count == 1) return curves[0];

            // 尝试合并多段曲线
            Curve[] joined = Curve.JoinCurves(curves);
            if (joined != null && joined.Length > 0)
            {
                if (joined.Length == 1) return joined[0];

                // Several disjoint joined pieces are gathered into one PolyCurve in the order
                // JoinCurves returned them.
                var polyCurve = new PolyCurve();
                foreach (var c in joined)
                    polyCurve.Append(c);
                return polyCurve;
            }

            // If joining produced nothing, the first converted curve is returned.
            return curves[0];
        }

        private static List<BlockDataRecord> DeserializeBlockDataRecordsCore(string data)
        {
            var list = new List<BlockDataRecord>();
            // A null or empty string yields an empty list, never null.
            if (string.IsNullOrEmpty(data)) return list;

            // The expected layout is "count;record;record…", where each record is made of '~'
            // fields; literal ';' and '~' inside names arrive as ##SC## and ##TL##.
            string[] lines = data.Split(new[] { ';' });
            if (lines.Length < 1) return list;

            int count;
            // A non-numeric header yields an empty list, even if records follow.
            if (!int.TryParse(lines[0], out count)) return list;

            // The loop stops at the declared count or at the last line, whichever comes first, so
            // extra trailing lines are ignored and a short input is not an error.
            for (int k = 1; k <= count && k < lines.Length; k++)
            {
                string[] parts = lines[k].Split(new[] { '~' });
                // A line with fewer than 5 fields is skipped but still uses up one slot of the
                // declared count.
                if (parts.Length >= 5)
                {
                    var rec = new BlockDataRecord
                    {
                        Type = parts[0],
                        Name = UnescapeBlockDataNameCore(parts[1]),
                        SourceName = UnescapeBlockDataNameCore(parts[2]),
                        Points = ParseBlockDataDoublesCore(parts[3]),
                        Params = ParseBlockDataDoublesCore(parts[4])
                    };
                    
                    if (parts.Length >= 8)
                    {
                        rec.ParentType = parts[5];
                        rec.ParentPoints = ParseBlockDataDoublesCore(parts[6]);
                        rec.ParentParams = ParseBlockDataDoublesCore(parts[7]);
                    }

                    // 解析第二组层级参数（面分割数据记录两组）
                    if (parts.Length >= 12)
                    {
                        // The second group's name is unescaped the same way as Name and
                        // SourceName.
                        rec.SecondParentType = parts[8];
                        rec.SecondParentPoints = ParseBlockDataDoublesCore(parts[9]);
                        rec.SecondParentParams = ParseBlockDataDoublesCore(parts[10]);
                        rec.SecondParentName = UnescapeBlockDataNameCore(parts[11]);
                    }

                    list.Add(rec);
                }
            }
            return list;
        }

        private static string UnescapeBlockDataNameCore(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            // Restores the delimiter characters that the writer escaped so that they could not
            // split the record.
            return name.Replace("##SC##", ";").Replace("##TL##", "~");
        }

        private static double[] ParseBlockDataDoublesCore(string csv)
        {
            // A blank field yields an empty array, which later makes curve and point conversion
            // return null.
            if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<double>();
            var parts = csv.Split(new[] { ',' });
            var list = new List<double>();
            foreach (var p in parts)
            {
                double val;
                // Entries that fail to parse are dropped, not zero-filled, so "1,x,3" gives [1,3]
                // and every later coordinate shifts position.
                if (double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                    list.Add(val);
            }
            return list.ToArray();
        }

        private static Curve RecordToCurveCore(BlockDataRecord rec)
        {
            // At least one full x,y,z triple is required.
            if (rec == null || rec.Points == null || rec.Points.Length < 3) return null;
            var pts = ParseBlockDataPointsCore(rec.Points);
            if (pts.Count == 0) return null;

            // Matching is case-sensitive, so a type such as "line" falls to the default NURBS
            // branch.
            switch (rec.Type)
            {
                case "Line":
                    if (pts.Count >= 2)
                        return new LineCurve(pts[0], pts[1]);
                    break;
                    
                case "Circle":
                    if (pts.Count >= 2 && rec.Params.Length >= 1)
                    {
                        var center = pts[0];
                        // The second point is read as the plane normal, not as a position, and
                        // Params[0] is the radius.
                        var normal = new Vector3d(pts[1].X, pts[1].Y, pts[1].Z);
                        var plane = new Plane(center, normal);
                        var circle = new Circle(plane, rec.Params[0]);
                        return new ArcCurve(circle);
                    }
                    break;
                    
                case "Polygon":
                case "PolyLine":
                case "Triangle":
                case "Rectangle":
                    if (pts.Count >= 2)
                    {
                        // The points are used in order and the polyline is not closed
                        // automatically.
                        var poly = new Polyline(pts);
                        return new PolylineCurve(poly);
                    }
                    break;
                    
                case "Curve":
                default:
                    if (pts.Count >= 2)
                    {
                        // The degree defaults to 3 and is capped at pointCount − 1, so 2 points
                        // with degree 3 give a degree-1 curve.
                        int degree = rec.Params.Length >= 1 ? (int)rec.Params[0] : 3;
                        // A complete stored NURBS layout is tried first; otherwise a control-point
                        // curve is built.
                        return TryCreateStoredNurbsCurve(pts, rec.Params) ?? Curve.CreateControlPointCurve(pts, Math.Min(degree, pts.Count - 1));
                    }
                    break;
            }
            return null;
        }

        private static Point3d? RecordToPointCore(BlockDataRecord rec)
        {
            // Only the first triple is used; any further coordinates are ignored.
            if (rec == null || rec.Points == null || rec.Points.Length < 3) return null;
            return new Point3d(rec.Points[0], rec.Points[1], rec.Points[2]);
        }

        private static List<Point3d> ParseBlockDataPointsCore(double[] coords)
        {
            var pts = new List<Point3d>();
            if (coords == null) return pts;
            // The i + 2 bound builds only complete triples: 7 values give 2 points.
            for (int i = 0; i + 2 < coords.Length; i += 3)
                pts.Add(new Point3d(coords[i], coords[i + 1], coords[i + 2]));
            return pts;
        }

        private static Curve TryGetNamedCurveCore(List<BlockDataRecord> records, string name, bool preferPolyline, string typeFilter)
        {
            if (records == null || string.IsNullOrWhiteSpace(name)) return null;

            // Remembers the last name match rejected by typeFilter, to be used when no matching
            // type converts.
            BlockDataRecord fallback = null;
            foreach (var rec in records)
            {
                if (rec == null || !string.Equals(rec.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!string.IsNullOrWhiteSpace(typeFilter) && !string.Equals(rec.Type, typeFilter, StringComparison.OrdinalIgnoreCase))
                {
                    fallback = rec;
                    continue;
                }

                Curve curve = RecordToCurveCore(rec);
                // The first matching record that converts wins, in list order.
                if (curve != null) return curve;
            }

            // When a fallback exists, its result is returned directly, even if it is null, and the
            // polyline pass below is not reached.
            if (fallback != null)
                return RecordToCurveCore(fallback);

            // Reached only when no name match was rejected by the filter; this pass reconverts
            // same-named records whose type is PolyLine, Polygon or Rectangle, ignoring case.
            if (preferPolyline)
            {
                // 如果未找到指定名称的曲线，尝试找同名的多段线记录
                foreach (var rec in records)
                {
                    if (rec == null || !string.Equals(rec.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(rec.Type, "PolyLine", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(rec.Type, "Polygon", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(rec.Type, "Rectangle", StringComparison.OrdinalIgnoreCase))
                    {
                        Curve curve = RecordToCurveCore(rec);
                        if (curve != null) return curve;
                    }
                }
            }

            return null;
        }
    }
}
