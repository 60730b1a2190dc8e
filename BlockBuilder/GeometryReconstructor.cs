/*
 * Rebuilds Rhino curves, surfaces and points for builder entries, first from the live document
 * object named by the entry's ObjectId and otherwise from flat number arrays stored on the entry.
 * The Try methods wrap the curve and surface logic in result objects with error codes and turn
 * thrown exceptions into failures, while GetCurve and GetBrep return null on any failure. Surface
 * rebuilding follows a fixed order: live object, recorded operation chain, mirrored and arrayed
 * variants keyed by StoredType, then a plain planar, revolved or capped surface from the parent
 * curve. Every stored-data path ends in ReconstructCurve, which reads coordinates as consecutive
 * x, y, z triples.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Reconstructs geometry from stored primitive data (points and params).
    /// Used when an entry has been killed (source deleted) so geometry is no longer in the doc.
    /// </summary>
    public static class GeometryReconstructor
    {
        /// <summary>Result wrapper version of GetCurve. Preferred over GetCurve.</summary>
        public static BuilderResult<Curve> TryGetCurve(BuilderEntry entry)
        {
            // A null entry fails with the invalid-geometry code before the document is touched.
            if (entry == null)
                return BuilderResult<Curve>.Fail("Cannot reconstruct curve from stored data.", "BB_INVALID_GEOM");
            var doc = RhinoDoc.ActiveDoc;
            // Fails early with its own code when no document is open, so callers can tell this
            // case apart from missing stored data.
            if (doc == null)
                return BuilderResult<Curve>.Fail("No active Rhino document.", "BB_NO_DOC");

            try
            {
                // An empty ObjectId means there is no live object to use; a non-empty one whose
                // object is gone or is not a curve falls through to the stored data.
                if (entry.ObjectId != Guid.Empty)
                {
                    var obj = doc.Objects.Find(entry.ObjectId);
                    if (obj != null && obj.Geometry is Curve curve)
                        return BuilderResult<Curve>.Ok(curve);
                }

                // A Mirror entry with parent points is settled here: success or failure is
                // returned without trying the entry's own StoredPoints.
                if (entry.StoredType == "Mirror" && entry.ParentPoints != null && entry.ParentPoints.Length > 0)
                {
                    var curve = ReconstructMirroredCurve(entry);
                    if (curve != null)
                        return BuilderResult<Curve>.Ok(curve);
                    return BuilderResult<Curve>.Fail(
                        BuilderErrors.ForEntry("Cannot reconstruct mirrored curve", entry.Name),
                        "BB_RECONSTRUCT_FAIL");
                }

                // Non-mirror entries are rebuilt from their own StoredPoints, read according to
                // StoredType, with StoredParams supplying a radius or degree where the type needs
                // one.
                if (entry.StoredPoints != null && entry.StoredPoints.Length > 0)
                {
                    var curve = ReconstructCurve(entry.StoredType, entry.StoredPoints, entry.StoredParams);
                    if (curve != null)
                        return BuilderResult<Curve>.Ok(curve);
                }

                return BuilderResult<Curve>.Fail(
                    BuilderErrors.ForEntry("Cannot reconstruct curve from stored data.", entry.Name),
                    "BB_RECONSTRUCT_FAIL");
            }
            catch (System.Exception ex)
            {
                // Any exception thrown by the lookup or the geometry calls becomes a failed result
                // with the reconstruction code instead of propagating to the caller.
                return BuilderResult<Curve>.FromException(ex, "BB_RECONSTRUCT_FAIL");
            }
        }

        /// <summary>Result wrapper version of GetBrep. Preferred over GetBrep.</summary>
        public static BuilderResult<Brep> TryGetBrep(BuilderEntry entry, Func<string, BuilderEntry> findByName = null)
        {
            if (entry == null)
                return BuilderResult<Brep>.Fail("Cannot reconstruct surface from stored data.", "BB_INVALID_GEOM");
            // GetBrep returns null both when no document is open and when rebuilding fails, so the
            // document is checked here to give those two cases different codes.
            if (RhinoDoc.ActiveDoc == null)
                return BuilderResult<Brep>.Fail("No active Rhino document.", "BB_NO_DOC");

            try
            {
                // All surface logic lives in GetBrep; findByName is passed along unchanged.
                var brep = GetBrep(entry, findByName);
                if (brep != null)
                    return BuilderResult<Brep>.Ok(brep);
                return BuilderResult<Brep>.Fail(
                    BuilderErrors.ForEntry("Cannot reconstruct surface from stored data.", entry.Name),
                    "BB_RECONSTRUCT_FAIL");
            }
            catch (System.Exception ex)
            {
                return BuilderResult<Brep>.FromException(ex, "BB_RECONSTRUCT_FAIL");
            }
        }

        /// <summary>Result wrapper that reconstructs a curve, surface or point depending on the entry type.</summary>
        public static BuilderResult<GeometryBase> TryGetGeometry(BuilderEntry entry, Func<string, BuilderEntry> findByName = null)
        {
            if (entry == null)
                return BuilderResult<GeometryBase>.Fail("Cannot reconstruct geometry from stored data.", "BB_INVALID_GEOM");

            try
            {
                // Curve and surface results are re-wrapped as GeometryBase results that keep their
                // original error text and code.
                switch (entry.Type)
                {
                    case BuilderEntryType.Curve:
                        var curveResult = TryGetCurve(entry);
                        return curveResult.Success ? BuilderResult<GeometryBase>.Ok(curveResult.Value) : BuilderResult<GeometryBase>.Fail(curveResult.Error, curveResult.ErrorCode);
                    case BuilderEntryType.Surface:
                        var brepResult = TryGetBrep(entry, findByName);
                        return brepResult.Success ? BuilderResult<GeometryBase>.Ok(brepResult.Value) : BuilderResult<GeometryBase>.Fail(brepResult.Error, brepResult.ErrorCode);
                    case BuilderEntryType.Point:
                        // A point needs at least three stored numbers, and only the first three
                        // are read, e.g. [1, 2, 3, 9] gives the point (1, 2, 3).
                        if (entry.StoredPoints != null && entry.StoredPoints.Length >= 3)
                            return BuilderResult<GeometryBase>.Ok(new Point(new Point3d(entry.StoredPoints[0], entry.StoredPoints[1], entry.StoredPoints[2])));
                        return BuilderResult<GeometryBase>.Fail(
                            BuilderErrors.ForEntry("No stored point data", entry.Name),
                            "BB_RECONSTRUCT_FAIL");
                    // Any other entry type is reported as invalid geometry rather than a
                    // reconstruction failure.
                    default:
                        return BuilderResult<GeometryBase>.Fail(
                            BuilderErrors.ForEntry("Unknown entry type", entry.Name),
                            "BB_INVALID_GEOM");
                }
            }
            catch (System.Exception ex)
            {
                return BuilderResult<GeometryBase>.FromException(ex, "BB_RECONSTRUCT_FAIL");
            }
        }

        /// <summary>Reconstruct curve from entry (live object or stored points/params).</summary>
        public static Curve GetCurve(BuilderEntry entry)
        {
            // Same lookup order as TryGetCurve, but every failure, including no open document,
            // comes back as null.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            if (entry.ObjectId != Guid.Empty)
            {
                var obj = doc.Objects.Find(entry.ObjectId);
                if (obj != null && obj.Geometry is Curve curve)
                    return curve;
            }
            if (entry.StoredType == "Mirror" && entry.ParentPoints != null && entry.ParentPoints.Length > 0)
                return ReconstructMirroredCurve(entry);
            if (entry.StoredPoints != null && entry.StoredPoints.Length > 0)
                return ReconstructCurve(entry.StoredType, entry.StoredPoints, entry.StoredParams);
            return null;
        }

        /// <summary>Reconstruct Brep (surface) from entry.</summary>
        public static Brep GetBrep(BuilderEntry entry, Func<string, BuilderEntry> findByName = null)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            // 1) Try by ObjectId first
            if (entry.ObjectId != Guid.Empty)
            {
                var obj = doc.Objects.Find(entry.ObjectId);
                if (obj != null && obj.Geometry is Brep b) return b;
            }

            // 2) Try recorded operation chain (deterministic operation history)
            if (entry.OperationChain != null && entry.OperationChain.Operations.Count > 0)
            {
                // A recorded operation chain is replayed before any stored-type rule; if the
                // replay gives null, the stored-type branches below get their turn.
                var chainBrep = ChainReconstructor.GetBrep(entry.OperationChain);
                if (chainBrep != null)
                {
                    RhinoApp.WriteLine($"[BlockBuilder] GetBrep: Reconstructed from operation chain ({entry.OperationChain.Operations.Count} operations)");
                    return chainBrep;
                }
            }

            // 3) Reconstruct from stored parent/params (Revolve_Mirror, Cap_Mirror, Planar_Mirror)
            var type = entry.StoredType ?? string.Empty;
            // These three types return whatever ReconstructMirroredSurface gives, null included,
            // so they never reach the later branches.
            if (type == "Revolve_Mirror" || type == "Cap_Mirror" || type == "Planar_Mirror")
                return ReconstructMirroredSurface(doc, entry, type);
            // Mirror: rebuild from parent + mirror plane
            if (type == "Mirror" && entry.ParentPoints != null && entry.SecondParentPoints != null)
            {
                // The parent curve is filled as a planar surface and reflected across the plane
                // built from SecondParentPoints; if any step fails, control falls on to the later
                // branches.
                var parentCurve = ReconstructCurve(entry.ParentType, entry.ParentPoints, entry.ParentParams);
                if (parentCurve != null)
                {
                    var breps = Brep.CreatePlanarBreps(parentCurve);
                    if (breps != null && breps.Length > 0 && GeometryStorage.TryPointsToPlane(entry.SecondParentPoints, out var mirrorPlane))
                    {
                        var mirrored = breps[0].DuplicateBrep();
                        mirrored.Transform(Transform.Mirror(mirrorPlane));
                        return mirrored;
                    }
                }
            }

            // Mirror→Mirror: rebuild from parent + plane A first, then plane B
            if (type == "Mirror_Mirror" && entry.ParentPoints != null && entry.ThirdParentPoints != null && entry.SecondParentPoints != null)
            {
                // Plane A comes from ThirdParentPoints and is applied before plane B from
                // SecondParentPoints; two reflections compose to a rotation whose direction
                // depends on this order.
                var parentCurve = ReconstructCurve(entry.ParentType, entry.ParentPoints, entry.ParentParams);
                if (parentCurve != null)
                {
                    var breps = Brep.CreatePlanarBreps(parentCurve);
                    if (breps != null && breps.Length > 0 && GeometryStorage.TryPointsToPlane(entry.ThirdParentPoints, out var planeA))
                    {
                        var mirrored = breps[0].DuplicateBrep();
                        mirrored.Transform(Transform.Mirror(planeA));
                        if (GeometryStorage.TryPointsToPlane(entry.SecondParentPoints, out var planeB))
                        {
                            mirrored.Transform(Transform.Mirror(planeB));
                            return mirrored;
                        }
                        // When plane B cannot be built, the surface is still returned, reflected
                        // across plane A only.
                        return mirrored;
                    }
                }
            }

            // ArrayPolar: rebuild from parent + polar array params
            if (type == "ArrayPolar" && entry.ParentPoints != null && entry.ParentPoints.Length > 0 && entry.StoredParams != null && entry.StoredParams.Length >= 7)
            {
                // ArrayPolar stores: angle, cx, cy, cz, ax, ay, az (7 values minimum)
                var parentParentType = !string.IsNullOrEmpty(entry.ThirdParentType) ? entry.ThirdParentType : entry.ParentType;
                // The profile curve's type comes from ThirdParentType when set, but the kind of
                // surface built from it is decided by ParentType below.
                var parentCurve = ReconstructCurve(parentParentType, entry.ParentPoints, entry.ParentParams);
                if (parentCurve != null)
                {
                    Brep parentBrep = null;
                    // Create brep from parent
                    if (entry.ParentType == "Planar")
                    {
                        var breps = Brep.CreatePlanarBreps(parentCurve);
                        if (breps != null && breps.Length > 0)
                            parentBrep = breps[0];
                    }
                    else if (entry.ParentType == "Revolve")
                    {
                        // Revolve parents are swept a full turn about the world Z axis through the
                        // origin, matching the basic Revolve branch further down.
                        var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                        var revSurf = RevSurface.Create(parentCurve, axis, 0, Math.PI * 2);
                        if (revSurf != null) parentBrep = revSurf.ToBrep();
                    }
                    else if (entry.ParentType == "Cap")
                    {
                        var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                        var revSurf = RevSurface.Create(parentCurve, axis, 0, Math.PI * 2);
                        if (revSurf != null)
                        {
                            var revBrep = revSurf.ToBrep();
                            if (revBrep != null) 
                                parentBrep = revBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                        }
                    }
                    
                    // If ParentType matches none of Planar, Revolve or Cap, or the surface cannot
                    // be built, parentBrep stays null and control falls to the later branches.
                    if (parentBrep != null)
                    {
                        // Apply polar array rotation
                        // StoredParams: [Angle, Cx, Cy, Cz, Ax, Ay, Az]
                        double angle = entry.StoredParams[0];
                        var axisPoint = new Point3d(entry.StoredParams[1], entry.StoredParams[2], entry.StoredParams[3]);
                        // The last three numbers are a second point on the axis, not a direction:
                        // with center (1, 0, 0) and stored (1, 0, 5) the axis direction is (0, 0,
                        // 5).
                        var axisDir = new Point3d(entry.StoredParams[4], entry.StoredParams[5], entry.StoredParams[6]) - axisPoint;
                        
                        // The stored angle goes straight to Transform.Rotation, which takes
                        // radians; the surface was built just above, so the rotation changes only
                        // this new object.
                        var rotation = Transform.Rotation(angle, axisDir, axisPoint);
                        parentBrep.Transform(rotation);
                        RhinoApp.WriteLine("[BlockBuilder] GetBrep: Reconstructed ArrayPolar surface");
                        return parentBrep;
                    }
                }
            }
            
            // ArrayPolar_ArrayPolar: rebuild from parent with first rotation, then second rotation
            if (type == "ArrayPolar_ArrayPolar" && entry.ParentPoints != null && entry.ParentPoints.Length > 0
                && entry.SecondParentParams != null && entry.SecondParentParams.Length >= 7
                && entry.StoredParams != null && entry.StoredParams.Length >= 7)
            {
                // As in ArrayPolar, the curve type may come from ThirdParentType while ParentType
                // picks the surface kind.
                var firstParentType = !string.IsNullOrEmpty(entry.ThirdParentType) ? entry.ThirdParentType : entry.ParentType;
                var parentCurve = ReconstructCurve(firstParentType, entry.ParentPoints, entry.ParentParams);
                if (parentCurve != null)
                {
                    Brep parentBrep = null;
                    if (entry.ParentType == "Planar")
                    {
                        var breps = Brep.CreatePlanarBreps(parentCurve);
                        if (breps != null && breps.Length > 0) parentBrep = breps[0];
                    }
                    else if (entry.ParentType == "Revolve")
                    {
                        var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                        var revSurf = RevSurface.Create(parentCurve, axis, 0, Math.PI * 2);
                        if (revSurf != null) parentBrep = revSurf.ToBrep();
                    }
                    else if (entry.ParentType == "Cap")
                    {
                        var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                        var revSurf = RevSurface.Create(parentCurve, axis, 0, Math.PI * 2);
                        if (revSurf != null)
                        {
                            var revBrep = revSurf.ToBrep();
                            if (revBrep != null) parentBrep = revBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                        }
                    }

                    if (parentBrep != null)
                    {
                        // SecondParent* = first ArrayPolar params, StoredParams = second ArrayPolar params
                        // Apply firstAngle first, then secondAngle
                        double firstAngle = entry.SecondParentParams[0];
                        var firstAxisPoint = new Point3d(entry.SecondParentParams[1], entry.SecondParentParams[2], entry.SecondParentParams[3]);
                        var firstAxisDir = new Point3d(entry.SecondParentParams[4], entry.SecondParentParams[5], entry.SecondParentParams[6]) - firstAxisPoint;
                        var firstRotation = Transform.Rotation(firstAngle, firstAxisDir, firstAxisPoint);
                        // Rotations about different axes do not commute, so the first array's
                        // rotation from SecondParentParams must be applied before the second's
                        // from StoredParams.
                        parentBrep.Transform(firstRotation);

                        double secondAngle = entry.StoredParams[0];
                        var secondAxisPoint = new Point3d(entry.StoredParams[1], entry.StoredParams[2], entry.StoredParams[3]);
                        var secondAxisDir = new Point3d(entry.StoredParams[4], entry.StoredParams[5], entry.StoredParams[6]) - secondAxisPoint;
                        var secondRotation = Transform.Rotation(secondAngle, secondAxisDir, secondAxisPoint);
                        parentBrep.Transform(secondRotation);

                        RhinoApp.WriteLine("[BlockBuilder] GetBrep: Reconstructed ArrayPolar_ArrayPolar surface");
                        return parentBrep;
                    }
                }
            }

            // Basic surfaces from parent curve
            if (entry.ParentPoints != null && entry.ParentPoints.Length > 0)
            {
                // Also reached by entries whose special branch above produced no surface; a null
                // parent curve ends the search with null.
                var curve = ReconstructCurve(entry.ParentType, entry.ParentPoints, entry.ParentParams);
                if (curve == null) return null;

                // The name prefix also selects the surface kind, so an entry named e.g. "Planar 3"
                // is matched whatever its StoredType; checks run Planar, Revolve, then Cap, and
                // the first success wins.
                if (type == "Planar" || entry.Name.StartsWith("Planar"))
                {
                    var breps = Brep.CreatePlanarBreps(curve);
                    if (breps != null && breps.Length > 0)
                        return breps[0];
                }
                if (type == "Revolve" || entry.Name.StartsWith("Revolve"))
                {
                    var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                    var revSurf = RevSurface.Create(curve, axis, 0, Math.PI * 2);
                    if (revSurf != null)
                        return revSurf.ToBrep();
                }
                if (type == "Cap" || entry.Name.StartsWith("Cap"))
                {
                    var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                    var revSurf = RevSurface.Create(curve, axis, 0, Math.PI * 2);
                    if (revSurf != null)
                    {
                        var revBrep = revSurf.ToBrep();
                        if (revBrep != null)
                        {
                            // If capping gives null nothing further is tried, and the method ends
                            // with null.
                            var capped = revBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                            if (capped != null) return capped;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>Rebuild Mirror from stored data only (curve + mirror plane from stored points).</summary>
        public static Curve ReconstructMirroredCurve(BuilderEntry entry)
        {
            // Both the parent curve and the reflection are rebuilt purely from stored numbers; a
            // missing parent curve gives null.
            var parentCurve = ReconstructCurve(entry.ParentType, entry.ParentPoints, entry.ParentParams);
            if (parentCurve == null) return null;
            // The world XY default reflects across z = 0, e.g. (1, 2, 3) maps to (1, 2, -3); it is
            // replaced only when the second parent holds at least nine numbers and is typed Plane.
            var mirrorPlane = Plane.WorldXY;
            if (entry.SecondParentPoints != null && entry.SecondParentPoints.Length >= 9 && entry.SecondParentType == "Plane")
                GeometryStorage.TryPointsToPlane(entry.SecondParentPoints, out mirrorPlane);
            // The reflection is applied to a duplicate, so the rebuilt parent curve itself is left
            // unchanged.
            var result = parentCurve.DuplicateCurve();
            result.Transform(Transform.Mirror(mirrorPlane));
            return result;
        }

        /// <summary>
        /// Reflects the parent profile first and then builds the surface from the reflected curve;
        /// without at least nine stored plane numbers and a plane that parses, the unreflected
        /// profile is used instead.
        /// </summary>
        private static Brep ReconstructMirroredSurface(RhinoDoc doc, BuilderEntry entry, string type)
        {
            var parentCurve = ReconstructCurve(entry.ParentType, entry.ParentPoints, entry.ParentParams);
            if (parentCurve == null) return null;
            Curve mirroredCurve = parentCurve;
            if (entry.SecondParentPoints != null && entry.SecondParentPoints.Length >= 9 && GeometryStorage.TryPointsToPlane(entry.SecondParentPoints, out var mirrorPlane))
            {
                mirroredCurve = parentCurve.DuplicateCurve();
                mirroredCurve.Transform(Transform.Mirror(mirrorPlane));
            }
            // Because the revolve axis is fixed at world Z, reflecting the profile before
            // revolving decides where the surface ends up.
            if (type == "Revolve_Mirror")
            {
                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var revSurf = RevSurface.Create(mirroredCurve, axis, 0, Math.PI * 2);
                if (revSurf != null) { RhinoApp.WriteLine("[BlockBuilder] Reconstructed Revolve_Mirror from stored data."); return revSurf.ToBrep(); }
            }
            else if (type == "Cap_Mirror")
            {
                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var revSurf = RevSurface.Create(mirroredCurve, axis, 0, Math.PI * 2);
                if (revSurf != null)
                {
                    var revBrep = revSurf.ToBrep();
                    // A Cap_Mirror whose capping fails falls through to the final null rather than
                    // returning the uncapped surface.
                    if (revBrep != null) { var capped = revBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance); if (capped != null) { RhinoApp.WriteLine("[BlockBuilder] Reconstructed Cap_Mirror from stored data."); return capped; } }
                }
            }
            else if (type == "Planar_Mirror")
            {
                // Only the first planar surface is kept when the curve yields several.
                var breps = Brep.CreatePlanarBreps(mirroredCurve);
                if (breps != null && breps.Length > 0) { RhinoApp.WriteLine("[BlockBuilder] Reconstructed Planar_Mirror from stored data."); return breps[0]; }
            }
            return null;
        }

        /// <summary>Build a curve from stored type name, points, and params.</summary>
        public static Curve ReconstructCurve(string type, double[] points, double[] parms)
        {
            // Fewer than three numbers cannot make a single point, so null is returned before
            // parsing.
            if (points == null || points.Length < 3) return null;
            var pts = ParsePoints(points);
            if (pts.Count == 0) return null;
            var t = type ?? "";

            switch (t)
            {
                case "Line":
                    // The first two points make the line; any extra points are ignored.
                    if (pts.Count >= 2)
                        return new LineCurve(pts[0], pts[1]);
                    break;
                case "Circle":
                    // The first point is the center, the second point's coordinates are read as
                    // the plane normal, and parms[0] is the radius, e.g. (0, 0, 0), (0, 0, 1) with
                    // radius 5 give a circle of radius 5 in the XY plane.
                    if (pts.Count >= 2 && parms != null && parms.Length > 0)
                    {
                        var center = pts[0];
                        var normal = new Vector3d(pts[1].X, pts[1].Y, pts[1].Z);
                        var plane = new Plane(center, normal);
                        return new ArcCurve(new Circle(plane, parms[0]));
                    }
                    break;
                case "Planar":
                case "PolyLine":
                case "Polyline":
                case "Triangle":
                case "Rectangle":
                case "Polygon":
                case "Revolve":
                case "Cap":
                case "Planar_Mirror":
                case "Revolve_Mirror":
                case "Cap_Mirror":
                    // Stored as outline/polyline point list
                    if (pts.Count >= 2)
                        return new PolylineCurve(new Polyline(pts));
                    break;
                default:
                    // "Curve" or unknown: the stored NURBS curve, or one through the control points
                    if (pts.Count >= 2)
                    {
                        // parms[0] is read as a degree with 3 as the default, capped at one less
                        // than the point count, e.g. three points and no params give degree min(3,
                        // 2) = 2.
                        int degree = parms != null && parms.Length > 0 ? (int)parms[0] : 3;
                        // The stored-NURBS helper is tried first with the same points and params;
                        // the control-point curve is built only when it returns null.
                        return ZalnoDor.Services.BlockDataGeometryService.TryCreateStoredNurbsCurve(pts, parms) ?? Curve.CreateControlPointCurve(pts, Math.Min(degree, pts.Count - 1));
                    }
                    break;
            }
            return null;
        }

        private static List<Point3d> ParsePoints(double[] coords)
        {
            var pts = new List<Point3d>();
            if (coords == null) return pts;
            // Coordinates are read in x, y, z triples, and a trailing one or two numbers are
            // dropped, e.g. seven numbers give two points.
            for (int i = 0; i + 2 < coords.Length; i += 3)
                pts.Add(new Point3d(coords[i], coords[i + 1], coords[i + 2]));
            return pts;
        }
    }
}
