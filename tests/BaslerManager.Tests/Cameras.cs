using System.Drawing;
using BaslerManager.Controller;
using BaslerManager.Enums;
using BaslerManager.Services;
using IDEA.Vision.Camera;
using IDEA.Vision.Camera.Interfaces;
using Xunit;

// The emulated cameras are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaslerManager.Tests;

/// <summary>Camera properties as the application hands them in; the defaults are the full sensor.</summary>
internal record Props : ICameraProperties
{
    public double Exposure { get; init; } = 5000;
    public double Gain { get; init; }
    public double GainRed { get; init; } = 1;
    public double GainGreen { get; init; } = 1;
    public double GainBlue { get; init; } = 1;
    public double Gamma { get; init; } = 1;
    public int? PixelType { get; init; } = (int)BaslerPixelType.BayerRG8;
    public bool FlipX { get; init; }
    public bool FlipY { get; init; }
    public int BinningX { get; init; } = 1;
    public int BinningY { get; init; } = 1;
    public int? Width { get; init; }
    public int? Height { get; init; }
    public int? OffsetX { get; init; }
    public int? OffsetY { get; init; }
    public BalanceWhiteAuto BalanceWhiteAuto { get; init; } = BalanceWhiteAuto.Off;
}

internal static class Cameras
{
    public const string Usb = "40000001";
    public const string GigE = "20000001";
    public const string Unknown = "99999999";

    /// <summary>Registers, opens and configures a camera; with no properties, back to the full sensor.</summary>
    public static BaslerController Connect(this BaslerService service, string serialNumber, Props? props = null)
    {
        service.RegisterCamera(serialNumber);
        service.ConfigureCamera(serialNumber, props ?? new Props());
        return (BaslerController)service.CameraCollection.Single(camera => camera.SerialNumber == serialNumber);
    }

    /// <summary>
    /// Checks a colour frame against the emulator's test pattern (stubs/Basler.Pylon/EmulatedDevice.cs)
    /// for the region and flips of the properties; the frame count is read off the first pixel.
    /// </summary>
    public static void AssertPattern(Bitmap bitmap, Props props)
    {
        Assert.Equal((props.Width, props.Height), (bitmap.Width, bitmap.Height));
        int SensorX(int x) => props.FlipX ? props.OffsetX!.Value + bitmap.Width - 1 - x : props.OffsetX!.Value + x;
        int SensorY(int y) => props.FlipY ? props.OffsetY!.Value + bitmap.Height - 1 - y : props.OffsetY!.Value + y;
        var frame = bitmap.GetPixel(0, 0).R - SensorX(0) / 2;

        var expected = new List<int>();
        var actual = new List<int>();
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                int sx = SensorX(x) / 2, sy = SensorY(y) / 2;
                expected.Add(Color.FromArgb((byte)(sx + frame), (byte)sy, (byte)(sx + sy)).ToArgb());
                actual.Add(bitmap.GetPixel(x, y).ToArgb());
            }
        }

        Assert.Equal(expected, actual);
    }

    /// <summary>Waits for an event that another thread raises.</summary>
    public static T Await<T>(TaskCompletionSource<T> raised, int seconds)
    {
        Assert.True(raised.Task.Wait(TimeSpan.FromSeconds(seconds)), $"Not raised within {seconds} s.");
        return raised.Task.Result;
    }
}
