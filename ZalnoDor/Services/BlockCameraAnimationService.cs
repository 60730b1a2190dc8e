/*
 * Static facade that forwards camera animation requests to
 * BlockCameraAnimationServiceImpl.Instance. Service exposes that same instance through its
 * interface.
 */
using System;
using System.Collections.Generic;
using ZalnoDor.Contracts;
using Rhino;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    public static class BlockCameraAnimationService
    {
        public static IBlockCameraAnimationService Service => BlockCameraAnimationServiceImpl.Instance;

        public static void AnimateSelectionIfNeeded(
            RhinoDoc doc,
            Brep brep,
            ZalnoDor.Core.BlockSelectionMode mode,
            IList<ZalnoDor.Core.BlockInstanceInfo> selectedBlocks,
            ZalnoDor.Core.SizeOption sizeOption,
            bool autoCamera,
            Func<ZalnoDor.Core.BlockInstanceInfo, Vector3d> getSizeFunc)
        {
            // All arguments, including the size callback, are passed through unchanged.
            BlockCameraAnimationServiceImpl.Instance.AnimateSelectionIfNeeded(doc, brep, mode, selectedBlocks, sizeOption, autoCamera, getSizeFunc);
        }
    }
}
