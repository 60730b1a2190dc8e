/*
 * Gathers the picking and view helpers for block placement. BrepHitTest turns a viewport pixel
 * into a ray and finds the brep hit with a normal turned toward the viewer. The picker classes
 * wrap Rhino's GetObject prompts and definition lookups in Result values. The camera service sizes
 * a selection and hands it to the pair animation, while CameraAnimationService steps a viewport
 * camera toward a point over ten redraws.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using ZalnoDor.Contracts;
using ZalnoDor.Core;

namespace ZalnoDor.Services
{
    /// <summary>Where a view ray first meets a brep: point, face and the normal facing the viewer.</summary>
    public static class BrepHitTest
    {
        public static Result<BrepRayHit> ViewportRayShoot(RhinoViewport viewport, System.Drawing.Point windowPoint, Brep brep)
        {
            if (viewport == null) return Result<BrepRayHit>.Fail("No viewport");
            // A pixel that yields no frustum line fails here instead of shooting a ray.
            if (!viewport.GetFrustumLine(windowPoint.X, windowPoint.Y, out Line line))
                return Result<BrepRayHit>.Fail("No view ray at this point");
            return RayShoot(new Ray3d(line.From, line.Direction), brep);
        }

        public static Result<BrepRayHit> RayShoot(Ray3d ray, Brep brep)
        {
            if (brep == null || !brep.IsValid) return Result<BrepRayHit>.Fail("Invalid brep");
            // Only the first intersection is asked for (one reflection).
            var points = Intersection.RayShoot(ray, new GeometryBase[] { brep }, 1);
            if (points == null || points.Length == 0) return Result<BrepRayHit>.Fail("Ray misses the brep");

            // RayShoot gives only a point, so ClosestPoint recovers the face component and normal
            // there, with no distance limit.
            if (!brep.ClosestPoint(points[0], out Point3d point, out ComponentIndex component, out double _, out double _, double.MaxValue, out Vector3d normal))
                return Result<BrepRayHit>.Fail("No closest point on the brep");
            // A normal that cannot be unitized falls back to world Z.
            if (!normal.Unitize()) normal = Vector3d.ZAxis;
            // Flips a normal pointing along the ray so it faces the viewer: a ray down -Z hitting
            // an upward face keeps +Z, since (0,0,1)·(0,0,-1) = -1.
            if (normal * ray.Direction > 0) normal = -normal;
            return Result<BrepRayHit>.Ok(new BrepRayHit(point, normal, component));
        }
    }

    public static class BrepPicker
    {
        public static Result<ObjRef> GetBrep(RhinoDoc doc, string prompt, CancellationToken cancellationToken)
        {
            if (doc == null) return Result<ObjRef>.Fail("No document");
            // The token is checked only before the prompt and is not watched while GetObject
            // waits.
            if (cancellationToken.IsCancellationRequested) return Result<ObjRef>.Fail("Selection cancelled");
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(prompt);
                // Surfaces and polysurfaces are both accepted, and with sub-object selection off a
                // whole object comes back, not a face.
                go.GeometryFilter = ObjectType.Surface | ObjectType.Brep;
                go.SubObjectSelect = false;
                if (go.Get() != GetResult.Object) return Result<ObjRef>.Fail("Selection cancelled");
                return Result<ObjRef>.Ok(go.Object(0));
            }
        }
    }

    public sealed class BlockPickerImpl : IBlockPicker
    {
        public static BlockPickerImpl Instance { get; } = new BlockPickerImpl();

        private BlockPickerImpl()
        {
        }

        public Result<InstanceDefinition> GetDefinitionByName(RhinoDoc doc, string name)
        {
            // The true argument skips deleted definitions.
            var definition = doc?.InstanceDefinitions.Find(name, true);
            return definition != null ? Result<InstanceDefinition>.Ok(definition) : Result<InstanceDefinition>.Fail($"Block '{name}' not found");
        }

        /// <summary>Definitions whose name matches a wildcard pattern (* and ?), ignoring case.</summary>
        public Result<IReadOnlyList<InstanceDefinition>> GetDefinitionsByPattern(RhinoDoc doc, string pattern)
        {
            if (doc == null || string.IsNullOrEmpty(pattern)) return Result<IReadOnlyList<InstanceDefinition>>.Fail("No document or pattern");
            // Escaping first, then turning the escaped * and ? back into .* and ., keeps every
            // other character literal. The anchors force a whole-name match, so "Door*" matches
            // "door_12" but not "MyDoor".
            var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            var found = new List<InstanceDefinition>();
            for (int i = 0; i < doc.InstanceDefinitions.Count; i++)
            {
                var definition = doc.InstanceDefinitions[i];
                // Deleted definitions stay in the table and are filtered out here.
                if (definition != null && !definition.IsDeleted && regex.IsMatch(definition.Name)) found.Add(definition);
            }
            // No match is reported as a failure, not an empty success.
            return found.Count > 0
                ? Result<IReadOnlyList<InstanceDefinition>>.Ok(found)
                : Result<IReadOnlyList<InstanceDefinition>>.Fail($"No block matches '{pattern}'");
        }

        public Result<InstanceDefinition> PickBlockInstance(RhinoDoc doc, string prompt, CancellationToken cancellationToken = default)
        {
            if (doc == null) return Result<InstanceDefinition>.Fail("No document");
            if (cancellationToken.IsCancellationRequested) return Result<InstanceDefinition>.Fail("Selection cancelled");
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(prompt);
                go.GeometryFilter = ObjectType.InstanceReference;
                if (go.Get() != GetResult.Object) return Result<InstanceDefinition>.Fail("Selection cancelled");
                // The picked instance's definition is returned, not the instance itself.
                var definition = (go.Object(0).Object() as InstanceObject)?.InstanceDefinition;
                return definition != null ? Result<InstanceDefinition>.Ok(definition) : Result<InstanceDefinition>.Fail("Not a block instance");
            }
        }
    }

    public sealed class MultiBlockPickerImpl : IMultiBlockPicker
    {
        public static MultiBlockPickerImpl Instance { get; } = new MultiBlockPickerImpl();

        private MultiBlockPickerImpl()
        {
        }

        /// <summary>Two picked blocks as a pair, keyed by the first one's size token.</summary>
        public Result<IBlockPair> PickBlockPair(RhinoDoc doc, string firstPrompt, string secondPrompt, CancellationToken cancellationToken)
        {
            var first = BlockPickerImpl.Instance.PickBlockInstance(doc, firstPrompt, cancellationToken);
            // A cancelled first pick skips the second prompt.
            if (!first.Success) return Result<IBlockPair>.Fail(first.Error);
            var second = BlockPickerImpl.Instance.PickBlockInstance(doc, secondPrompt, cancellationToken);
            if (!second.Success) return Result<IBlockPair>.Fail(second.Error);
            return Result<IBlockPair>.Ok(new BlockPair(first.Value, second.Value, BlockPlacementUtilities.ExtractSizeToken(first.Value.Name)));
        }
    }

    public sealed class BlockCameraAnimationServiceImpl : IBlockCameraAnimationService
    {
        public static BlockCameraAnimationServiceImpl Instance { get; } = new BlockCameraAnimationServiceImpl();

        private BlockCameraAnimationServiceImpl()
        {
        }

        /// <summary>With auto-camera on, frames the selected block, or the first two for pair and multi modes.</summary>
        public void AnimateSelectionIfNeeded(RhinoDoc doc, Brep brep, BlockSelectionMode mode, IList<BlockInstanceInfo> selectedBlocks,
            SizeOption sizeOption, bool autoCamera, Func<BlockInstanceInfo, Vector3d> getSizeFunc = null)
        {
            if (!autoCamera || doc == null || selectedBlocks == null || selectedBlocks.Count == 0) return;
            var sizeOf = getSizeFunc ?? BlockInstanceSizeCalculator.Instance.GetBlockInstanceSize;
            var first = selectedBlocks[0];
            // In Single mode, or with one block, the first block is used for both sides, so the
            // size comes from it alone and the midpoint is its own position.
            var second = mode != BlockSelectionMode.Single && selectedBlocks.Count > 1 ? selectedBlocks[1] : first;
            var size = BlockSizingUtilities.ComputeTargetSize(sizeOf(first), sizeOf(second), sizeOption);
            AnimateToPairMidpoint(doc, first.Position, second.Position, size, brep);
        }

        public void AnimateToPairMidpoint(RhinoDoc doc, Point3d firstPoint, Point3d secondPoint, Vector3d pairSize, Brep brep)
        {
            MultiBlockPairAnimationService.AnimateToPairMidPoint(doc, firstPoint, secondPoint, pairSize, brep);
        }
    }
}

namespace ZalnoDor.Contracts
{
    /// <summary>Moves the camera of a view to look at a point, in steps over the given time.</summary>
    public static class CameraAnimationService
    {
        private const int FrameCount = 10;

        public static bool AnimateCameraToPoint(RhinoView view, Point3d targetPoint, Vector3d lookDirection, Vector3d orientationDirection, int durationMs, double targetDistance)
        {
            var request = new CameraAnimationRequest(view, targetPoint, lookDirection)
            {
                OrientationDirection = orientationDirection,
                DurationMs = durationMs,
                TargetDistance = targetDistance
            };
            return Animate(request);
        }

        private static bool Animate(CameraAnimationRequest request)
        {
            var viewport = request.View?.ActiveViewport;
            // An invalid target or a non-positive distance returns false without moving the
            // camera.
            if (viewport == null || !request.TargetPoint.IsValid || request.TargetDistance <= 0) return false;

            var look = request.LookDirection;
            // An invalid or zero look direction falls back to world Z.
            if (!look.IsValid || !look.Unitize()) look = Vector3d.ZAxis;
            // Target (0,0,0), look (0,0,5) and distance 10 give an end location of (0,0,10), since
            // the look is unitized first.
            var endLocation = request.TargetPoint + look * request.TargetDistance;
            var startLocation = viewport.CameraLocation;
            var startTarget = viewport.CameraTarget;

            for (int frame = 1; frame <= FrameCount; frame++)
            {
                // t runs 0.1, 0.2 … 1.0, so the last frame lands exactly on the end camera and the
                // unchanged start is never redrawn.
                double t = (double)frame / FrameCount;
                viewport.SetCameraLocations(Lerp(startTarget, request.TargetPoint, t), Lerp(startLocation, endLocation, t));
                request.View.Redraw();
                // Blocks the calling thread between frames but not after the last; 500 ms gives 50
                // ms per sleep by integer division.
                if (frame < FrameCount && request.DurationMs > 0) Thread.Sleep(request.DurationMs / FrameCount);
            }

            // The orientation direction runs across the screen.
            var up = Vector3d.CrossProduct(look, request.OrientationDirection);
            // When look and orientation are parallel the cross product is zero and the view keeps
            // its current up vector.
            if (up.IsValid && up.Unitize()) viewport.CameraUp = up;
            return true;
        }

        private static Point3d Lerp(Point3d a, Point3d b, double t) =>
            a.IsValid ? a + (b - a) * t : b;
    }
}
