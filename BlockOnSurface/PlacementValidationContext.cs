using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BlockOnSurface
{
    /// <summary>
    /// Container for aggregated validation data across the block-on-surface workflow.
    /// Used by PlacementContextValidator to validate the full operation context.
    /// </summary>
    public sealed class PlacementValidationContext
    {
        public RhinoDoc Document { get; set; }
        public IReadOnlyList<InstanceObject> SelectedBlocks { get; set; }
        public Brep TargetSurface { get; set; }
        public string LibraryPath { get; set; }
        public string SizeToken { get; set; }

        /// <summary>
        /// Document stays null here and must be assigned before validation uses it.
        /// </summary>
        public PlacementValidationContext()
        {
            // An empty list, not null, so an unset selection reads as zero blocks.
            SelectedBlocks = System.Array.Empty<InstanceObject>();
        }

        public PlacementValidationContext(RhinoDoc doc)
        {
            Document = doc;
            SelectedBlocks = System.Array.Empty<InstanceObject>();
        }
    }
}
