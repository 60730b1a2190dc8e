using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BlockBuilder
{
    /// <summary>
    /// Complete geometry pipeline: base curve + list of operation steps.
    /// Serializable chain of operations.
    /// </summary>
    public sealed class GeometryChain
    {
        /// <summary>
        /// Base curve type: "Circle", "Line", "PolyLine", "Arc", "Curve", "Point"
        /// </summary>
        public string BaseCurveType { get; set; }

        /// <summary>
        /// Base curve geometry data points
        /// </summary>
        public double[] BaseCurvePoints { get; set; }

        /// <summary>
        /// Base curve parameters (e.g., radius for Circle)
        /// </summary>
        public double[] BaseCurveParams { get; set; }

        /// <summary>
        /// Pipeline steps in order of execution
        /// </summary>
        public List<OperationStep> Operations { get; set; }

        /// <summary>
        /// A fresh chain has no null members, so Serialize and IsValid can run on it at once.
        /// </summary>
        public GeometryChain()
        {
            BaseCurveType = "";
            BaseCurvePoints = Array.Empty<double>();
            BaseCurveParams = Array.Empty<double>();
            Operations = new List<OperationStep>();
        }

        #region Factory Methods

        /// <summary>
        /// Creates chain from base curve (from existing BuilderEntry storage).
        /// </summary>
        public static GeometryChain FromCurve(string curveType, double[] points, double[] parameters = null)
        {
            // Null arguments become empty arrays; non-null arrays are kept by reference, so later
            // changes by the caller show in the chain.
            return new GeometryChain
            {
                BaseCurveType = curveType ?? "",
                BaseCurvePoints = points ?? Array.Empty<double>(),
                BaseCurveParams = parameters ?? Array.Empty<double>(),
                Operations = new List<OperationStep>()
            };
        }

        #endregion

        #region Fluent API

        /// <summary>
        /// Adds an operation step to the chain.
        /// </summary>
        public GeometryChain Then(OperationStep step)
        {
            // Null steps are ignored. This mutates and returns the same instance, so every holder
            // of this chain sees the new step.
            if (step != null)
                Operations.Add(step);
            return this;
        }

        /// <summary>
        /// Adds a Planar operation (closes curve into surface).
        /// </summary>
        public GeometryChain ThenPlanar()
        {
            return Then(OperationStep.Planar());
        }

        /// <summary>
        /// Adds a Revolve operation around axis defined by array.
        /// </summary>
        public GeometryChain ThenRevolve(double[] axisData)
        {
            return Then(OperationStep.Revolve(axisData));
        }

        /// <summary>
        /// Adds a Revolve operation around axis line.
        /// </summary>
        public GeometryChain ThenRevolve(Line axis)
        {
            return Then(OperationStep.Revolve(axis));
        }

        /// <summary>
        /// Adds a Cap operation (closes the shape).
        /// </summary>
        public GeometryChain ThenCap()
        {
            return Then(OperationStep.Cap());
        }

        /// <summary>
        /// Adds an Extrude operation along direction by distance.
        /// </summary>
        public GeometryChain ThenExtrude(Vector3d direction, double distance)
        {
            return Then(OperationStep.Extrude(direction, distance));
        }

        /// <summary>
        /// Adds a Mirror operation across plane defined by array.
        /// </summary>
        public GeometryChain ThenMirror(double[] planeData)
        {
            return Then(OperationStep.Mirror(planeData));
        }

        /// <summary>
        /// Adds a Mirror operation across plane.
        /// </summary>
        public GeometryChain ThenMirror(Plane plane)
        {
            return Then(OperationStep.Mirror(plane));
        }

        /// <summary>
        /// Adds an ArrayPolar operation with rotation parameters.
        /// </summary>
        public GeometryChain ThenArrayPolar(double[] rotationParams)
        {
            return Then(OperationStep.ArrayPolar(rotationParams));
        }

        /// <summary>
        /// Adds an ArrayPolar operation with angle and axis.
        /// </summary>
        public GeometryChain ThenArrayPolar(double angle, Line axis)
        {
            return Then(OperationStep.ArrayPolar(angle, axis));
        }

        /// <summary>
        /// Adds a Scale operation from center by factor.
        /// </summary>
        public GeometryChain ThenScale(Point3d center, double factor)
        {
            return Then(OperationStep.Scale(center, factor));
        }

        /// <summary>
        /// Adds a Rotate operation by angle around axis.
        /// </summary>
        public GeometryChain ThenRotate(double angle, Line axis)
        {
            return Then(OperationStep.Rotate(angle, axis));
        }

        /// <summary>
        /// Adds a Move operation by translation vector.
        /// </summary>
        public GeometryChain ThenMove(Vector3d translation)
        {
            return Then(OperationStep.Move(translation));
        }

        #endregion

        #region Validation

        /// <summary>
        /// Validates the chain structure.
        /// </summary>
        public bool IsValid(out string error)
        {
            error = null;

            if (string.IsNullOrEmpty(BaseCurveType))
            {
                error = "Chain has no base curve type.";
                return false;
            }

            if (BaseCurvePoints == null || BaseCurvePoints.Length == 0)
            {
                error = "Chain has no base curve points.";
                return false;
            }

            // Only null steps and empty type names fail; names are not checked against
            // OperationType, so an unknown type passes.
            foreach (var op in Operations)
            {
                if (op == null || string.IsNullOrEmpty(op.Type))
                {
                    error = "Chain contains invalid operation step.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validates the chain structure.
        /// </summary>
        public bool IsValid()
        {
            return IsValid(out _);
        }

        #endregion

        #region Clone

        /// <summary>
        /// Creates a deep copy of this chain.
        /// </summary>
        public GeometryChain Clone()
        {
            // Arrays and steps are copied, so editing the clone's data never touches this chain.
            var clone = new GeometryChain
            {
                BaseCurveType = BaseCurveType,
                BaseCurvePoints = BaseCurvePoints != null ? (double[])BaseCurvePoints.Clone() : Array.Empty<double>(),
                BaseCurveParams = BaseCurveParams != null ? (double[])BaseCurveParams.Clone() : Array.Empty<double>(),
                Operations = new List<OperationStep>()
            };

            foreach (var op in Operations)
            {
                clone.Operations.Add(new OperationStep(
                    op.Type,
                    op.Data != null ? (double[])op.Data.Clone() : Array.Empty<double>()));
            }

            return clone;
        }

        /// <summary>
        /// Clones and extends with new operation.
        /// </summary>
        public GeometryChain Extend(OperationStep newOperation)
        {
            // Unlike Then, this leaves the current chain unchanged and returns a new one.
            var clone = Clone();
            if (newOperation != null)
                clone.Operations.Add(newOperation);
            return clone;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Serializes to string.
        /// Format: "BaseType:points:params|OpType:val1|OpType2:val2..."
        /// </summary>
        public string Serialize()
        {
            // Example: a Circle with points 0,0,0,0,0,1 and radius 5, then Planar and an Extrude
            // of 10 along Z, gives "Circle:0,0,0,0,0,1:5|Planar:|Extrude:0,0,1,10".
            var sb = new System.Text.StringBuilder();

            // Base curve
            sb.Append(BaseCurveType ?? "");
            sb.Append(':');
            // Invariant culture keeps the decimal separator a dot, so it cannot clash with the
            // comma between values and parses back under any locale.
            sb.Append(BaseCurvePoints != null ? string.Join(",", Array.ConvertAll(BaseCurvePoints, d => d.ToString(CultureInfo.InvariantCulture))) : "");
            sb.Append(':');
            sb.Append(BaseCurveParams != null ? string.Join(",", Array.ConvertAll(BaseCurveParams, d => d.ToString(CultureInfo.InvariantCulture))) : "");

            // Operations
            foreach (var op in Operations)
            {
                // '|', ':' and ',' are the separators, so a type name containing any of them will
                // not parse back into the same chain.
                sb.Append('|');
                sb.Append(op.Serialize());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Deserializes from string.
        /// </summary>
        public static GeometryChain Deserialize(string s)
        {
            // Null or empty input yields null, not an empty chain, so callers must check before
            // use.
            if (string.IsNullOrEmpty(s))
                return null;

            var chain = new GeometryChain();
            var parts = s.Split('|');

            if (parts.Length > 0)
            {
                // First part is base curve
                var baseParts = parts[0].Split(':');
                if (baseParts.Length >= 1)
                    chain.BaseCurveType = baseParts[0];
                // A missing section leaves the constructor's empty array; sections after the third
                // are ignored.
                if (baseParts.Length >= 2)
                    chain.BaseCurvePoints = ParseDoubles(baseParts[1]);
                if (baseParts.Length >= 3)
                    chain.BaseCurveParams = ParseDoubles(baseParts[2]);
            }

            // Rest are operations
            for (int i = 1; i < parts.Length; i++)
            {
                // Empty segments, as in "a||b", give null and are skipped, so step positions can
                // differ from the segment count.
                var op = OperationStep.Deserialize(parts[i]);
                if (op != null)
                    chain.Operations.Add(op);
            }

            return chain;
        }

        private static double[] ParseDoubles(string s)
        {
            if (string.IsNullOrEmpty(s))
                return Array.Empty<double>();

            var parts = s.Split(',');
            var result = new List<double>();
            foreach (var p in parts)
            {
                // Tokens that do not parse are dropped, not kept as zero, so "1,x,3" yields [1, 3]
                // and later values shift one place.
                if (double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    result.Add(v);
            }
            return result.ToArray();
        }

        #endregion
    }
}
