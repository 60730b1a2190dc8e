using Rhino;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Стратегия создания поверхности — паттерн Strategy.
    /// </summary>
    public interface ISurfaceCreationStrategy
    {
        string Name { get; }
        string Description { get; }
        bool CanCreate(Curve curve);
        /// <summary>
        /// Parameters defaults to null, so implementations must handle a missing argument.
        /// </summary>
        Brep Create(Curve curve, object parameters = null);
    }
}
