/*
 * Declares the block-data and Brep geometry contracts, with the Rhino document, display and
 * geometry types their members take and return.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    // The contracts the 005 services implement; each declares what is called through it.

    public interface IBlockDataSerializer
    {
        string DataKey { get; }
        string DataMarker { get; }
        /// <summary>
        /// Turns stored text into BlockDataRecord entries, which RecordToCurve and RecordToPoint
        /// then convert one at a time into geometry.
        /// </summary>
        List<BlockDataRecord> DeserializeRecords(string data);
        string UnescapeName(string name);
        string EscapeName(string name);
        /// <summary>
        /// Works with ParsePoints as a chain: comma-separated text becomes numbers, and the numbers
        /// become points.
        /// </summary>
        double[] ParseDoubles(string csv);
        List<Point3d> ParsePoints(double[] coords);
        Curve RecordToCurve(BlockDataRecord record);
        /// <summary>
        /// Nullable, so a record without a point can return null instead of a default point.
        /// </summary>
        Point3d? RecordToPoint(BlockDataRecord record);
        void ApplyToDefinition(RhinoDoc doc, InstanceDefinition definition, string data);
        /// <summary>
        /// Writes data to a placed instance addressed by Guid, while ApplyToDefinition targets the
        /// definition itself.
        /// </summary>
        void ApplyToInstance(RhinoDoc doc, Guid instanceId, string data);
    }

    public interface IBrepGeometryService
    {
        Brep ShrinkThenUntrimFace(BrepFace face);
        BrepRayHit GetClosestPointOnBrep(RhinoViewport viewport, System.Drawing.Point windowPoint, Brep brep);
        /// <summary>
        /// Takes the plane by ref so the method can replace it; the bool reports the outcome.
        /// </summary>
        bool TryFlipPlaneNormal(ref Plane plane);
        Transform BuildTransformFromPlane(Plane plane, double rotationDegrees, double scaleFactor);
        EdgeAlignedPlaneResult GetEdgeAlignedPlane(Brep brep, Point3d cursorPoint, Vector3d preferredNormal);
        EdgeSnapResult GetEdgeSnapResult(Brep brep, Point3d nearPoint);
        EdgeSnapIndicatorResult GetEdgeSnapIndicator(Brep brep, Point3d nearPoint);
        /// <summary>
        /// Nullable, so the method can report that no scale was found.
        /// </summary>
        double? GetBlockDataScale(Curve curve, BoundingBox bounds);
        Point3d? GetCurveCenter(Curve curve);
    }

    public interface IMultiBlockPairAnimationService
    {
        /// <summary>
        /// Returns a bool; overrideNormal may be null, and durationMs is given in milliseconds.
        /// </summary>
        bool AnimateToPairMidPoint(RhinoDoc doc, Point3d firstPoint, Point3d secondPoint, Vector3d pairSize, Brep brep, Vector3d? overrideNormal, int durationMs);
    }
}
