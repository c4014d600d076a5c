using BaslerManager.Controller;
using BaslerManager.Services;
using Xunit;

namespace BaslerManager.Tests;

public class CaptureTests
{
    [Theory]
    [InlineData("40000001")]
    [InlineData("20000001")]
    public void CaptureGivesAFrameOfTheCameraSize(string serialNumber)
    {
        using var service = new BaslerService();
        service.RegisterCamera(serialNumber);
        var camera = (BaslerController)service.CameraCollection.Single();

        using var bitmap = service.Capture(serialNumber, 1000);

        Assert.Equal(camera.Width, bitmap.Width);
        Assert.Equal(camera.Height, bitmap.Height);
    }
}
