using Rhino.Geometry;

namespace BlockOnSurface
{
    /// <summary>
    /// Defines a block placement strategy that calculates transformation matrices
    /// for positioning blocks on surfaces.
    /// </summary>
    public interface IPlacementStrategy
    {
        string Name { get; }
        string Description { get; }
        PlacementMode Mode { get; }
        bool UsesHelperAxis { get; }
        bool SupportsMirror { get; }
        bool SupportsNavigation { get; }
        /// <summary>
        /// Lets a caller test the strategy against a context before calling ComputeTransform or
        /// Execute.
        /// </summary>
        bool IsApplicable(PlacementStrategyContext context);
        Transform ComputeTransform(PlacementStrategyContext context);
        /// <summary>
        /// Returns a nullable transform, so a strategy can yield no mirror, as fits those whose
        /// SupportsMirror is false.
        /// </summary>
        Transform? ComputeMirrorTransform(PlacementStrategyContext context, Transform baseTransform);
        PlacementStrategyResult Execute(PlacementStrategyContext context);
    }
}
