using System;
using Rhino;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Reconstructs geometry from a GeometryChain.
    /// Takes stored base curve + operation steps and applies them in sequence.
    /// </summary>
    public static class ChainReconstructor
    {
        /// <summary>
        /// Reconstructs geometry from chain: base curve + operations.
        /// Returns Result with either reconstructed geometry or error message.
        /// </summary>
        public static ChainResult<GeometryBase> TryReconstruct(GeometryChain chain)
        {
            if (chain == null)
            {
                return ChainResult<GeometryBase>.Fail("Chain is null.");
            }

            string validationError;
            // Validation runs before any geometry is built, so an invalid chain fails without
            // reconstruction work.
            if (!chain.IsValid(out validationError))
            {
                return ChainResult<GeometryBase>.Fail(validationError);
            }

            // Step 1: Create base geometry
            var baseResult = GeometryReconstructor.ReconstructCurve(
                chain.BaseCurveType,
                chain.BaseCurvePoints,
                chain.BaseCurveParams);
            if (baseResult == null)
            {
                return ChainResult<GeometryBase>.Fail(
                    "Failed to reconstruct base curve: " + chain.BaseCurveType);
            }

            GeometryBase current = baseResult;

            // Step 2: Apply operations sequentially
            for (int i = 0; i < chain.Operations.Count; i++)
            {
                var op = chain.Operations[i];
                var applyResult = ApplyOperationSafe(current, op);
                if (!applyResult.Success)
                {
                    return ChainResult<GeometryBase>.Fail(applyResult.Error,
                        failedIndex: i);
                }
                current = applyResult.Value;
            }

            // Logged on every successful reconstruction, including calls made through the
            // convenience methods.
            RhinoApp.WriteLine("[ChainReconstructor] Successfully reconstructed chain with {0} operations",
                chain.Operations.Count);

            return ChainResult<GeometryBase>.Ok(current);
        }

        /// <summary>
        /// Convenience: reconstructs and returns as Brep if possible.
        /// </summary>
        public static ChainResult<Brep> TryGetBrep(GeometryChain chain)
        {
            var result = TryReconstruct(chain);
            if (!result.Success)
            {
                // The failing operation index is carried through, so callers can see which step
                // broke.
                return ChainResult<Brep>.Fail(result.Error, result.FailedOperationIndex);
            }

            var brep = result.Value as Brep;
            if (brep != null)
            {
                return ChainResult<Brep>.Ok(brep);
            }

            // A successful chain that ends in a non-Brep still fails here. The message names the
            // actual type, and is blank if the value is null.
            return ChainResult<Brep>.Fail(
                "Reconstructed geometry is not a Brep (got " + result.Value?.GetType().Name + ").");
        }

        /// <summary>
        /// Convenience: reconstructs and returns as Curve if possible.
        /// </summary>
        public static ChainResult<Curve> TryGetCurve(GeometryChain chain)
        {
            var result = TryReconstruct(chain);
            if (!result.Success)
            {
                return ChainResult<Curve>.Fail(result.Error, result.FailedOperationIndex);
            }

            var curve = result.Value as Curve;
            if (curve != null)
            {
                return ChainResult<Curve>.Ok(curve);
            }

            return ChainResult<Curve>.Fail(
                "Reconstructed geometry is not a Curve (got " + result.Value?.GetType().Name + ").");
        }

        /// <summary>
        /// Applies a single operation and wraps in safe error handling.
        /// </summary>
        private static ChainResult<GeometryBase> ApplyOperationSafe(
            GeometryBase input, OperationStep op)
        {
            try
            {
                var result = ApplyOperation(input, op);
                // A null from an operation, including an unknown type or wrong input kind, is
                // turned into a failure here. This stops it being passed on to the next step.
                if (result == null)
                {
                    return ChainResult<GeometryBase>.Fail(
                        "Operation '" + op.Type + "' returned null.");
                }
                return ChainResult<GeometryBase>.Ok(result);
            }
            catch (Exception ex)
            {
                return ChainResult<GeometryBase>.Fail(
                    "Operation '" + op.Type + "' threw exception: " + ex.Message);
            }
        }

        // ── Legacy compatibility methods ────────────────────────────────────

        /// <summary>
        /// Reconstructs geometry from chain: base curve + operations.
        /// Returns null if reconstruction fails (errors printed to RhinoApp).
        /// </summary>
        public static GeometryBase Reconstruct(GeometryChain chain)
        {
            var result = TryReconstruct(chain);
            if (!result.Success)
            {
                // The legacy methods log the error and return null, losing the failed index.
                // GetBrep and GetCurve also return null when the type does not match, and the two
                // cases cannot be told apart.
                RhinoApp.WriteLine("[ChainReconstructor] " + result.Error);
                return null;
            }
            return result.Value;
        }

        /// <summary>
        /// Convenience: reconstructs and returns as Brep if possible.
        /// </summary>
        public static Brep GetBrep(GeometryChain chain)
        {
            return Reconstruct(chain) as Brep;
        }

        /// <summary>
        /// Convenience: reconstructs and returns as Curve if possible.
        /// </summary>
        public static Curve GetCurve(GeometryChain chain)
        {
            return Reconstruct(chain) as Curve;
        }

        // ── Operation application ────────────────────────────────────────────

        private static GeometryBase ApplyOperation(GeometryBase input, OperationStep op)
        {
            // Only Cap uses this. With no active document it falls back to 0.001.
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Matching is exact and case-sensitive. Any other spelling falls to the default branch
            // and fails the chain.
            switch (op.Type)
            {
                case "Planar":
                    return ApplyPlanar(input);

                case "Revolve":
                    return ApplyRevolve(input, op.Data);

                case "Cap":
                    return ApplyCap(input, tolerance);

                case "Extrude":
                    return ApplyExtrude(input, op.Data);

                case "Mirror":
                    return ApplyMirror(input, op.Data);

                case "ArrayPolar":
                    return ApplyArrayPolar(input, op.Data);

                case "Scale":
                    return ApplyScale(input, op.Data);

                case "Rotate":
                    return ApplyRotate(input, op.Data);

                case "Move":
                    return ApplyMove(input, op.Data);

                default:
                    RhinoApp.WriteLine("[ChainReconstructor] Unknown operation type: " + op.Type);
                    return null;
            }
        }

        // ── Individual operations ────────────────────────────────────────────

        /// <summary>
        /// Creates planar surface from closed planar curve.
        /// </summary>
        private static GeometryBase ApplyPlanar(GeometryBase input)
        {
            if (input is Curve curve)
            {
                var breps = Brep.CreatePlanarBreps(curve);
                if (breps == null || breps.Length == 0) return null;
                // Only the first Brep is kept when the curve yields several.
                return breps[0];
            }
            return null;
        }

        /// <summary>
        /// Creates revolved surface from curve around world Z or custom axis.
        /// </summary>
        private static GeometryBase ApplyRevolve(GeometryBase input, double[] data)
        {
            if (!(input is Curve curve)) return null;

            Line axis;
            // With fewer than 6 values the axis is world Z through the origin. The revolution
            // always covers a full 0 to 2π turn.
            if (data != null && data.Length >= 6)
            {
                axis = new Line(
                    new Point3d(data[0], data[1], data[2]),
                    new Point3d(data[3], data[4], data[5]));
            }
            else
            {
                axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
            }

            var revSurface = RevSurface.Create(curve, axis, 0.0, 2.0 * Math.PI);
            return revSurface?.ToBrep();
        }

        /// <summary>
        /// Caps planar holes in a Brep.
        /// </summary>
        private static GeometryBase ApplyCap(GeometryBase input, double tolerance)
        {
            if (input is Brep brep)
            {
                // Only Breps can be capped. CapPlanarHoles' null result fails the step.
                return brep.CapPlanarHoles(tolerance);
            }
            return null;
        }

        /// <summary>
        /// Extrudes curve along direction vector.
        /// data[0..2] = direction, data[3] = distance
        /// </summary>
        private static GeometryBase ApplyExtrude(GeometryBase input, double[] data)
        {
            if (!(input is Curve curve)) return null;
            if (data == null || data.Length < 4) return null;

            var direction = new Vector3d(data[0], data[1], data[2]);
            double distance = data[3];
            // The stored vector only supplies the direction; its length is discarded. Direction
            // (0,0,5) with distance 2 gives an extrusion of (0,0,2).
            direction.Unitize();
            direction *= distance;

            return Surface.CreateExtrusion(curve, direction)?.ToBrep();
        }

        /// <summary>
        /// Mirrors geometry across plane defined by point + x axis + y axis.
        /// data[0..2] = plane origin, data[3..5] = x axis, data[6..8] = y axis
        /// </summary>
        private static GeometryBase ApplyMirror(GeometryBase input, double[] data)
        {
            if (data == null || data.Length < 9) return null;

            var origin = new Point3d(data[0], data[1], data[2]);
            var xAxis = new Vector3d(data[3], data[4], data[5]);
            var yAxis = new Vector3d(data[6], data[7], data[8]);
            // The mirror plane contains both axes. Origin (0,0,0), x (1,0,0), y (0,1,0) mirrors
            // across world XY, negating z.
            var plane = new Plane(origin, xAxis, yAxis);

            // Every transform works on a duplicate, so the input from the previous step is left
            // unchanged.
            var result = input.Duplicate();
            result.Transform(Transform.Mirror(plane));
            return result;
        }

        /// <summary>
        /// Rotates geometry around axis from center point.
        /// data[0] = angle (rad), data[1..3] = center, data[4..6] = axis direction
        /// </summary>
        private static GeometryBase ApplyArrayPolar(GeometryBase input, double[] data)
        {
            if (data == null || data.Length < 7) return null;

            double angle = data[0];
            var center = new Point3d(data[1], data[2], data[3]);
            // data[4..6] is read as a point, and the axis is that point minus the center. Center
            // (1,1,0) with point (1,1,1) gives axis (0,0,1). One rotated copy is returned and the
            // angle is in radians.
            var axis = new Point3d(data[4], data[5], data[6]) - center;

            var result = input.Duplicate();
            result.Transform(Transform.Rotation(angle, axis, center));
            return result;
        }

        /// <summary>
        /// Scales geometry uniformly from base point.
        /// data[0..2] = base point, data[3] = factor
        /// </summary>
        private static GeometryBase ApplyScale(GeometryBase input, double[] data)
        {
            if (data == null || data.Length < 4) return null;

            var basePoint = new Point3d(data[0], data[1], data[2]);
            double factor = data[3];

            var result = input.Duplicate();
            // Uniform scale about the base point. A factor of 2 doubles every distance from that
            // point.
            result.Transform(Transform.Scale(basePoint, factor));
            return result;
        }

        /// <summary>
        /// Rotates geometry by angle around axis.
        /// data[0] = angle (rad), data[1..3] = center, data[4..6] = axis direction
        /// </summary>
        private static GeometryBase ApplyRotate(GeometryBase input, double[] data)
        {
            if (data == null || data.Length < 7) return null;

            double angle = data[0];
            var center = new Point3d(data[1], data[2], data[3]);
            // As in ApplyArrayPolar, data[4..6] is a point on the axis, not a direction.
            var axis = new Point3d(data[4], data[5], data[6]) - center;

            var result = input.Duplicate();
            result.Transform(Transform.Rotation(angle, axis, center));
            return result;
        }

        /// <summary>
        /// Moves geometry by vector.
        /// data[0..2] = translation vector
        /// </summary>
        private static GeometryBase ApplyMove(GeometryBase input, double[] data)
        {
            if (data == null || data.Length < 3) return null;

            var translation = new Vector3d(data[0], data[1], data[2]);
            var result = input.Duplicate();
            result.Transform(Transform.Translation(translation));
            return result;
        }
    }
}
