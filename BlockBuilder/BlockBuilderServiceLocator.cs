using ZalnoDor.Enhancements;

namespace BlockBuilder
{
    /// <summary>
    /// Service locator for BlockBuilder services.
    /// </summary>
    public static class BlockBuilderServiceLocator
    {
        /// <summary>
        /// Gets the geometry operation service.
        /// </summary>
        public static IGeometryOperationService GeometryOperations
        {
            // Resolved on every access rather than cached, so a registration made after first use
            // is picked up on the next read.
            get { return ServiceContainer.Instance.TryResolve<IGeometryOperationService>(); }
        }

        /// <summary>
        /// Gets the curve creation service.
        /// </summary>
        public static ICurveCreationService CurveCreation
        {
            get { return ServiceContainer.Instance.TryResolve<ICurveCreationService>(); }
        }

        /// <summary>
        /// Gets the block builder service.
        /// </summary>
        public static IBlockBuilderService BlockBuilder
        {
            get { return ServiceContainer.Instance.TryResolve<IBlockBuilderService>(); }
        }

        /// <summary>
        /// Gets the command registry.
        /// </summary>
        public static BlockBuilderCommandRegistry Commands
        {
            // Returns the shared registry instance, unlike SurfaceStrategies, which builds a new
            // object each time.
            get { return BlockBuilderCommandRegistry.Instance; }
        }

        /// <summary>
        /// Gets the surface creation strategy selector.
        /// </summary>
        public static SurfaceCreationStrategySelector SurfaceStrategies
        {
            // A new selector is created on each access, so no state is shared between callers.
            get { return new SurfaceCreationStrategySelector(); }
        }

        /// <summary>
        /// Creates a new geometry pipeline.
        /// </summary>
        public static GeometryPipeline CreatePipeline(string name)
        {
            return new GeometryPipeline(name);
        }

        /// <summary>
        /// Initializes the BlockBuilder with all services registered.
        /// </summary>
        public static void Initialize()
        {
            // Only services are registered here; hotkeys and commands are not registered by this
            // method.
            BlockBuilderServiceRegistration.RegisterAll();
        }

        /// <summary>
        /// Shuts down the BlockBuilder and unregisters services.
        /// </summary>
        public static void Shutdown()
        {
            // Besides the services registered in Initialize, this also unregisters hotkeys and
            // commands.
            BlockBuilderServiceRegistration.UnregisterAll();
            BlockBuilderHotkeys.UnregisterAll();
            BlockBuilderCommands.UnregisterAll();
        }
    }
}
