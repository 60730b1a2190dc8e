using Rhino.Geometry;
using System;
using System.Globalization;

namespace BlockBuilder
{
    /// <summary>
    /// A single step in a geometry pipeline.
    /// Encapsulates operation type and its parameters.
    /// </summary>
    public sealed class OperationStep
    {
        /// <summary>
        /// Operation type (use OperationType constants).
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Operation parameters as double array.
        /// Format depends on operation type.
        /// Empty array for operations without parameters (e.g., Planar, Cap).
        /// </summary>
        public double[] Data { get; set; }

        /// <summary>
        /// An empty Type is rejected by GeometryChain.IsValid, so a step built here needs Type set
        /// before use.
        /// </summary>
        public OperationStep()
        {
            Type = "";
            Data = Array.Empty<double>();
        }

        /// <summary>
        /// A null type serializes as ":" and reads back with an empty type.
        /// </summary>
        public OperationStep(string type)
        {
            Type = type;
            Data = Array.Empty<double>();
        }

        public OperationStep(string type, double[] data)
        {
            Type = type;
            // Null data becomes an empty array, so Data is non-null after any constructor.
            Data = data ?? Array.Empty<double>();
        }

        #region Factory Methods

        /// <summary>
        /// No parameter operations
        /// </summary>
        public static OperationStep Planar()
        {
            return new OperationStep(OperationType.Planar);
        }

        /// <summary>
        /// Revolve with axis data [fromX, fromY, fromZ, toX, toY, toZ]
        /// </summary>
        public static OperationStep Revolve(double[] axisData)
        {
            // The array is kept by reference, as in every raw-array factory here, so later edits
            // by the caller change the step.
            return new OperationStep(OperationType.Revolve, axisData);
        }

        /// <summary>
        /// Revolve with axis line
        /// </summary>
        public static OperationStep Revolve(Line axis)
        {
            // Six values: axis start point, then end point.
            return new OperationStep(OperationType.Revolve, new double[]
            {
                axis.From.X, axis.From.Y, axis.From.Z,
                axis.To.X, axis.To.Y, axis.To.Z
            });
        }

        /// <summary>
        /// Cap operation (no parameters)
        /// </summary>
        public static OperationStep Cap()
        {
            return new OperationStep(OperationType.Cap);
        }

        /// <summary>
        /// Extrude along direction with distance
        /// </summary>
        public static OperationStep Extrude(Vector3d direction, double distance)
        {
            // Four values; the direction is stored as given, not unitized, and the distance
            // follows it.
            return new OperationStep(OperationType.Extrude, new double[]
            {
                direction.X, direction.Y, direction.Z, distance
            });
        }

        /// <summary>
        /// Extrude with raw data [dirX, dirY, dirZ, distance]
        /// </summary>
        public static OperationStep Extrude(double[] extrudeData)
        {
            return new OperationStep(OperationType.Extrude, extrudeData);
        }

        /// <summary>
        /// Loft with multiple curve data sets (each is a serialized curve)
        /// </summary>
        public static OperationStep Loft(double[] curveData)
        {
            // No layout is checked here; the array is stored as passed.
            return new OperationStep(OperationType.Loft, curveData);
        }

        /// <summary>
        /// Sweep along rail
        /// </summary>
        public static OperationStep Sweep(double[] railData)
        {
            return new OperationStep(OperationType.Sweep, railData);
        }

        /// <summary>
        /// Mirror along plane
        /// </summary>
        public static OperationStep Mirror(double[] planeData)
        {
            return new OperationStep(OperationType.Mirror, planeData);
        }

        /// <summary>
        /// Mirror along plane
        /// </summary>
        public static OperationStep Mirror(Plane plane)
        {
            return new OperationStep(OperationType.Mirror, PlaneToData(plane));
        }

        /// <summary>
        /// ArrayPolar with rotation parameters
        /// </summary>
        public static OperationStep ArrayPolar(double[] rotationParams)
        {
            return new OperationStep(OperationType.ArrayPolar, rotationParams);
        }

        /// <summary>
        /// ArrayPolar with axis and angle
        /// </summary>
        public static OperationStep ArrayPolar(double angle, Line axis)
        {
            // Seven values: angle first, then the axis start and end points.
            return new OperationStep(OperationType.ArrayPolar, new double[]
            {
                angle,
                axis.From.X, axis.From.Y, axis.From.Z,
                axis.To.X, axis.To.Y, axis.To.Z
            });
        }

        /// <summary>
        /// Scale from center by factor
        /// </summary>
        public static OperationStep Scale(Point3d center, double factor)
        {
            return new OperationStep(OperationType.Scale, new double[]
            {
                center.X, center.Y, center.Z, factor
            });
        }

        /// <summary>
        /// Scale with raw data [centerX, centerY, centerZ, factor]
        /// </summary>
        public static OperationStep Scale(double[] scaleData)
        {
            return new OperationStep(OperationType.Scale, scaleData);
        }

        /// <summary>
        /// Rotate by angle around axis
        /// </summary>
        public static OperationStep Rotate(double angle, Line axis)
        {
            return new OperationStep(OperationType.Rotate, new double[]
            {
                angle,
                axis.From.X, axis.From.Y, axis.From.Z,
                axis.To.X, axis.To.Y, axis.To.Z
            });
        }

        /// <summary>
        /// Rotate with raw data [angle, 6 values for axis]
        /// </summary>
        public static OperationStep Rotate(double[] rotateData)
        {
            return new OperationStep(OperationType.Rotate, rotateData);
        }

        /// <summary>
        /// Move/translate by vector
        /// </summary>
        public static OperationStep Move(Vector3d translation)
        {
            return new OperationStep(OperationType.Move, new double[]
            {
                translation.X, translation.Y, translation.Z
            });
        }

        /// <summary>
        /// Move with raw data [dx, dy, dz]
        /// </summary>
        public static OperationStep Move(double[] moveData)
        {
            return new OperationStep(OperationType.Move, moveData);
        }

        /// <summary>
        /// Boolean Union (no parameters needed - works on inputs)
        /// </summary>
        public static OperationStep BooleanUnion()
        {
            return new OperationStep(OperationType.BooleanUnion);
        }

        /// <summary>
        /// Boolean Difference (no parameters needed - works on inputs)
        /// </summary>
        public static OperationStep BooleanDifference()
        {
            return new OperationStep(OperationType.BooleanDifference);
        }

        /// <summary>
        /// Boolean Intersection (no parameters needed - works on inputs)
        /// </summary>
        public static OperationStep BooleanIntersection()
        {
            return new OperationStep(OperationType.BooleanIntersection);
        }

        /// <summary>
        /// Join curves (no parameters needed)
        /// </summary>
        public static OperationStep Join()
        {
            return new OperationStep(OperationType.Join);
        }

        /// <summary>
        /// Create operation from type string and data
        /// </summary>
        public static OperationStep Create(string type, double[] data)
        {
            // The type is not checked against OperationType, so unknown names are accepted.
            return new OperationStep(type, data);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Stores origin plus the axis vectors themselves, unlike GeometryStorage.PlaneToPoints,
        /// which stores origin plus axis tips; see the example there.
        /// </summary>
        private static double[] PlaneToData(Plane plane)
        {
            return new double[]
            {
                plane.Origin.X, plane.Origin.Y, plane.Origin.Z,
                plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z,
                plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z
            };
        }

        /// <summary>
        /// Serializes to string: "Type:val1,val2,..." or "Type:" for empty data.
        /// </summary>
        public string Serialize()
        {
            // Null and empty Data both give "Type:", which reads back as an empty array, so a
            // round trip never restores a null Data.
            if (Data is null || Data.Length == 0)
                return $"{Type}:";
            // Invariant culture keeps '.' as the decimal separator, so values cannot clash with
            // the commas between them.
            return $"{Type}:{string.Join(",", Array.ConvertAll(Data, d => d.ToString(CultureInfo.InvariantCulture)))}";
        }

        /// <summary>
        /// Deserializes from "Type:val1,val2,..." format.
        /// </summary>
        public static OperationStep Deserialize(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            // Splits at the first colon only, so a type name must not contain ':'. With no colon
            // the whole string is the type and Data is empty.
            int colon = s.IndexOf(':');
            if (colon < 0)
                return new OperationStep(s);

            string type = s.Substring(0, colon);
            string dataStr = s.Substring(colon + 1);

            if (string.IsNullOrEmpty(dataStr))
                return new OperationStep(type);

            var parts = dataStr.Split(',');
            var data = new System.Collections.Generic.List<double>();
            foreach (var p in parts)
            {
                // Unparsable tokens are dropped, so "Move:1,abc,3" yields [1, 3] and 3 lands in
                // the dy slot.
                if (double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    data.Add(v);
            }

            return new OperationStep(type, data.ToArray());
        }

        #endregion
    }
}
