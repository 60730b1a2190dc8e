/*
 * Wraps one Rhino block instance with its definition, insertion position, bounding box and size
 * token, and pairs two such wrappers in a small value type. All properties are set only in the
 * constructors and have private setters, so neither type changes after it is built.
 */
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZalnoDor.Core
{
    /// <summary>
    /// Block instance information wrapper
    /// </summary>
    public sealed class BlockInstanceInfo
    {
        public InstanceObject Instance { get; private set; }
        public InstanceDefinition Definition { get; private set; }
        public Point3d Position { get; private set; }
        public BoundingBox BoundingBox { get; private set; }
        public string SizeToken { get; private set; }

        public BlockInstanceInfo(InstanceObject instance, InstanceDefinition definition, 
            Point3d position, BoundingBox boundingBox, string sizeToken)
        {
            Instance = instance;
            Definition = definition;
            Position = position;
            BoundingBox = boundingBox;
            // A null token is stored as empty, so readers can compare SizeToken without checking
            // for null.
            SizeToken = sizeToken ?? string.Empty;
        }
    }

    /// <summary>
    /// Block pair tuple for structured pairing
    /// </summary>
    public struct BlockPairTuple
    {
        /// <summary>
        /// Because this is a struct, a default BlockPairTuple has both First and Second set to
        /// null.
        /// </summary>
        public BlockInstanceInfo First { get; private set; }
        public BlockInstanceInfo Second { get; private set; }

        public BlockPairTuple(BlockInstanceInfo first, BlockInstanceInfo second)
        {
            First = first;
            Second = second;
        }
    }
}
