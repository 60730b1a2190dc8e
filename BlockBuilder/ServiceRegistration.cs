using ZalnoDor.Enhancements;

namespace BlockBuilder
{
    /// <summary>
    /// Registers BlockBuilder services with the ServiceContainer.
    /// </summary>
    public static class BlockBuilderServiceRegistration
    {
        /// <summary>
        /// Registers all BlockBuilder services.
        /// </summary>
        public static void RegisterAll()
        {
            // Each registration runs its constructor only on first resolve, not here.
            var container = ServiceContainer.Instance;

            // Register services as lazy singletons
            container.RegisterLazySingleton<IGeometryOperationService>(() =>
                new GeometryOperationService());

            container.RegisterLazySingleton<ICurveCreationService>(() =>
                new CurveCreationService());

            container.RegisterLazySingleton<IBlockBuilderService>(() =>
                new BlockBuilderService());

            MetricsCollector.Instance.IncrementCounter("blockbuilder.services.registered");
            Rhino.RhinoApp.WriteLine("[BlockBuilder] Registered 3 BlockBuilder services");
        }

        /// <summary>
        /// Registers the UI panel for the BlockBuilder service to manage.
        /// </summary>
        /// <param name="panel">The BlockBuilder panel.</param>
        public static void RegisterPanel(BlockBuilderPanel panel)
        {
            // Resolving here creates the service if it does not yet exist. The panel is attached
            // only if RegisterAll has run and the registration resolves to the concrete
            // BlockBuilderService.
            var service = ServiceContainer.Instance.TryResolve<IBlockBuilderService>() as BlockBuilderService;
            if (service != null)
            {
                service.SetPanel(panel);
            }
        }

        /// <summary>
        /// Unregisters all BlockBuilder services.
        /// </summary>
        public static void UnregisterAll()
        {
            // Leaves the command registry untouched. BlockBuilderCommands.UnregisterAll clears
            // that separately.
            var container = ServiceContainer.Instance;
            container.Unregister<IGeometryOperationService>();
            container.Unregister<ICurveCreationService>();
            container.Unregister<IBlockBuilderService>();
            MetricsCollector.Instance.IncrementCounter("blockbuilder.services.unregistered");
        }
    }
}
