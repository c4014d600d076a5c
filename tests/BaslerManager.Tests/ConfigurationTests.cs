/*
 * Checks how a connected BaslerController takes and refuses settings. It covers full configuration
 * through ConfigureCamera, the narrower ReConfigureCamera and SetCameraOrientation, the state each
 * device reports, and the rules on region, ranges, pixel types and acquisition modes. Each test
 * reads values back from the controller that Connect returns, so a refused write shows as the
 * property keeping its earlier value.
 */
using System.Drawing;
using BaslerManager.Enums;
using BaslerManager.Services;
using IDEA.Vision.Camera;
using Xunit;
using static BaslerManager.Tests.Cameras;

namespace BaslerManager.Tests;

public class ConfigurationTests
{
    [Theory]
    [InlineData(Usb)]
    [InlineData(GigE)]
    public void ConfigureCameraWritesEveryValue(string serialNumber)
    {
        using var service = new BaslerService();
        // Every value differs from the Props defaults, so a value left unwritten would show.
        var props = new Props
        {
            Exposure = 12000, Gain = 3, GainRed = 1.25, GainGreen = 0.75, GainBlue = 2.5, Gamma = 1.5,
            PixelType = (int)BaslerPixelType.RGB8, FlipX = true, FlipY = true, BinningX = 2, BinningY = 2,
            Width = 200, Height = 100, OffsetX = 40, OffsetY = 20, BalanceWhiteAuto = BalanceWhiteAuto.Continuous
        };

        var camera = service.Connect(serialNumber, props);

        Assert.Equal((12000, 3, 1.25, 0.75, 2.5, 1.5), (camera.Exposure, camera.Gain, camera.GainRed, camera.GainGreen, camera.GainBlue, camera.Gamma));
        Assert.Equal((BaslerPixelType.RGB8, true, true, 2, 2), (camera.PixelType, camera.FlipX, camera.FlipY, camera.BinningX, camera.BinningY));
        Assert.Equal((200, 100, 40, 20), (camera.Width, camera.Height, camera.OffsetX, camera.OffsetY));
        Assert.Equal(BalanceWhiteAuto.Continuous, camera.BalanceWhiteAuto);
    }

    [Fact]
    public void ReConfigureCameraChangesPixelTypeFlipsAndRegionOnly()
    {
        using var service = new BaslerService();
        var camera = service.Connect(GigE, new Props { GainRed = 2, Gamma = 2 });

        // These props carry the defaults GainRed 1, Gamma 1 and FlipX false.
        service.ReConfigureCamera(GigE, new Props { PixelType = (int)BaslerPixelType.Mono8, FlipY = true, Width = 400, Height = 300, OffsetX = 100, OffsetY = 50 });

        Assert.Equal((BaslerPixelType.Mono8, false, true), (camera.PixelType, camera.FlipX, camera.FlipY));
        Assert.Equal((400, 300, 100, 50), (camera.Width, camera.Height, camera.OffsetX, camera.OffsetY));
        // Gain red and gamma keep the values of the first configuration, while FlipX took the new
        // false.
        Assert.Equal((2, 2), (camera.GainRed, camera.Gamma));
    }

    [Fact]
    public void SetCameraOrientationFlipsTheCamera()
    {
        using var service = new BaslerService();
        var camera = service.Connect(Usb);

        service.SetCameraOrientation(Usb, true, false);
        Assert.Equal((true, false), (camera.FlipX, camera.FlipY));
        service.SetCameraOrientation(Usb, false, true);
        Assert.Equal((false, true), (camera.FlipX, camera.FlipY));
    }

    [Theory]
    [InlineData(Usb, "Emulated USB camera (40000001)", "BaslerUsb", 41.5, ShutterMode.Rolling, 640, 480)]
    [InlineData(GigE, "Emulated GigE camera (20000001)", "BaslerGigE", 38.5, ShutterMode.Global, 800, 600)]
    public void CameraReportsItsState(string serialNumber, string name, string deviceType, double temperature, ShutterMode shutterMode, int width, int height)
    {
        using var service = new BaslerService();
        var camera = service.Connect(serialNumber);
        // Written first, so the read-back is of a value set through the controller.
        camera.AcquisitionMode = AcquisitionMode.SingleFrame;

        Assert.Equal((name, deviceType), (camera.Name, camera.DeviceType));
        Assert.Equal((temperature, TemperatureState.Ok, shutterMode), (camera.Temperature, camera.TemperatureState, camera.ShutterMode));
        Assert.Equal(AcquisitionMode.SingleFrame, camera.AcquisitionMode);
        // MaxImageSize gives the full sensor: 640 x 480 on USB, 800 x 600 on GigE.
        Assert.Equal(new Size(width, height), camera.MaxImageSize);
    }

    [Theory]
    [InlineData(Usb)]
    [InlineData(GigE)]
    public void RegionIsPutOnTheIncrementAndKeptWithinTheSensor(string serialNumber)
    {
        using var service = new BaslerService();
        var camera = service.Connect(serialNumber, new Props { Width = 400, Height = 400 });
        var maxWidth = camera.MaxImageSize.Width;

        // A width or offset off the increment is moved onto it: 301 reads back as 300, and 7 as 8.
        camera.Width = 301;
        Assert.Equal(300, camera.Width);
        camera.OffsetX = 7;
        Assert.Equal(8, camera.OffsetX);

        // With the offset at 8, a full-sensor width would pass the edge, so the width is cut to
        // maxWidth - 8.
        camera.Width = maxWidth;
        Assert.Equal(maxWidth - 8, camera.Width);
        // This offset plus the width of maxWidth - 8 would pass the edge. Here the offset is
        // refused and stays 8; the width is not cut.
        camera.OffsetX = maxWidth - 200;
        Assert.Equal(8, camera.OffsetX);
        // Shrinking the width first lets the same offset fit, so the order of the two writes
        // matters.
        camera.Width = 200;
        camera.OffsetX = maxWidth - 200;
        Assert.Equal(maxWidth - 200, camera.OffsetX);
        camera.Height = 100;
        // An offset of the sensor height minus 50 leaves no room for a height of 100, so OffsetY
        // keeps its earlier 0. On USB that is 430 + 100 against 480.
        camera.OffsetY = camera.MaxImageSize.Height - 50;
        Assert.Equal(0, camera.OffsetY);

        // Null clears both, giving offset 0 and the full width.
        camera.OffsetX = null;
        camera.Width = null;
        Assert.Equal((0, maxWidth), (camera.OffsetX, camera.Width));
    }

    [Theory]
    [InlineData(Usb)]
    [InlineData(GigE)]
    public void OutOfRangeValuesAreRefused(string serialNumber)
    {
        using var service = new BaslerService();
        var camera = service.Connect(serialNumber, new Props { Exposure = 8000, Gain = 2, Gamma = 1.5 });

        // Each value lies outside its range, so each write is refused and the values from Connect
        // remain.
        camera.Exposure = 5_000_000;
        camera.Gamma = 10;
        if (serialNumber == GigE)
            camera.Gain = 20;

        Assert.Equal((8000, 2, 1.5), (camera.Exposure, camera.Gain, camera.Gamma));
    }

    [Fact]
    public void PixelTypeTakesTheNamesOfTheDevice()
    {
        using var service = new BaslerService();
        var usb = service.Connect(Usb, new Props { FlipX = true });
        var gige = service.Connect(GigE, new Props { FlipX = true });

        // With FlipX on, USB reports BayerRG8 as BayerGR8, whose red site is one column over: (1,
        // 0) against (0, 0) in RedSite. GigE reports it unchanged.
        usb.PixelType = BaslerPixelType.BayerRG8;
        gige.PixelType = BaslerPixelType.BayerRG8;
        Assert.Equal((BaslerPixelType.BayerGR8, BaslerPixelType.BayerRG8), (usb.PixelType, gige.PixelType));

        usb.PixelType = BaslerPixelType.RGB8;
        Assert.Equal(BaslerPixelType.RGB8, usb.PixelType);
        usb.PixelType = BaslerPixelType.BGR8packed;
        Assert.Equal(BaslerPixelType.BGR8packed, usb.PixelType);
        // Mono16 has no value in Basler.Pylon's PixelType, so the write is refused and BGR8packed
        // stays.
        usb.PixelType = BaslerPixelType.Mono16;
        Assert.Equal(BaslerPixelType.BGR8packed, usb.PixelType);
    }

    [Fact]
    public void MultiFrameIsRefusedOnUsbOnly()
    {
        using var service = new BaslerService();
        var usb = service.Connect(Usb);
        var gige = service.Connect(GigE);
        // Starting from SingleFrame means a refused MultiFrame leaves a known value.
        usb.AcquisitionMode = AcquisitionMode.SingleFrame;

        usb.AcquisitionMode = AcquisitionMode.MultiFrame;
        gige.AcquisitionMode = AcquisitionMode.MultiFrame;

        Assert.Equal((AcquisitionMode.SingleFrame, AcquisitionMode.MultiFrame), (usb.AcquisitionMode, gige.AcquisitionMode));
    }
}
