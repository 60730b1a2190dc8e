/*
 * Declares the adjustable placement settings, with Reset and Clone.
 */
namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block placement configuration.
    /// </summary>
    public interface IBlockPlacementConfig
    {
        double Scale { get; set; }
        /// <summary>
        /// PlacementTransformRequest.FromConfig treats this value as radians when converting it to
        /// degrees.
        /// </summary>
        double Rotation { get; set; }
        double Elevation { get; set; }
        bool FlipNormal { get; set; }
        bool RandomRotation { get; set; }

        void Reset();
        IBlockPlacementConfig Clone();
    }
}
