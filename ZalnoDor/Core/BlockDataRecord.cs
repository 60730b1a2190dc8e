/*
 * Plain data holder for one block. It stores the block's type, names, point array and parameter
 * array, plus the same type, points and parameters for a parent and a second parent. Every string
 * defaults to empty and every array to an empty array, so a freshly made record holds no nulls.
 */
using System;
using Rhino.DocObjects;

namespace ZalnoDor.Core
{
    /// <summary>
    /// Block data record with its own and parent geometry values
    /// </summary>
    public sealed class BlockDataRecord
    {
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public double[] Points { get; set; } = System.Array.Empty<double>();
        public double[] Params { get; set; } = System.Array.Empty<double>();
        public string ParentType { get; set; } = string.Empty;
        public double[] ParentPoints { get; set; } = System.Array.Empty<double>();
        public double[] ParentParams { get; set; } = System.Array.Empty<double>();
        /// <summary>
        /// Only the second parent also carries a name; the first parent has type, points and
        /// parameters only.
        /// </summary>
        public string SecondParentType { get; set; } = string.Empty;
        public double[] SecondParentPoints { get; set; } = System.Array.Empty<double>();
        public double[] SecondParentParams { get; set; } = System.Array.Empty<double>();
        public string SecondParentName { get; set; } = string.Empty;
    }
}
