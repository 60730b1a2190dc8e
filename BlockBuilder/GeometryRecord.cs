/*
 * Holds an entry's identity, its own points and params, and type, points, params and name data for
 * up to three parents, plus an optional recorded operation chain. Everything is kept as plain
 * strings, double arrays and the chain object, so the record can be serialized without holding
 * Rhino geometry.
 */
using System;

namespace BlockBuilder
{
    /// <summary>
    /// Primitive-only record for killed/ended geometry.
    /// No Rhino geometry references — only serializable primitives.
    /// </summary>
    [Serializable]
    public sealed class GeometryRecord
    {
        public string Type       { get; set; }
        public string EntryType  { get; set; }
        public string Name       { get; set; }
        public string SourceName { get; set; }
        /// <summary>
        /// Point arrays are flat doubles. The record itself does not check their length or
        /// grouping.
        /// </summary>
        public double[] Points   { get; set; }
        public double[] Params   { get; set; }
        public string ParentType       { get; set; }
        public double[] ParentPoints   { get; set; }
        public double[] ParentParams   { get; set; }
        public string SecondParentType   { get; set; }
        public double[] SecondParentPoints { get; set; }
        public double[] SecondParentParams { get; set; }
        public string SecondParentName   { get; set; }
        public string ThirdParentType { get; set; }
        public double[] ThirdParentPoints { get; set; }
        public double[] ThirdParentParams { get; set; }
        public string ThirdParentName { get; set; }

        /// <summary>Recorded operation chain — stores the entire operation sequence for deterministic reconstruction.</summary>
        public GeometryChain OperationChain { get; set; }

        /// <summary>
        /// Every string starts empty and every array starts as the shared Array.Empty instance, so
        /// a freshly built record needs no null checks. OperationChain is the only member left
        /// null.
        /// </summary>
        public GeometryRecord()
        {
            Type = string.Empty; EntryType = string.Empty; Name = string.Empty; SourceName = string.Empty;
            Points = Array.Empty<double>(); Params = Array.Empty<double>();
            ParentType = string.Empty; ParentPoints = Array.Empty<double>(); ParentParams = Array.Empty<double>();
            SecondParentType = string.Empty; SecondParentPoints = Array.Empty<double>(); SecondParentParams = Array.Empty<double>(); SecondParentName = string.Empty;
            ThirdParentType = string.Empty; ThirdParentPoints = Array.Empty<double>(); ThirdParentParams = Array.Empty<double>(); ThirdParentName = string.Empty;
            OperationChain = null;
        }
    }
}
