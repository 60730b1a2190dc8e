/*
 * Holds block data taken from Rhino as plain objects. PairDefinitionInfo joins two instance
 * definitions with a size token, a helper axis, two positions, a pair size vector, a block data
 * string and one transform per side. PlacementBlockInstanceInfo describes one placed instance with
 * its definition, position, bounding box and size token. PlacementBlockPairTuple groups two of
 * those. Every setter is private, so values are fixed once the constructor has run.
 */
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZalnoDor.Core
{
    public sealed class PairDefinitionInfo
    {
        public PairDefinitionInfo(
            InstanceDefinition first,
            InstanceDefinition second,
            string sizeToken,
            Vector3d helperAxis,
            Point3d firstPosition,
            Point3d secondPosition,
            Vector3d pairSize,
            string blockData,
            Transform firstTransform,
            Transform secondTransform)
        {
            First = first;
            Second = second;
            // A null token is stored as an empty string, so readers can compare or concatenate it
            // without checking for null.
            SizeToken = sizeToken ?? string.Empty;
            HelperAxis = helperAxis;
            FirstPosition = firstPosition;
            SecondPosition = secondPosition;
            PairSize = pairSize;
            // Null block data is also stored as an empty string.
            BlockData = blockData ?? string.Empty;
            FirstTransform = firstTransform;
            SecondTransform = secondTransform;
        }

        public InstanceDefinition First { get; private set; }

        public InstanceDefinition Second { get; private set; }

        public string SizeToken { get; private set; }

        public Vector3d HelperAxis { get; private set; }

        public Point3d FirstPosition { get; private set; }

        public Point3d SecondPosition { get; private set; }

        public Vector3d PairSize { get; private set; }

        public string BlockData { get; private set; }

        public Transform FirstTransform { get; private set; }

        public Transform SecondTransform { get; private set; }
    }

    public sealed class PlacementBlockInstanceInfo
    {
        public PlacementBlockInstanceInfo(InstanceObject instance, InstanceDefinition definition, Point3d position, BoundingBox boundingBox, string sizeToken)
        {
            Instance = instance;
            Definition = definition;
            Position = position;
            BoundingBox = boundingBox;
            // Same null-to-empty rule as the size token in PairDefinitionInfo.
            SizeToken = sizeToken ?? string.Empty;
        }

        public InstanceObject Instance { get; private set; }

        public InstanceDefinition Definition { get; private set; }

        public Point3d Position { get; private set; }

        public BoundingBox BoundingBox { get; private set; }

        public string SizeToken { get; private set; }
    }

    /// <summary>
    /// As a struct it is copied by value, and default(PlacementBlockPairTuple) has both First and
    /// Second null, so readers of a default value must handle missing entries.
    /// </summary>
    public struct PlacementBlockPairTuple
    {
        public PlacementBlockPairTuple(PlacementBlockInstanceInfo first, PlacementBlockInstanceInfo second)
        {
            First = first;
            Second = second;
        }

        public PlacementBlockInstanceInfo First { get; private set; }

        public PlacementBlockInstanceInfo Second { get; private set; }
    }
}
