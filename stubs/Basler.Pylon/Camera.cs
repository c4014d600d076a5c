// Stand-in for the camera vendor's .NET SDK (Basler.Pylon), written from how BaslerManager calls it:
// camera handles, camera information and the enumeration of the emulated cameras (EmulatedDevice.cs).
namespace Basler.Pylon;

public enum TimeoutHandling
{
    Return,
    ThrowException
}

public static class CameraInfoKey
{
    public const string SerialNumber = "SerialNumber";
    public const string FriendlyName = "FriendlyName";
    public const string DeviceType = "DeviceType";
}

public interface ICameraInfo
{
    string this[string key] { get; }
    bool ContainsKey(string key);
}

internal sealed class CameraInfo : Dictionary<string, string>, ICameraInfo;

public static class CameraFinder
{
    /// <summary>Lists the emulated cameras that are attached now.</summary>
    public static List<ICameraInfo> Enumerate() =>
        EmulatedDevice.All.Where(device => device.IsPlugged).Select(device => (ICameraInfo)device.Info).ToList();
}

public interface ICamera
{
    ICameraInfo CameraInfo { get; }
    bool IsOpen { get; }
    bool IsConnected { get; }
    ParameterCollection Parameters { get; }
    StreamGrabber StreamGrabber { get; }

    event EventHandler? CameraOpened;
    event EventHandler? CameraClosed;
    event EventHandler? ConnectionLost;

    bool Open(int timeoutMs, TimeoutHandling timeoutHandling);
    void Close();
}

public static class CameraExtensions
{
    /// <summary>The version of the feature naming standard that the camera follows.</summary>
    public static Version GetSfncVersion(this ICamera camera) => Version.Parse(camera.CameraInfo[EmulatedDevice.SfncVersionKey]);
}

/// <summary>
/// A handle to a camera. It reaches its device from Open on; once the device is unplugged the
/// handle stays lost, even after the device is plugged back, and a new handle has to be opened.
/// </summary>
public class Camera : ICamera
{
    private EmulatedDevice? _device;
    private int _openedGeneration;

    /// <summary>Builds a handle without checking that the device exists.</summary>
    public Camera(string serialNumber)
        : this(EmulatedDevice.Find(serialNumber)?.Info ?? new CameraInfo { [CameraInfoKey.SerialNumber] = serialNumber })
    {
    }

    public Camera(ICameraInfo cameraInfo)
    {
        CameraInfo = cameraInfo;
        Parameters = new ParameterCollection(this);
        StreamGrabber = new StreamGrabber(this);
        InstanceParameters = new Dictionary<string, Parameter>
        {
            [PLCameraInstance.MaxNumBuffer.Name] = new IntegerParameter(PLCameraInstance.MaxNumBuffer.Name, null, 10, 1, 1000),
            [PLCameraInstance.OutputQueueSize.Name] = new IntegerParameter(PLCameraInstance.OutputQueueSize.Name, null, 5, 1, 1000),
        };
    }

    public ICameraInfo CameraInfo { get; }
    public bool IsOpen { get; private set; }
    public bool IsConnected => IsOpen && _device!.Generation == _openedGeneration;
    public ParameterCollection Parameters { get; }
    public StreamGrabber StreamGrabber { get; }
    internal Dictionary<string, Parameter> InstanceParameters { get; }

    /// <summary>The device, for as long as this handle is connected to it.</summary>
    internal EmulatedDevice Device => IsConnected ? _device! : throw new InvalidOperationException(
        $"The camera with serial number '{CameraInfo[CameraInfoKey.SerialNumber]}' is not open, or its device has been removed.");

    public event EventHandler? CameraOpened;
    public event EventHandler? CameraClosed;
    public event EventHandler? ConnectionLost;

    /// <summary>Opens the device if it is attached; otherwise throws, or returns false.</summary>
    public bool Open(int timeoutMs, TimeoutHandling timeoutHandling)
    {
        if (IsOpen)
            return true;

        var serialNumber = CameraInfo[CameraInfoKey.SerialNumber];
        var device = EmulatedDevice.Find(serialNumber);
        if (device is null || !device.Attach(this, out _openedGeneration))
        {
            if (timeoutHandling == TimeoutHandling.Return)
                return false;
            throw new TimeoutException($"The device with serial number '{serialNumber}' could not be opened within {timeoutMs} ms: it is not attached.");
        }

        _device = device;
        IsOpen = true;
        CameraOpened?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Close()
    {
        if (!IsOpen)
            return;

        StreamGrabber.Stop();
        _device!.Detach(this);
        IsOpen = false;
        CameraClosed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised by the device when it is unplugged, on a thread of its own: a grab on this handle
    /// ends with an error first, then the handle reports its lost connection.
    /// </summary>
    internal void OnDeviceRemoved() =>
        new Thread(() =>
        {
            StreamGrabber.OnDeviceRemoved();
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }) { IsBackground = true }.Start();
}
