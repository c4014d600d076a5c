// Stand-in for the camera vendor's .NET SDK (Basler.Pylon), written from how BaslerManager calls it:
// the pixel formats of the emulated cameras and their conversion to packed BGR8.
using System.Runtime.InteropServices;

namespace Basler.Pylon;

/// <summary>The formats the emulated cameras offer, with the numbers of BaslerManager's BaslerPixelType.</summary>
public enum PixelType
{
    Mono8 = 17301505,
    BayerGR8 = 17301512,
    BayerRG8 = 17301513,
    BayerGB8 = 17301514,
    BayerBG8 = 17301515,
    RGB8packed = 35127316,
    RGB8 = RGB8packed,
    BGR8packed = 35127317,
    BGR8 = BGR8packed
}

public class PixelDataConverter : IDisposable
{
    public PixelType OutputPixelFormat { get; set; } = PixelType.BGR8packed;

    /// <summary>
    /// Writes the grab result's pixels as packed BGR8 into the buffer. A Bayer frame is
    /// demosaicked by 2x2 cells: each pixel takes the red, the blue and the mean of the two greens
    /// of its cell.
    /// </summary>
    public void Convert(nint buffer, long bufferSize, IGrabResult grabResult)
    {
        if (OutputPixelFormat != PixelType.BGR8packed)
            throw new NotSupportedException($"Conversion to {OutputPixelFormat} is not supported.");

        int width = grabResult.Width, height = grabResult.Height;
        if (bufferSize < (long)width * height * 3)
            throw new ArgumentException($"The buffer holds {bufferSize} bytes, less than {width} x {height} x 3.", nameof(bufferSize));

        var source = (byte[])grabResult.PixelData;
        var type = grabResult.PixelTypeValue;
        var bgr = new byte[width * height * 3];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                (byte r, byte g, byte b) = type switch
                {
                    PixelType.Mono8 => (source[i], source[i], source[i]),
                    PixelType.RGB8packed => (source[3 * i], source[3 * i + 1], source[3 * i + 2]),
                    PixelType.BGR8packed => (source[3 * i + 2], source[3 * i + 1], source[3 * i]),
                    _ => Demosaic(source, width, height, x, y, RedSite(type))
                };
                bgr[3 * i] = b;
                bgr[3 * i + 1] = g;
                bgr[3 * i + 2] = r;
            }
        }

        Marshal.Copy(bgr, 0, buffer, bgr.Length);
    }

    public void Dispose()
    {
    }

    internal static int BytesPerPixel(PixelType type) => type is PixelType.RGB8packed or PixelType.BGR8packed ? 3 : 1;

    /// <summary>Where red lies in each 2x2 cell of a Bayer format; blue lies opposite.</summary>
    internal static (int X, int Y) RedSite(PixelType type) => type switch
    {
        PixelType.BayerRG8 => (0, 0),
        PixelType.BayerGR8 => (1, 0),
        PixelType.BayerGB8 => (0, 1),
        PixelType.BayerBG8 => (1, 1),
        _ => throw new NotSupportedException($"Conversion from {type} is not supported.")
    };

    private static (byte, byte, byte) Demosaic(byte[] source, int width, int height, int x, int y, (int X, int Y) red)
    {
        // The cell of the last column or row of an odd size is the one before it.
        var cellX = Math.Min(x & ~1, width - 2);
        var cellY = Math.Min(y & ~1, height - 2);
        byte At(int dx, int dy) => source[(cellY + dy) * width + cellX + dx];
        var green = (At(1 - red.X, red.Y) + At(red.X, 1 - red.Y)) / 2;
        return (At(red.X, red.Y), (byte)green, At(1 - red.X, 1 - red.Y));
    }
}
