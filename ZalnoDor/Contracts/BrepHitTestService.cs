/*
 * Wraps the static BrepHitTest ray tests in one shared object for IBrepHitTestService, passing
 * arguments through and returning the static results unchanged.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using ZalnoDor.Core;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Singleton implementation of IBrepHitTestService that wraps the static BrepHitTest class.
    /// </summary>
    public sealed class BrepHitTestServiceImpl : IBrepHitTestService
    {
        private static readonly Lazy<BrepHitTestServiceImpl> _instance =
            new Lazy<BrepHitTestServiceImpl>(() => new BrepHitTestServiceImpl(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public static BrepHitTestServiceImpl Instance => _instance.Value;

        private BrepHitTestServiceImpl()
        {
        }

        /// <summary>
        /// A missed hit arrives as whatever Result the static method builds.
        /// </summary>
        public Result<BrepRayHit> RayShoot(Ray3d ray, Brep brep)
        {
            return ZalnoDor.Services.BrepHitTest.RayShoot(ray, brep);
        }

        /// <summary>
        /// Passes the viewport and window point through unchanged; any conversion of the window
        /// point into a ray happens in BrepHitTest.
        /// </summary>
        public Result<BrepRayHit> ViewportRayShoot(RhinoViewport viewport, System.Drawing.Point windowPoint, Brep brep)
        {
            return ZalnoDor.Services.BrepHitTest.ViewportRayShoot(viewport, windowPoint, brep);
        }
    }
}
