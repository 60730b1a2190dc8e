using Rhino.Geometry;
using System;

namespace BlockBuilder
{
    /// <summary>
    /// Represents a single entry in the block builder panel.
    /// </summary>
    public sealed class BuilderEntry
    {
        /// <summary>
        /// The type of entry (Point, Curve, or Surface).
        /// </summary>
        public BuilderEntryType Type { get; private set; }

        /// <summary>
        /// The display name of the entry.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The source name where this entry was imported from.
        /// </summary>
        public string SourceName { get; set; }

        /// <summary>
        /// The location in 3D space (for block placement).
        /// </summary>
        public Point3d Location { get; private set; }

        /// <summary>
        /// The original Rhino object ID (for reference purposes).
        /// </summary>
        public Guid ObjectId { get; set; }

        /// <summary>
        /// Whether this entry is checked for inclusion in operations.
        /// Entries are checked by default.
        /// </summary>
        public bool IsChecked { get; set; }

        /// <summary>
        /// Stored geometry type for reconstruction.
        /// </summary>
        public string StoredType { get; set; }

        /// <summary>
        /// Stored geometry points for reconstruction.
        /// </summary>
        public double[] StoredPoints { get; set; }

        /// <summary>
        /// Stored geometry parameters for reconstruction.
        /// </summary>
        public double[] StoredParams { get; set; }

        /// <summary>
        /// Parent curve type (if derived from another curve).
        /// </summary>
        public string ParentType { get; set; }

        /// <summary>
        /// Parent curve points.
        /// </summary>
        public double[] ParentPoints { get; set; }

        /// <summary>
        /// Parent curve parameters.
        /// </summary>
        public double[] ParentParams { get; set; }

        /// <summary>
        /// Second parent curve type (for surfaces between edges).
        /// </summary>
        public string SecondParentType { get; set; }

        /// <summary>
        /// Second parent curve name (for UI display).
        /// </summary>
        public string SecondParentName { get; set; }

        /// <summary>
        /// Second parent curve points.
        /// </summary>
        public double[] SecondParentPoints { get; set; }

        /// <summary>
        /// Second parent curve parameters.
        /// </summary>
        public double[] SecondParentParams { get; set; }

        /// <summary>
        /// Third parent curve type.
        /// </summary>
        public string ThirdParentType { get; set; }

        /// <summary>
        /// Third parent curve name.
        /// </summary>
        public string ThirdParentName { get; set; }

        /// <summary>
        /// Third parent curve points.
        /// </summary>
        public double[] ThirdParentPoints { get; set; }

        /// <summary>
        /// Third parent curve parameters.
        /// </summary>
        public double[] ThirdParentParams { get; set; }

        /// <summary>
        /// Operation chain from root source to this entry (non-destructive pipeline).
        /// </summary>
        public GeometryChain OperationChain { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BuilderEntry"/> class.
        /// </summary>
        /// <param name="type">The entry type.</param>
        /// <param name="name">The entry display name.</param>
        /// <param name="location">The 3D location.</param>
        /// <param name="objectId">The Rhino object ID.</param>
        public BuilderEntry(BuilderEntryType type, string name, Point3d location, Guid objectId)
            : this(type, name, string.Empty, location, objectId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BuilderEntry"/> class with source name tracking.
        /// </summary>
        /// <param name="type">The entry type.</param>
        /// <param name="name">The entry display name.</param>
        /// <param name="sourceName">The source name where this entry was imported from.</param>
        /// <param name="location">The 3D location.</param>
        /// <param name="objectId">The Rhino object ID.</param>
        public BuilderEntry(BuilderEntryType type, string name, string sourceName, Point3d location, Guid objectId)
        {
            // Every string and array is set non-null here, so a freshly built entry serializes
            // without null checks. The setters still accept null, and ToRecord substitutes empty
            // values.
            Type = type;
            Name = name;
            // A null source name is stored as empty. Name is stored exactly as passed.
            SourceName = sourceName ?? string.Empty;
            Location = location;
            ObjectId = objectId;
            // New entries start included in operations.
            IsChecked = true;
            StoredType = string.Empty;
            StoredPoints = Array.Empty<double>();
            StoredParams = Array.Empty<double>();
            ParentType = string.Empty;
            ParentPoints = Array.Empty<double>();
            ParentParams = Array.Empty<double>();
            SecondParentType = string.Empty;
            SecondParentName = string.Empty;
            SecondParentPoints = Array.Empty<double>();
            SecondParentParams = Array.Empty<double>();
            ThirdParentType = string.Empty;
            ThirdParentName = string.Empty;
            ThirdParentPoints = Array.Empty<double>();
            ThirdParentParams = Array.Empty<double>();
            OperationChain = null;
        }

        /// <summary>
        /// Converts this entry to a GeometryRecord for serialization.
        /// </summary>
        public GeometryRecord ToRecord()
        {
            // StoredType wins when set. The name-based guess is only a fallback for entries that
            // were never given a stored type.
            return new GeometryRecord
            {
                Type = string.IsNullOrEmpty(StoredType) ? GetTypeFromName() : StoredType,
                EntryType = Type.ToString(),
                Name = Name,
                SourceName = SourceName,
                Points = StoredPoints ?? Array.Empty<double>(),
                Params = StoredParams ?? Array.Empty<double>(),
                ParentType = ParentType ?? string.Empty,
                ParentPoints = ParentPoints ?? Array.Empty<double>(),
                ParentParams = ParentParams ?? Array.Empty<double>(),
                SecondParentType = SecondParentType ?? string.Empty,
                SecondParentPoints = SecondParentPoints ?? Array.Empty<double>(),
                SecondParentParams = SecondParentParams ?? Array.Empty<double>(),
                SecondParentName = SecondParentName ?? string.Empty,
                ThirdParentType = ThirdParentType ?? string.Empty,
                ThirdParentPoints = ThirdParentPoints ?? Array.Empty<double>(),
                ThirdParentParams = ThirdParentParams ?? Array.Empty<double>(),
                ThirdParentName = ThirdParentName ?? string.Empty,
                OperationChain = OperationChain
            };
        }

        /// <summary>
        /// Gets the geometry type name from the entry name.
        /// </summary>
        private string GetTypeFromName()
        {
            // Point entries are always typed "Point", whatever their name.
            if (Type == BuilderEntryType.Point)
                return "Point";
            // Prefix matching is case-sensitive. The returned token is the type string, not the
            // prefix: a name starting "Polyline" yields "PolyLine".
            if (Name.StartsWith("Line")) return "Line";
            if (Name.StartsWith("Circle")) return "Circle";
            if (Name.StartsWith("Rectangle")) return "Rectangle";
            if (Name.StartsWith("Polyline")) return "PolyLine";
            if (Name.StartsWith("Mirror")) return "Mirror";
            if (Name.StartsWith("Revolve")) return "Revolve";
            if (Name.StartsWith("Cap")) return "Cap";
            if (Name.StartsWith("Planar")) return "Planar";
            if (Name.StartsWith("ArrayPolar")) return "ArrayPolar";
            // With no known prefix, Curve entries become "Curve" and every other non-Point entry
            // becomes "Surface".
            return Type == BuilderEntryType.Curve ? "Curve" : "Surface";
        }
    }
}
