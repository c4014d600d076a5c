/*
 * Covers BaslerService's bookkeeping: registering, deregistering and disposing cameras, and
 * opening and closing them with their OnConnected and OnDisconnected events. It also checks the
 * list of pixel type names and the exceptions and messages for unknown, unregistered and closed
 * cameras. Most cameras are registered and configured for the full sensor through Cameras.Connect.
 */
using Basler.Pylon;
using BaslerManager.Controller;
using BaslerManager.Enums;
using BaslerManager.Services;
using IDEA.Vision.Camera;
using Xunit;
using static BaslerManager.Tests.Cameras;

namespace BaslerManager.Tests;

public class ServiceTests
{
    [Fact]
    public void RegisterDeregisterAndDispose()
    {
        // No using here, because the test disposes the service itself and checks what that does.
        var service = new BaslerService();
        var disconnected = new List<string>();
        service.OnDisconnected += disconnected.Add;
        var usb = service.Connect(Usb);
        var gige = service.Connect(GigE);
        Assert.True(service.IsCameraRegistered(Usb));
        Assert.True(service.IsCameraRegistered(GigE));

        service.DeregisterCamera(Usb);
        Assert.False(service.IsCameraRegistered(Usb));
        Assert.False(usb.IsConnected);
        // Deregistering closes the camera and raises OnDisconnected for it alone.
        Assert.Equal([Usb], disconnected);

        service.DeregisterAllCameras();
        Assert.False(service.IsCameraRegistered(GigE));
        Assert.False(gige.IsConnected);

        // A deregistered serial number can be connected again; Dispose must then empty the
        // collection and close the camera.
        var again = service.Connect(Usb);
        service.Dispose();
        Assert.Empty(service.CameraCollection);
        Assert.False(again.IsConnected);
    }

    [Fact]
    public void OpenAndCloseRaiseTheirEvents()
    {
        using var service = new BaslerService();
        var events = new List<string>();
        service.OnConnected += serialNumber => events.Add("connected " + serialNumber);
        service.OnDisconnected += serialNumber => events.Add("disconnected " + serialNumber);
        // Registered without opening, so no connected event is raised until OpenCamera.
        service.RegisterCamera(GigE, openDevice: false);
        Assert.False(service.IsCameraOpen(GigE));

        service.OpenCamera(GigE);
        Assert.True(service.IsCameraOpen(GigE));
        service.CloseCamera(GigE);
        Assert.False(service.IsCameraOpen(GigE));

        Assert.Equal(["connected " + GigE, "disconnected " + GigE], events);
        // ReturnDefault gives false for an unknown serial number, where the default handling
        // throws.
        Assert.False(service.IsCameraOpen(Unknown, ReturnHandling.ReturnDefault));
        var error = Assert.Throws<InvalidOperationException>(() => service.IsCameraOpen(Unknown));
        Assert.Equal($"Basler with serial number '{Unknown}' is not registered.", error.Message);

        // A second connect lets go of the first handle: once closed, the camera stays closed
        // when its device goes and comes back.
        service.OpenCamera(GigE);
        ((BaslerController)service.CameraCollection.Single()).Connect(GigE);
        service.CloseCamera(GigE);
        EmulatedDevice.Unplug(GigE);
        EmulatedDevice.Plug(GigE);
        // Two retry delays give a reconnection loop time to reopen the camera, had it still been
        // watched.
        Thread.Sleep(2 * BaslerController.ReconnectionRetryDelayInMillis);
        Assert.False(service.IsCameraOpen(GigE));
    }

    [Fact]
    public void AvailablePixelTypesHaveOneNamePerNumber()
    {
        using var service = new BaslerService();

        var pixelTypes = service.GetAvailablePixelTypes();

        // Distinct numbers are counted because names such as RGB8 and RGB8packed share one number.
        // The list keeps one name for that number, either of the two.
        Assert.Equal(Enum.GetValues<BaslerPixelType>().Select(type => (int)type).Distinct().Count(), pixelTypes.Count);
        Assert.Equal("Mono8", pixelTypes[(int)BaslerPixelType.Mono8]);
        Assert.Contains(pixelTypes[(int)BaslerPixelType.RGB8], new[] { "RGB8", "RGB8packed" });
    }

    [Fact]
    public void CallsOnUnknownOrClosedCamerasFailWithTheLibrarysMessage()
    {
        using var service = new BaslerService();

        var unknown = Assert.Throws<InvalidOperationException>(() => service.RegisterCamera(Unknown));
        Assert.Equal($"Could not find basler device with SN '{Unknown}'. No matching camera found", unknown.Message);
        var unregistered = Assert.Throws<InvalidOperationException>(() => service.Capture(Usb, 1000));
        Assert.Equal($"Could not capture image. Basler with serial number '{Usb}' is not registered.", unregistered.Message);
        // GigE is never registered in this test, so each of these calls fails.
        Assert.Throws<InvalidOperationException>(() => service.ConfigureCamera(GigE, new Props()));
        Assert.Throws<InvalidOperationException>(() => service.OpenCamera(GigE));
        Assert.Throws<InvalidOperationException>(() => service.CloseCamera(GigE));
        Assert.Throws<InvalidOperationException>(() => service.ReConfigureCamera(GigE, new Props()));

        var camera = service.Connect(Usb);
        // Once the camera exists, null properties are an argument error, not an operation error.
        Assert.Throws<ArgumentNullException>(() => service.ConfigureCamera(Usb, null!));
        service.CloseCamera(Usb);
        var closed = Assert.Throws<InvalidOperationException>(() => service.Capture(Usb, 1000));
        Assert.Equal("Basler device is not connected.", closed.Message);
        // Reading a setting from a closed camera throws as well, with its own message.
        var notOpen = Assert.Throws<InvalidOperationException>(() => camera.Gain);
        Assert.Equal("Basler has not been opened.", notOpen.Message);
    }
}
