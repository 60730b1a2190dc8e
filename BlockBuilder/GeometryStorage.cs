/*
 * Flattens Rhino geometry into a BuilderEntry's type tag, point array and parameter array, and
 * rebuilds planes from a stored nine-number form. Callers reach the same private Core methods in
 * two ways: through IGeometryStorage on the lazily created single instance, or through the public
 * static methods. Both routes run identical code and keep no state between calls. A curve found by
 * object id in the active document is passed on to the Curve overload, which tries circle,
 * arc-circle, line, polyline and NURBS in that order and converts anything else to NURBS. The
 * parent and mirror-plane methods copy such encodings into the entry's parent and second-parent
 * fields.
 */
using BlockBuilder.Contracts;
using Rhino;
using Rhino.Geometry;
using System;
using System.Linq;

namespace BlockBuilder
{
    /// <summary>
    /// Thread-safe singleton for storing geometry data in BuilderEntry before creation
    /// </summary>
    public sealed class GeometryStorage : IGeometryStorage
    {
        /// <summary>
        /// Lazy's default thread-safety mode runs the factory once, even when several threads ask
        /// for Instance at the same moment.
        /// </summary>
        private static readonly Lazy<GeometryStorage> s_instance = new Lazy<GeometryStorage>(() => new GeometryStorage());
        
        public static GeometryStorage Instance => s_instance.Value;

        /// <summary>
        /// The private constructor leaves Instance as the only way to obtain an object, so
        /// interface callers all share one instance.
        /// </summary>
        private GeometryStorage() { }
        
        /// <summary>
        /// Store geometry data from a RhinoObject by GUID  
        /// </summary>
        void IGeometryStorage.StoreCurveGeometry(BuilderEntry entry, Guid objectId)
        {
            // Because this is an explicit interface implementation, it is visible only through an
            // IGeometryStorage reference, so it does not clash with the static method of the same
            // signature below.
            StoreCurveGeometryCore(entry, objectId);
        }
        
        /// <summary>
        /// Store geometry data from a Curve object
        /// </summary>
        void IGeometryStorage.StoreCurveGeometry(BuilderEntry entry, Curve curve)
        {
            StoreCurveGeometryCore(entry, curve);
        }
        
        void IGeometryStorage.StorePointGeometry(BuilderEntry entry, Point3d point)
        {
            StorePointGeometryCore(entry, point);
        }
        
        void IGeometryStorage.StoreParentCurveData(BuilderEntry entry, BuilderEntry sourceEntry)
        {
            StoreParentCurveDataCore(entry, sourceEntry);
        }
        
        void IGeometryStorage.StoreMirrorPlane(BuilderEntry entry, Plane plane, string planeName)
        {
            StoreMirrorPlaneCore(entry, plane, planeName);
        }
        
        /// <summary>
        /// PlaneToPoints and TryPointsToPlane form a pair: the second reads back the nine-number
        /// layout the first writes.
        /// </summary>
        double[] IGeometryStorage.PlaneToPoints(Plane plane)
        {
            return PlaneToPointsCore(plane);
        }
        
        bool IGeometryStorage.TryPointsToPlane(double[] points, out Plane plane)
        {
            return TryPointsToPlaneCore(points, out plane);
        }

        /// <summary>
        /// Static facade for backward compatibility - store geometry data from a RhinoObject by GUID
        /// </summary>
        public static void StoreCurveGeometry(BuilderEntry entry, Guid objectId)
        {
            StoreCurveGeometryCore(entry, objectId);
        }

        /// <summary>
        /// Static facade for backward compatibility - store geometry data from a Curve object
        /// </summary>
        public static void StoreCurveGeometry(BuilderEntry entry, Curve curve)
        {
            StoreCurveGeometryCore(entry, curve);
        }

        /// <summary>
        /// Static facade for backward compatibility - store Point geometry data
        /// </summary>
        public static void StorePointGeometry(BuilderEntry entry, Point3d point)
        {
            StorePointGeometryCore(entry, point);
        }

        /// <summary>
        /// Static facade for backward compatibility - store Parent curve data for operations that reference another curve
        /// </summary>
        public static void StoreParentCurveData(BuilderEntry entry, BuilderEntry sourceEntry)
        {
            StoreParentCurveDataCore(entry, sourceEntry);
        }

        /// <summary>
        /// Static facade for backward compatibility - store Mirror plane data as point array
        /// </summary>
        public static void StoreMirrorPlane(BuilderEntry entry, Plane plane, string planeName)
        {
            StoreMirrorPlaneCore(entry, plane, planeName);
        }

        /// <summary>
        /// Static facade for backward compatibility - convert Plane to 9-element array
        /// </summary>
        public static double[] PlaneToPoints(Plane plane)
        {
            return PlaneToPointsCore(plane);
        }

        /// <summary>
        /// Static facade for backward compatibility - convert 9-element array back to Plane
        /// </summary>
        public static bool TryPointsToPlane(double[] points, out Plane plane)
        {
            return TryPointsToPlaneCore(points, out plane);
        }

        private static void StoreCurveGeometryCore(BuilderEntry entry, Guid objectId)
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no active document or an empty id, the method returns early and the entry keeps
            // whatever values it already had.
            if (doc == null || objectId == Guid.Empty) return;

            var rhObj = doc.Objects.Find(objectId);
            // A missing object, or geometry that is not a curve, also leaves the entry unchanged.
            if (rhObj?.Geometry is not Curve curve) return;

            StoreCurveGeometryCore(entry, curve);
        }

        private static void StoreCurveGeometryCore(BuilderEntry entry, Curve curve)
        {
            // A null curve writes nothing, matching the other early exits.
            if (curve == null) return;

            // Handle Circle
            if (curve.TryGetCircle(out Circle circle))
            {
                // The circle layout is the centre and then the plane normal, with the radius as
                // the single parameter; for example, radius 5 about (1,2,0) in the XY plane gives
                // points [1,2,0,0,0,1] and params [5].
                entry.StoredType = "Circle";
                entry.StoredPoints = new double[] {
                    circle.Center.X, circle.Center.Y, circle.Center.Z,
                    circle.Plane.Normal.X, circle.Plane.Normal.Y, circle.Plane.Normal.Z
                };
                entry.StoredParams = new double[] { circle.Radius };
                return;
            }

            // Handle Arc that might be a circle
            if (curve is ArcCurve arcCurve && arcCurve.Arc.IsCircle)
            {
                // This uses the same "Circle" layout as the branch above, so readers of that tag
                // see one format whichever branch matched.
                var arc = arcCurve.Arc;
                entry.StoredType = "Circle";
                entry.StoredPoints = new double[] {
                    arc.Center.X, arc.Center.Y, arc.Center.Z,
                    arc.Plane.Normal.X, arc.Plane.Normal.Y, arc.Plane.Normal.Z
                };
                entry.StoredParams = new double[] { arc.Radius };
                return;
            }

            // Handle LineCurve
            if (curve is LineCurve lineCurve)
            {
                var line = lineCurve.Line;
                // The line layout is start then end, with no parameters; for example, (0,0,0) to
                // (3,4,0) stores [0,0,0,3,4,0].
                entry.StoredType = "Line";
                entry.StoredPoints = new double[] {
                    line.From.X, line.From.Y, line.From.Z,
                    line.To.X, line.To.Y, line.To.Z
                };
                entry.StoredParams = Array.Empty<double>();
                return;
            }

            // Handle PolylineCurve

            if (curve is PolylineCurve polyline)
            {
                // Each vertex adds three numbers, and the single parameter is 1 for a closed
                // polyline and 0 otherwise.
                entry.StoredType = "PolyLine";
                var points = new System.Collections.Generic.List<double>();
                for (int i = 0; i < polyline.PointCount; i++)
                {
                    var pt = polyline.Point(i);
                    points.Add(pt.X);
                    points.Add(pt.Y);
                    points.Add(pt.Z);
                }
                entry.StoredPoints = points.ToArray();
                entry.StoredParams = new double[] { polyline.IsClosed ? 1 : 0 };
                return;
            }

            // Handle NurbsCurve
            if (curve is NurbsCurve nurbsCurve)
            {
                // Params run as degree, closed flag, one weight per control point, then the knots.
                // A reader can split them because the number of weights equals StoredPoints.Length
                // / 3. For example, a degree-3 curve with 4 control points has 6 knots in Rhino,
                // giving 2 + 4 + 6 = 12 params.
                entry.StoredType = "Curve";
                var points = new System.Collections.Generic.List<double>();
                var weights = new System.Collections.Generic.List<double>();
                for (int i = 0; i < nurbsCurve.Points.Count; i++)
                {
                    var cp = nurbsCurve.Points[i];
                    var pt = cp.Location;
                    points.Add(pt.X);
                    points.Add(pt.Y);
                    points.Add(pt.Z);
                    weights.Add(cp.Weight);
                }
                entry.StoredPoints = points.ToArray();
                // Degree and closure, then the weights and knots that keep a rational or non-uniform curve's shape
                entry.StoredParams = new double[] { nurbsCurve.Degree, nurbsCurve.IsClosed ? 1 : 0 }.Concat(weights).Concat(nurbsCurve.Knots).ToArray();
                return;
            }

            // Handle any other curve types by converting to NurbsCurve
            var converted = curve.ToNurbsCurve();
            // ToNurbsCurve can return null, in which case the entry is left as it was; otherwise
            // the output matches the NurbsCurve branch exactly, including the "Curve" tag.
            if (converted != null)
            {
                entry.StoredType = "Curve";
                var points = new System.Collections.Generic.List<double>();
                var weights = new System.Collections.Generic.List<double>();
                for (int i = 0; i < converted.Points.Count; i++)
                {
                    var cp = converted.Points[i];
                    var pt = cp.Location;
                    points.Add(pt.X);
                    points.Add(pt.Y);
                    points.Add(pt.Z);
                    weights.Add(cp.Weight);
                }
                entry.StoredPoints = points.ToArray();
                entry.StoredParams = new double[] { converted.Degree, converted.IsClosed ? 1 : 0 }.Concat(weights).Concat(converted.Knots).ToArray();
            }
        }

        private static void StorePointGeometryCore(BuilderEntry entry, Point3d point)
        {
            // The point layout is three coordinates and no parameters.
            entry.StoredType = "Point";
            entry.StoredPoints = new double[] { point.X, point.Y, point.Z };
            entry.StoredParams = Array.Empty<double>();
        }

        private static void StoreParentCurveDataCore(BuilderEntry entry, BuilderEntry sourceEntry)
        {
            // A null source entry makes the call do nothing, so the parent fields keep their
            // previous values.
            if (sourceEntry is null) return;
            
            // Null stored fields become empty values, so after a successful call none of the three
            // parent fields is null.
            entry.ParentType = sourceEntry.StoredType ?? string.Empty;
            entry.ParentPoints = sourceEntry.StoredPoints ?? Array.Empty<double>();
            entry.ParentParams = sourceEntry.StoredParams ?? Array.Empty<double>();
        }
        
        private static void StoreMirrorPlaneCore(BuilderEntry entry, Plane plane, string planeName)
        {
            // The mirror plane is stored as the second parent, using the nine-number layout from
            // PlaneToPointsCore and no parameters; planeName is stored as given.
            entry.SecondParentType = "Plane";
            entry.SecondParentName = planeName;
            entry.SecondParentPoints = PlaneToPointsCore(plane);
            entry.SecondParentParams = Array.Empty<double>();
        }

        private static double[] PlaneToPointsCore(Plane plane)
        {
            // The layout is the origin followed by the tips of the X and Y axes drawn from it. For
            // WorldXY moved to (1,2,3), this gives [1,2,3, 2,2,3, 1,3,3].
            Point3d o = plane.Origin;
            Point3d x = o + plane.XAxis;  // XAxis is already a Vector3d
            Point3d y = o + plane.YAxis;  // YAxis is already a Vector3d
            return new[] { o.X, o.Y, o.Z, x.X, x.Y, x.Z, y.X, y.Y, y.Z };
        }

        private static bool TryPointsToPlaneCore(double[] points, out Plane plane)
        {
            // Setting WorldXY first gives the out value a defined plane on every false return.
            plane = Plane.WorldXY;
            // Fewer than nine numbers fails; any numbers after the ninth are ignored.
            if (points is null || points.Length < 9) return false;
            
            Point3d o = new Point3d(points[0], points[1], points[2]);
            Point3d x = new Point3d(points[3], points[4], points[5]);
            Point3d y = new Point3d(points[6], points[7], points[8]);
            
            Vector3d vx = x - o;
            Vector3d vy = y - o;
            
            // Unitize returns false for a zero-length vector, so an axis tip stored on top of the
            // origin makes the call fail.
            if (!vx.Unitize() || !vy.Unitize()) return false;
            
            // Returning IsValid means axes that are parallel still fail the call, even though both
            // vectors unitized.
            plane = new Plane(o, vx, vy);
            return plane.IsValid;
        }

    }
}
