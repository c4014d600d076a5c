// Stand-in for the camera vendor's .NET SDK (Basler.Pylon), written from how BaslerManager calls it:
// grabbing single frames and a grab loop on a thread of its own, from an emulated camera.
namespace Basler.Pylon;

public enum GrabStrategy
{
    LatestImages
}

public enum GrabLoop
{
    ProvidedByStreamGrabber
}

public enum GrabStopReason
{
    UserRequest,
    ErrorOccured,
    ImageReceivedWhilePreviousGrabResultWasInUse
}

public class ImageGrabbedEventArgs(IGrabResult grabResult) : EventArgs
{
    public IGrabResult GrabResult { get; } = grabResult;
}

public class GrabStopEventArgs(GrabStopReason reason, string errorMessage) : EventArgs
{
    public GrabStopReason Reason { get; } = reason;
    public string ErrorMessage { get; } = errorMessage;
}

public interface IGrabResult : IDisposable
{
    bool GrabSucceeded { get; }
    bool IsValid { get; }
    int Width { get; }
    int Height { get; }
    object PixelData { get; }
    PixelType PixelTypeValue { get; }
    string ErrorDescription { get; }
    int? ComputeStride();
}

internal sealed class GrabResult : IGrabResult
{
    private bool _disposed;

    internal GrabResult(int width, int height, PixelType pixelType, byte[] pixelData)
    {
        GrabSucceeded = true;
        Width = width;
        Height = height;
        PixelTypeValue = pixelType;
        PixelData = pixelData;
        ErrorDescription = string.Empty;
    }

    internal GrabResult(string errorDescription)
    {
        PixelData = Array.Empty<byte>();
        ErrorDescription = errorDescription;
    }

    public bool GrabSucceeded { get; }
    public bool IsValid => GrabSucceeded && !_disposed;
    public int Width { get; }
    public int Height { get; }
    public object PixelData { get; }
    public PixelType PixelTypeValue { get; }
    public string ErrorDescription { get; }

    /// <summary>Bytes per row: the rows are packed, with no padding.</summary>
    public int? ComputeStride() => IsValid ? Width * PixelDataConverter.BytesPerPixel(PixelTypeValue) : null;

    /// <summary>What gives the result's buffer back to its grabber.</summary>
    internal Action? Released { get; set; }

    public void Dispose()
    {
        if (!_disposed)
            Released?.Invoke();
        _disposed = true;
    }
}

public class StreamGrabber
{
    private readonly Camera _camera;
    private Thread? _grabThread;
    private EmulatedDevice? _grabbingDevice;
    private volatile bool _stopRequested;
    private int _buffersInUse;

    internal StreamGrabber(Camera camera) => _camera = camera;

    public event EventHandler<ImageGrabbedEventArgs>? ImageGrabbed;
    public event EventHandler<GrabStopEventArgs>? GrabStopped;

    public bool IsGrabbing => _grabThread != null;

    /// <summary>
    /// Exposes and reads out one frame; an exposure longer than the timeout times out. The frame
    /// holds one of the handle's MaxNumBuffer buffers until its grab result is disposed.
    /// </summary>
    public IGrabResult GrabOne(int timeoutMs, TimeoutHandling timeoutHandling)
    {
        if (IsGrabbing)
            throw new InvalidOperationException("The stream grabber is already grabbing.");
        if (_buffersInUse >= _camera.Parameters[PLCameraInstance.MaxNumBuffer].GetValue())
            throw new InvalidOperationException("Every buffer is held by a grab result that has not been disposed.");

        var device = _camera.Device;
        var exposureMs = device.ExposureMilliseconds;
        if (exposureMs <= timeoutMs)
        {
            Thread.Sleep(exposureMs);
            var result = device.Grab();
            Interlocked.Increment(ref _buffersInUse);
            result.Released = () => Interlocked.Decrement(ref _buffersInUse);
            return result;
        }

        Thread.Sleep(timeoutMs);
        var error = $"No frame within {timeoutMs} ms: the exposure takes {exposureMs} ms.";
        return timeoutHandling == TimeoutHandling.Return ? new GrabResult(error) : throw new TimeoutException(error);
    }

    /// <summary>Grabs on a thread of its own at the device's frame rate and raises ImageGrabbed for each frame.</summary>
    public void Start(GrabStrategy strategy, GrabLoop grabLoop)
    {
        if (IsGrabbing)
            throw new InvalidOperationException("The stream grabber is already grabbing.");

        var device = _camera.Device;
        _stopRequested = false;
        _grabbingDevice = device;
        device.IsGrabbing = true;
        _grabThread = new Thread(RunGrabLoop) { IsBackground = true };
        _grabThread.Start();
    }

    public void Stop()
    {
        var grabThread = _grabThread;
        if (grabThread is null)
            return;

        _stopRequested = true;
        if (grabThread != Thread.CurrentThread)
            grabThread.Join();
        Finish(GrabStopReason.UserRequest, string.Empty);
    }

    private void RunGrabLoop()
    {
        var device = _grabbingDevice!;
        while (!_stopRequested)
        {
            Thread.Sleep(device.FramePeriodMilliseconds);
            if (_stopRequested)
                return;
            if (!_camera.IsConnected)
            {
                OnDeviceRemoved();
                return;
            }

            ImageGrabbed?.Invoke(this, new ImageGrabbedEventArgs(device.Grab()));
        }
    }

    /// <summary>Ends a grab with an error when its device is removed.</summary>
    internal void OnDeviceRemoved() => Finish(GrabStopReason.ErrorOccured, "The device has been removed while grabbing.");

    /// <summary>Ends the grab once, whichever of Stop and the grab loop gets here first.</summary>
    private void Finish(GrabStopReason reason, string errorMessage)
    {
        if (Interlocked.Exchange(ref _grabThread, null) is null)
            return;

        _grabbingDevice!.IsGrabbing = false;
        GrabStopped?.Invoke(this, new GrabStopEventArgs(reason, errorMessage));
    }
}
