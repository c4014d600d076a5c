// Stand-in for the camera vendor's .NET SDK (Basler.Pylon): the emulated cameras behind CameraFinder
// and Camera, a plain stand-in for the devices themselves.
//
// Cameras: by default one USB camera, serial number 40000001 (sensor 640 x 480, SFNC 2.0.0), and
// one GigE camera, serial number 20000001 (sensor 800 x 600, SFNC 1.5.0 and its older parameter
// names, its gamma selector fixed on User). The environment variable BASLER_EMULATED_CAMERAS
// replaces that list with comma-separated TYPE:SERIAL pairs, TYPE being Usb or GigE:
// "Usb:40000001,GigE:20000001,GigE:20000002".
// EmulatedDevice.Unplug and Plug pull a camera's cable and put it back.
//
// Region: the maximum of Width is WidthMax - OffsetX, and an OffsetX that would take the region past
// WidthMax is refused (Height and OffsetY alike), WidthMax and HeightMax being the binned sensor.
//
// Test pattern: frame n (counted per camera from 0) holds at image pixel (x, y) the colour of the
// binned sensor position sx = OffsetX + x, sy = OffsetY + y, the region being read from the right
// when ReverseX is on (sx = OffsetX + Width - 1 - x) and from the bottom when ReverseY is on:
//     R = (sx / 2 + n) mod 256,  G = (sy / 2) mod 256,  B = (sx / 2 + sy / 2) mod 256
// in integer division, so one colour covers each 2x2 cell of the sensor. Mono8 holds (R + G + B) / 3,
// RGB8 and BGR8 the three in their order, and a Bayer format at each pixel the one colour that its
// place in the format's 2x2 order gives (BayerRG8: red at even x and y, blue at odd x and y).
//
// Bayer order: the USB camera's colour filter is fixed on its sensor, so a mirrored readout starts
// with another order (ReverseX GR, ReverseY GB, both BG). It offers only the Bayer format of the
// order in force, and renames its PixelFormat when a flip changes. The GigE camera keeps RG.
namespace Basler.Pylon;

public sealed class EmulatedDevice
{
    internal const string SfncVersionKey = "SfncVersion";
    private const int MinimumSize = 16;

    internal static readonly IReadOnlyList<EmulatedDevice> All =
        (Environment.GetEnvironmentVariable("BASLER_EMULATED_CAMERAS") ?? "Usb:40000001,GigE:20000001")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(camera => camera.Split(':'))
        .Select(camera => new EmulatedDevice(camera[0], camera[1]))
        .ToList();

    private readonly List<Camera> _openCameras = new();
    private readonly bool _usb;
    private readonly int _sensorWidth, _sensorHeight;
    private readonly IntegerParameter _width, _height, _offsetX, _offsetY, _widthMax, _heightMax, _binningX, _binningY;
    private readonly BooleanParameter _reverseX, _reverseY;
    private readonly EnumParameter _pixelFormat;
    private readonly FloatParameter _exposure, _frameRate;
    private long _frameCount;
    private volatile bool _isPlugged = true;
    private volatile bool _isGrabbing;
    private volatile int _generation;

    private EmulatedDevice(string type, string serialNumber)
    {
        _usb = type.Equals("Usb", StringComparison.OrdinalIgnoreCase);
        if (!_usb && !type.Equals("GigE", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Unknown emulated camera type '{type}': Usb or GigE.");

        (_sensorWidth, _sensorHeight) = _usb ? (640, 480) : (800, 600);
        Info = new CameraInfo
        {
            [CameraInfoKey.SerialNumber] = serialNumber,
            [CameraInfoKey.FriendlyName] = $"Emulated {(_usb ? "USB" : "GigE")} camera ({serialNumber})",
            [CameraInfoKey.DeviceType] = _usb ? "BaslerUsb" : "BaslerGigE",
            [SfncVersionKey] = _usb ? "2.0.0" : "1.5.0"
        };

        var increment = _usb ? 2 : 4;
        _binningX = Add(new IntegerParameter(PLCamera.BinningHorizontal.Name, this, 1, 1, 4) { LockedWhileGrabbing = true, Changed = Rebin });
        _binningY = Add(new IntegerParameter(PLCamera.BinningVertical.Name, this, 1, 1, 4) { LockedWhileGrabbing = true, Changed = Rebin });
        _widthMax = Add(new IntegerParameter(PLCamera.WidthMax.Name, this, _sensorWidth, 1, _sensorWidth) { ReadOnly = true });
        _heightMax = Add(new IntegerParameter(PLCamera.HeightMax.Name, this, _sensorHeight, 1, _sensorHeight) { ReadOnly = true });
        _width = Add(new IntegerParameter(PLCamera.Width.Name, this, _sensorWidth, MinimumSize, _sensorWidth, increment)
        {
            LockedWhileGrabbing = true, Maximum = () => _widthMax.GetValue() - _offsetX!.GetValue()
        });
        _height = Add(new IntegerParameter(PLCamera.Height.Name, this, _sensorHeight, MinimumSize, _sensorHeight, 2)
        {
            LockedWhileGrabbing = true, Maximum = () => _heightMax.GetValue() - _offsetY!.GetValue()
        });
        _offsetX = Add(new IntegerParameter(PLCamera.OffsetX.Name, this, 0, 0, 0, increment)
        {
            LockedWhileGrabbing = true, Maximum = () => _widthMax.GetValue() - MinimumSize, Refuses = value => PastMaximum(value + _width.GetValue(), _widthMax)
        });
        _offsetY = Add(new IntegerParameter(PLCamera.OffsetY.Name, this, 0, 0, 0, 2)
        {
            LockedWhileGrabbing = true, Maximum = () => _heightMax.GetValue() - MinimumSize, Refuses = value => PastMaximum(value + _height.GetValue(), _heightMax)
        });
        _reverseX = Add(new BooleanParameter(PLCamera.ReverseX.Name, this, false) { Changed = RenameBayerFormat });
        _reverseY = Add(new BooleanParameter(PLCamera.ReverseY.Name, this, false) { Changed = RenameBayerFormat });
        string[] formats = _usb
            ? ["Mono8", "BayerRG8", "BayerGR8", "BayerGB8", "BayerBG8", "RGB8", "BGR8"]
            : ["Mono8", "BayerRG8", "RGB8packed"];
        _pixelFormat = Add(new EnumParameter(PLCamera.PixelFormat.Name, this, "BayerRG8", formats)
        {
            LockedWhileGrabbing = true,
            Offers = format => formats.Contains(format) && (!_usb || !format.StartsWith("Bayer") || format == BayerFormatInForce())
        });

        _exposure = Add(new FloatParameter((_usb ? PLCamera.ExposureTime : PLGigECamera.ExposureTimeAbs).Name, this, 5000, _usb ? 20 : 35, 1_000_000));
        _frameRate = Add(new FloatParameter((_usb ? PLCamera.AcquisitionFrameRate : PLGigECamera.AcquisitionFrameRateAbs).Name, this, 20, 1, 100));
        var balanceRatioSelector = Add(new EnumParameter(PLUsbCamera.BalanceRatioSelector.Name, this, "Red", "Red", "Green", "Blue"));
        Add(new FloatParameter((_usb ? PLCamera.BalanceRatio : PLGigECamera.BalanceRatioAbs).Name, this, 1, 0, 15.98) { Selector = balanceRatioSelector });
        Add(new EnumParameter(PLCamera.BalanceWhiteAuto.Name, this, "Off", "Off", "Once", "Continuous"));
        Add(new EnumParameter(PLCamera.TemperatureState.Name, this, "Ok", "Ok", "Critical", "Error") { ReadOnly = true });
        Add(new EnumParameter(PLCamera.AcquisitionMode.Name, this, "Continuous", _usb ? ["SingleFrame", "Continuous"] : ["SingleFrame", "MultiFrame", "Continuous"]));
        if (_usb)
        {
            var gainSelector = Add(new EnumParameter(PLUsbCamera.GainSelector.Name, this, "All", "All"));
            Add(new FloatParameter(PLCamera.Gain.Name, this, 0, 0, 24) { Selector = gainSelector });
            Add(new FloatParameter(PLCamera.Gamma.Name, this, 1, 0, 4));
            Add(new EnumParameter(PLCamera.DeviceTemperatureSelector.Name, this, "Coreboard", "Coreboard"));
            Add(new FloatParameter(PLCamera.DeviceTemperature.Name, this, 41.5, -40, 120) { ReadOnly = true });
            Add(new EnumParameter(PLCamera.ShutterMode.Name, this, "Rolling", "Rolling", "GlobalResetRelease"));
        }
        else
        {
            Add(new FloatParameter(PLGigECamera.GainAbs.Name, this, 0, 0, 12));
            Add(new BooleanParameter(PLGigECamera.GammaEnable.Name, this, false));
            Add(new EnumParameter(PLCamera.GammaSelector.Name, this, "User", "User", "sRGB") { ReadOnly = true });
            Add(new FloatParameter(PLGigECamera.Gamma.Name, this, 1, 0.25, 4));
            Add(new EnumParameter(PLGigECamera.TemperatureSelector.Name, this, "Coreboard", "Coreboard"));
            Add(new FloatParameter(PLGigECamera.TemperatureAbs.Name, this, 38.5, -40, 120) { ReadOnly = true });
            Add(new EnumParameter(PLGigECamera.ShutterMode.Name, this, "Global", "Global"));
        }
    }

    internal CameraInfo Info { get; }
    internal Dictionary<string, Parameter> Parameters { get; } = new();
    internal bool IsPlugged => _isPlugged;
    /// <summary>Counts the unplugs, so that a handle opened before one knows it is lost.</summary>
    internal int Generation => _generation;
    internal bool IsGrabbing { get => _isGrabbing; set => _isGrabbing = value; }
    internal int ExposureMilliseconds => (int)(_exposure.GetValue() / 1000);
    internal int FramePeriodMilliseconds => (int)(1000 / _frameRate.GetValue());

    internal static EmulatedDevice? Find(string serialNumber) =>
        All.FirstOrDefault(device => device.Info[CameraInfoKey.SerialNumber] == serialNumber);

    /// <summary>Pulls the camera's cable: every handle open on it loses its connection.</summary>
    public static void Unplug(string serialNumber)
    {
        var device = Get(serialNumber);
        Camera[] lost;
        lock (device._openCameras)
        {
            if (!device._isPlugged)
                return;
            device._isPlugged = false;
            device._generation++;
            lost = device._openCameras.ToArray();
            device._openCameras.Clear();
        }

        foreach (var camera in lost)
            camera.OnDeviceRemoved();
    }

    /// <summary>Puts the camera's cable back: new handles can open it.</summary>
    public static void Plug(string serialNumber) => Get(serialNumber)._isPlugged = true;

    internal bool Attach(Camera camera, out int generation)
    {
        lock (_openCameras)
        {
            generation = _generation;
            if (_isPlugged)
                _openCameras.Add(camera);
            return _isPlugged;
        }
    }

    internal void Detach(Camera camera)
    {
        lock (_openCameras)
            _openCameras.Remove(camera);
    }

    /// <summary>Reads out the next frame of the test pattern described at the top of this file.</summary>
    internal GrabResult Grab()
    {
        var n = (int)(Interlocked.Increment(ref _frameCount) - 1);
        int width = (int)_width.GetValue(), height = (int)_height.GetValue();
        int offsetX = (int)_offsetX.GetValue(), offsetY = (int)_offsetY.GetValue();
        bool reverseX = _reverseX.GetValue(), reverseY = _reverseY.GetValue();
        var format = _pixelFormat.GetValue();
        var type = Enum.Parse<PixelType>(format);
        var red = format.StartsWith("Bayer") ? PixelDataConverter.RedSite(type) : default;
        var data = new byte[width * height * PixelDataConverter.BytesPerPixel(type)];
        for (var y = 0; y < height; y++)
        {
            var sy = reverseY ? offsetY + height - 1 - y : offsetY + y;
            for (var x = 0; x < width; x++)
            {
                var sx = reverseX ? offsetX + width - 1 - x : offsetX + x;
                byte r = (byte)(sx / 2 + n), g = (byte)(sy / 2), b = (byte)(sx / 2 + sy / 2);
                var i = y * width + x;
                switch (type)
                {
                    case PixelType.Mono8:
                        data[i] = (byte)((r + g + b) / 3);
                        break;
                    case PixelType.RGB8packed:
                        (data[3 * i], data[3 * i + 1], data[3 * i + 2]) = (r, g, b);
                        break;
                    case PixelType.BGR8packed:
                        (data[3 * i], data[3 * i + 1], data[3 * i + 2]) = (b, g, r);
                        break;
                    default:
                        var site = (x & 1, y & 1);
                        data[i] = site == red ? r : site == (1 - red.X, 1 - red.Y) ? b : g;
                        break;
                }
            }
        }

        return new GrabResult(width, height, type, data);
    }

    private static EmulatedDevice Get(string serialNumber) =>
        Find(serialNumber) ?? throw new ArgumentException($"No emulated camera has the serial number '{serialNumber}'.");

    private T Add<T>(T parameter) where T : Parameter
    {
        Parameters.Add(parameter.Name, parameter);
        return parameter;
    }

    private static string? PastMaximum(long end, IntegerParameter maximum) =>
        end > maximum.GetValue() ? $"the region would end at {end}, past {maximum.Name} {maximum.GetValue()}." : null;

    private string BayerFormatInForce() =>
        "Bayer" + (_reverseY.GetValue() ? (_reverseX.GetValue() ? "BG" : "GB") : (_reverseX.GetValue() ? "GR" : "RG")) + "8";

    private void RenameBayerFormat()
    {
        if (_usb && _pixelFormat.GetValue().StartsWith("Bayer"))
            _pixelFormat.Put(BayerFormatInForce());
    }

    /// <summary>A new binning shrinks or grows the binned sensor; the region is kept inside it.</summary>
    private void Rebin()
    {
        _widthMax.Put(OnIncrement(_sensorWidth / _binningX.GetValue(), _width));
        _heightMax.Put(OnIncrement(_sensorHeight / _binningY.GetValue(), _height));
        _width.Put(Math.Min(_width.GetValue(), _widthMax.GetValue()));
        _height.Put(Math.Min(_height.GetValue(), _heightMax.GetValue()));
        _offsetX.Put(Math.Min(_offsetX.GetValue(), _widthMax.GetValue() - _width.GetValue()));
        _offsetY.Put(Math.Min(_offsetY.GetValue(), _heightMax.GetValue() - _height.GetValue()));
    }

    private static long OnIncrement(long value, IntegerParameter parameter) =>
        value - (value - parameter.GetMinimum()) % parameter.GetIncrement();
}
