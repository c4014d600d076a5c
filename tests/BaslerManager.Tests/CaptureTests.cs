/*
 * Runs BaslerService against the emulated cameras. Single and batch captures are checked pixel by
 * pixel with AssertPattern, live rounds are collected from the grab threads, and unplugging a
 * device shows how loss, reconnection and grab errors reach the service's events. Each test waits
 * through Await, so an event that never comes fails after a timeout instead of hanging.
 */
using System.Diagnostics;
using Basler.Pylon;
using BaslerManager.Controller;
using BaslerManager.Enums;
using BaslerManager.Services;
using Xunit;
using static BaslerManager.Tests.Cameras;

namespace BaslerManager.Tests;

public class CaptureTests
{
    [Fact]
    public void CaptureGivesThePatternOfTheRegionFromOneAListOrAllCameras()
    {
        using var service = new BaslerService();
        // 102 pixels of 3 bytes make rows the bitmap pads to 308 bytes.
        var usb = new Props { PixelType = (int)BaslerPixelType.BayerRG8, FlipX = true, Width = 102, Height = 40, OffsetX = 10, OffsetY = 6 };
        var gige = new Props { PixelType = (int)BaslerPixelType.RGB8, FlipY = true, Width = 200, Height = 60, OffsetX = 40, OffsetY = 20 };
        service.Connect(Usb, usb);
        service.Connect(GigE, gige);

        using var one = service.Capture(Usb, 1000);
        AssertPattern(one, usb);

        // The unknown serial number is skipped rather than failing the batch, and the bitmaps keep
        // the order of the list.
        var listed = service.Capture([GigE, Unknown, Usb], 1000);
        Assert.Equal(2, listed.Count);
        AssertPattern(listed[0], gige);
        AssertPattern(listed[1], usb);

        // All cameras come back in the order they were connected, USB first.
        var all = service.CaptureAllCameras(1000);
        AssertPattern(all[0], usb);
        AssertPattern(all[1], gige);

        // Each capture gives its grab buffer back, so there can be more than the camera's buffers.
        for (var i = 0; i < 10; i++)
            service.Capture(Usb, 1000).Dispose();
    }

    [Fact]
    public void LiveCaptureReportsOneFramePerCameraEachRound()
    {
        using var service = new BaslerService();
        service.Connect(Usb, new Props { Width = 320, Height = 240 });
        service.Connect(GigE, new Props { Width = 400, Height = 300 });
        var rounds = new List<List<(string, int)>>();
        var threeRounds = new TaskCompletionSource<bool>();
        // The handler runs on the grab threads, so the list is only touched under the lock.
        // Sorting by serial number puts GigE (20000001) before USB (40000001) in each round.
        service.OnBitmapCollectionUpdated += sets =>
        {
            lock (rounds)
            {
                rounds.Add(sets.Select(set => (set.SerialNumber, set.Bitmap.Width)).OrderBy(set => set.SerialNumber).ToList());
                // SetResult fires once, when the third round lands; later rounds are still added
                // and checked below.
                if (rounds.Count == 3)
                    threeRounds.SetResult(true);
            }
        };

        service.StartLiveCapture([Usb, GigE]);
        Assert.True(service.IsCameraGrabbing(Usb) && service.IsCameraGrabbing(GigE));
        Await(threeRounds, 10);
        service.StopLiveCapture([Usb, GigE]);

        Assert.False(service.IsCameraGrabbing(Usb) || service.IsCameraGrabbing(GigE));
        lock (rounds)
            Assert.All(rounds, round => Assert.Equal([(GigE, 400), (Usb, 320)], round));

        // A round counts the cameras that started, once each.
        var usbOnly = new TaskCompletionSource<List<string>>();
        // The first handler is still attached. TrySetResult keeps the rounds after the first from
        // throwing.
        service.OnBitmapCollectionUpdated += sets => usbOnly.TrySetResult(sets.Select(set => set.SerialNumber).ToList());
        // Despite the repeated and unknown serial numbers, each round must hold a single USB
        // frame.
        service.StartLiveCapture([Usb, Unknown, Usb]);
        Assert.Equal([Usb], Await(usbOnly, 10));
        service.StopLiveCapture([Usb]);
    }

    [Fact]
    public void LostCameraIsReconnectedWhenItsDeviceReturns()
    {
        using var service = new BaslerService();
        service.Connect(Usb);
        var lost = new TaskCompletionSource<string>();
        var connected = new TaskCompletionSource<string>();
        service.OnConnectionLost += serialNumber => lost.TrySetResult(serialNumber);
        service.OnConnected += serialNumber => connected.TrySetResult(serialNumber);

        try
        {
            var unplugged = Stopwatch.StartNew();
            EmulatedDevice.Unplug(Usb);
            Assert.Equal(Usb, Await(lost, 15));
            // Loss may be reported only after every direct reconnection try has waited its delay.
            Assert.True(unplugged.ElapsedMilliseconds >= BaslerController.DirectReconnectionTries * BaslerController.ReconnectionRetryDelayInMillis);
            Assert.False(service.IsCameraOpen(Usb));
        }
        finally
        {
            // Plugging back in the finally block keeps a failed assertion from leaving the device
            // unplugged for later tests, since the device is shared by the whole process.
            EmulatedDevice.Plug(Usb);
        }

        Assert.Equal(Usb, Await(connected, 10));
        using var bitmap = service.Capture(Usb, 1000);
        // 640 is the full width of the USB sensor, the region Connect gave the camera before it
        // was lost.
        Assert.Equal(640, bitmap.Width);
    }

    [Fact]
    public void UnplugWhileLiveRaisesAGrabError()
    {
        using var service = new BaslerService();
        service.Connect(GigE);
        var grabError = new TaskCompletionSource<string>();
        service.OnImageGrabError += (serialNumber, details) => grabError.TrySetResult(serialNumber);
        service.StartLiveCapture([GigE]);

        try
        {
            EmulatedDevice.Unplug(GigE);
            // A device lost during live capture must surface as OnImageGrabError with the camera's
            // serial number.
            Assert.Equal(GigE, Await(grabError, 5));
        }
        finally
        {
            EmulatedDevice.Plug(GigE);
        }
    }
}
