/*
 * Splits a camera's configuration into small read-only interfaces (pixel type, flips, image region
 * and the preset values) and composes them. A full configuration therefore also passes wherever
 * only the reconfigurable subset is asked for, and an implementation such as the example's
 * ExampleProperties only has to supply getters. The pixel type and region values are nullable int,
 * while the flips and preset values always carry a value.
 */
namespace IDEA.Vision.Camera.Interfaces
{
    public interface ICameraPixelTypeProperties
    {
        int? PixelType { get; }
    }

    public interface ICameraFlipProperties
    {
        bool FlipX { get; }
        bool FlipY { get; }
    }

    public interface ICameraAOIProperties
    {
        int? Width { get; }
        int? Height { get; }
        int? OffsetX { get; }
        int? OffsetY { get; }
    }

    public interface ICameraPresetProperties
    {
        double Exposure { get; }
        double Gain { get; }
        double GainRed { get; }
        double GainGreen { get; }
        double GainBlue { get; }
        double Gamma { get; }
        int BinningX { get; }
        int BinningY { get; }
        BalanceWhiteAuto BalanceWhiteAuto { get; }
    }

    /// <summary>
    /// What a reconfiguration changes: pixel type, flips and image region.
    /// </summary>
    public interface ICameraSingleProperties : ICameraPixelTypeProperties, ICameraFlipProperties, ICameraAOIProperties
    {
    }

    /// <summary>
    /// The whole configuration of a camera.
    /// </summary>
    public interface ICameraProperties : ICameraSingleProperties, ICameraPresetProperties
    {
    }
}
