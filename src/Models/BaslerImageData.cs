/*
 * Holds one image as width, height, an optional stride, a pixel type and raw bytes; the
 * parameterless constructor sets PixelType to Undefined and leaves PixelData null.
 */
using System.Collections.Generic;
using BaslerManager.Enums;

namespace BaslerManager.Models;

internal class BaslerImageData
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int? Stride { get; set; }
    public List<byte> PixelData { get; set; }
    public BaslerPixelType PixelType { get; set; }

    internal BaslerImageData()
    {
        this.PixelType = BaslerPixelType.Undefined;
    }

    /// <summary>
    /// Stores the caller's list itself, not a copy, so later changes to that list show here.
    /// </summary>
    internal BaslerImageData(int width, int height, int? stride, BaslerPixelType pixelType, List<byte> pixelData)
    {
        this.Width = width;
        this.Height = height;
        this.Stride = stride;
        this.PixelType = pixelType;
        this.PixelData = pixelData;
    }
}
