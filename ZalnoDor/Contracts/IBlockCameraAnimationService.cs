/*
 * Declares the camera moves used after picking blocks on a brep: one that depends on the selection
 * mode and settings, and one that frames the midpoint of a pair.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using ZalnoDor.Core;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block camera animation operations.
    /// </summary>
    public interface IBlockCameraAnimationService
    {
        /// <summary>
        /// getSizeFunc is optional and defaults to null, so callers may omit a per-block size
        /// function.
        /// </summary>
        void AnimateSelectionIfNeeded(
            RhinoDoc doc,
            Brep brep,
            BlockSelectionMode mode,
            IList<BlockInstanceInfo> selectedBlocks,
            SizeOption sizeOption,
            bool autoCamera,
            Func<BlockInstanceInfo, Vector3d> getSizeFunc = null);

        void AnimateToPairMidpoint(
            RhinoDoc doc,
            Point3d firstPoint,
            Point3d secondPoint,
            Vector3d pairSize,
            Brep brep);
    }
}
