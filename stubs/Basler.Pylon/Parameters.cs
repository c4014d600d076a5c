// Stand-in for the camera vendor's .NET SDK (Basler.Pylon), written from how BaslerManager calls it:
// parameter names, the name holders, and the parameters of an emulated camera (EmulatedDevice.cs).
using System.Runtime.CompilerServices;

namespace Basler.Pylon;

public abstract class ParameterName
{
    public string Name { get; }

    protected ParameterName(string name) => Name = name;
}

public sealed class IntegerName(string name) : ParameterName(name);

public sealed class FloatName(string name) : ParameterName(name);

public sealed class BooleanName(string name) : ParameterName(name);

public class EnumName(string name) : ParameterName(name)
{
    /// <summary>An entry of this enumeration, named after the member that asks for it.</summary>
    protected EnumEntryName Entry([CallerMemberName] string value = "") => new(this, value);
}

/// <summary>One entry of an enumeration parameter; it reads as its symbolic value.</summary>
public sealed class EnumEntryName(EnumName parameter, string value)
{
    public EnumName Parameter { get; } = parameter;
    public string Value { get; } = value;

    public static implicit operator string(EnumEntryName entry) => entry.Value;
}

public static class PLCamera
{
    public static readonly FloatName AcquisitionFrameRate = new("AcquisitionFrameRate");
    public static readonly AcquisitionModeName AcquisitionMode = new();
    public static readonly FloatName BalanceRatio = new("BalanceRatio");
    public static readonly BalanceWhiteAutoName BalanceWhiteAuto = new();
    public static readonly IntegerName BinningHorizontal = new("BinningHorizontal");
    public static readonly IntegerName BinningVertical = new("BinningVertical");
    public static readonly FloatName DeviceTemperature = new("DeviceTemperature");
    public static readonly DeviceTemperatureSelectorName DeviceTemperatureSelector = new();
    public static readonly FloatName ExposureTime = new("ExposureTime");
    public static readonly FloatName Gain = new("Gain");
    public static readonly FloatName Gamma = new("Gamma");
    public static readonly GammaSelectorName GammaSelector = new();
    public static readonly IntegerName Height = new("Height");
    public static readonly IntegerName HeightMax = new("HeightMax");
    public static readonly IntegerName OffsetX = new("OffsetX");
    public static readonly IntegerName OffsetY = new("OffsetY");
    public static readonly PixelFormatName PixelFormat = new();
    public static readonly BooleanName ReverseX = new("ReverseX");
    public static readonly BooleanName ReverseY = new("ReverseY");
    public static readonly ShutterModeName ShutterMode = new();
    public static readonly EnumName TemperatureState = new("TemperatureState");
    public static readonly IntegerName Width = new("Width");
    public static readonly IntegerName WidthMax = new("WidthMax");

    public sealed class AcquisitionModeName() : EnumName("AcquisitionMode")
    {
        public EnumEntryName Continuous => Entry();
        public EnumEntryName SingleFrame => Entry();
    }

    public sealed class BalanceWhiteAutoName() : EnumName("BalanceWhiteAuto")
    {
        public EnumEntryName Off => Entry();
        public EnumEntryName Once => Entry();
        public EnumEntryName Continuous => Entry();
    }

    public sealed class DeviceTemperatureSelectorName() : EnumName("DeviceTemperatureSelector")
    {
        public EnumEntryName Coreboard => Entry();
    }

    public sealed class GammaSelectorName() : EnumName("GammaSelector")
    {
        public EnumEntryName User => Entry();
    }

    public sealed class PixelFormatName() : EnumName("PixelFormat")
    {
        public EnumEntryName RGB8 => Entry();
        public EnumEntryName BGR8 => Entry();
    }

    public sealed class ShutterModeName() : EnumName("ShutterMode")
    {
        public EnumEntryName Global => Entry();
        public EnumEntryName GlobalResetRelease => Entry();
        public EnumEntryName Rolling => Entry();
    }
}

/// <summary>The names of the older (SFNC before 2.0.0) GigE cameras.</summary>
public static class PLGigECamera
{
    public static readonly FloatName AcquisitionFrameRateAbs = new("AcquisitionFrameRateAbs");
    public static readonly AcquisitionModeName AcquisitionMode = new();
    public static readonly FloatName BalanceRatioAbs = new("BalanceRatioAbs");
    public static readonly BalanceRatioSelectorName BalanceRatioSelector = new();
    public static readonly PLCamera.BalanceWhiteAutoName BalanceWhiteAuto = new();
    public static readonly IntegerName BinningHorizontal = new("BinningHorizontal");
    public static readonly IntegerName BinningVertical = new("BinningVertical");
    public static readonly FloatName ExposureTimeAbs = new("ExposureTimeAbs");
    public static readonly FloatName GainAbs = new("GainAbs");
    public static readonly FloatName Gamma = new("Gamma");
    public static readonly BooleanName GammaEnable = new("GammaEnable");
    public static readonly IntegerName Height = new("Height");
    public static readonly IntegerName HeightMax = new("HeightMax");
    public static readonly IntegerName OffsetX = new("OffsetX");
    public static readonly IntegerName OffsetY = new("OffsetY");
    public static readonly EnumName PixelFormat = new("PixelFormat");
    public static readonly PLCamera.ShutterModeName ShutterMode = new();
    public static readonly FloatName TemperatureAbs = new("TemperatureAbs");
    public static readonly TemperatureSelectorName TemperatureSelector = new();
    public static readonly EnumName TemperatureState = new("TemperatureState");
    public static readonly IntegerName Width = new("Width");
    public static readonly IntegerName WidthMax = new("WidthMax");

    public sealed class AcquisitionModeName() : EnumName("AcquisitionMode")
    {
        public EnumEntryName Continuous => Entry();
        public EnumEntryName SingleFrame => Entry();
        public EnumEntryName MultiFrame => Entry();
    }

    public sealed class BalanceRatioSelectorName() : EnumName("BalanceRatioSelector")
    {
        public EnumEntryName Red => Entry();
        public EnumEntryName Green => Entry();
        public EnumEntryName Blue => Entry();
    }

    public sealed class TemperatureSelectorName() : EnumName("TemperatureSelector")
    {
        public EnumEntryName Coreboard => Entry();
    }
}

public static class PLUsbCamera
{
    public static readonly PLGigECamera.BalanceRatioSelectorName BalanceRatioSelector = new();
    public static readonly GainSelectorName GainSelector = new();
    public static readonly FloatName Gamma = new("Gamma");

    public sealed class GainSelectorName() : EnumName("GainSelector")
    {
        public EnumEntryName All => Entry();
    }
}

/// <summary>The parameters of a camera handle itself rather than of its device.</summary>
public static class PLCameraInstance
{
    public static readonly IntegerName MaxNumBuffer = new("MaxNumBuffer");
    public static readonly IntegerName OutputQueueSize = new("OutputQueueSize");
}

/// <summary>
/// A parameter of an emulated device. Writes are refused, as a device refuses them, when the
/// parameter is read-only, locked while the device grabs, or given a value it does not take.
/// </summary>
public abstract class Parameter(string name, EmulatedDevice? device)
{
    public string Name { get; } = name;
    internal bool ReadOnly { get; init; }
    internal bool LockedWhileGrabbing { get; init; }

    /// <summary>
    /// Fixed to true in this stub, whereas in pylon IsReadable reflects the parameter's current
    /// access mode and can be false.
    /// </summary>
    public bool IsReadable => true;
    public bool IsWritable => !ReadOnly && !(LockedWhileGrabbing && device is { IsGrabbing: true });
}

/// <summary>
/// A value parameter. Behind a selector, one value is kept per selected entry.
/// </summary>
public abstract class Parameter<T>(string name, EmulatedDevice? device, T value) : Parameter(name, device) where T : notnull
{
    private readonly Dictionary<string, T> _values = new() { [""] = value };
    internal EnumParameter? Selector { get; init; }
    /// <summary>A further rule of the device: the reason a value is refused, or null.</summary>
    internal Func<T, string?>? Refuses { get; init; }
    /// <summary>What the device changes on its own after a write.</summary>
    internal Action? Changed { get; init; }

    private string Key => Selector?.GetValue() ?? "";

    public T GetValue() => _values.TryGetValue(Key, out var current) ? current : _values[""];

    public void SetValue(T value)
    {
        if (!IsWritable)
            throw new InvalidOperationException($"Parameter {Name} is not writable.");
        var reason = Check(value) ?? Refuses?.Invoke(value);
        if (reason != null)
            throw new ArgumentOutOfRangeException(nameof(value), value, $"{Name}: {reason}");
        Put(value);
        Changed?.Invoke();
    }

    /// <summary>Stores a value as the device itself does, past every rule.</summary>
    internal void Put(T value) => _values[Key] = value;

    protected abstract string? Check(T value);
}

public sealed class IntegerParameter(string name, EmulatedDevice? device, long value, long min, long max, long increment = 1)
    : Parameter<long>(name, device, value)
{
    internal Func<long> Maximum { get; init; } = () => max;

    public long GetMinimum() => min;
    public long GetMaximum() => Maximum();
    public long GetIncrement() => increment;

    protected override string? Check(long value) =>
        value < min || value > Maximum() ? $"{value} is out of range [{min}, {Maximum()}]."
        : (value - min) % increment != 0 ? $"{value} is not on the increment {increment} from {min}."
        : null;
}

public sealed class FloatParameter(string name, EmulatedDevice? device, double value, double min, double max)
    : Parameter<double>(name, device, value)
{
    public double GetMinimum() => min;
    public double GetMaximum() => max;

    protected override string? Check(double value) =>
        value < min || value > max ? $"{value} is out of range [{min}, {max}]." : null;
}

public sealed class BooleanParameter(string name, EmulatedDevice? device, bool value) : Parameter<bool>(name, device, value)
{
    protected override string? Check(bool value) => null;
}

public sealed class EnumParameter(string name, EmulatedDevice? device, string value, params string[] entries)
    : Parameter<string>(name, device, value)
{
    /// <summary>Whether the device offers an entry now; by default every entry it has.</summary>
    internal Func<string, bool> Offers { get; init; } = entries.Contains;

    public bool TrySetValue(string value)
    {
        if (!IsWritable || !Offers(value))
            return false;
        SetValue(value);
        return true;
    }

    internal EnumEntry Entry(string value) => new(IsWritable && Offers(value));

    protected override string? Check(string value) => Offers(value) ? null : $"'{value}' is not an entry the device offers now.";
}

public sealed class EnumEntry(bool isWritable)
{
    public bool IsWritable { get; } = isWritable;
}

/// <summary>
/// The parameters reached through a camera handle: its own ones first, then its device's. Any
/// access needs the handle open and its device still attached.
/// </summary>
public sealed class ParameterCollection
{
    private readonly Camera _camera;

    internal ParameterCollection(Camera camera) => _camera = camera;

    public bool Contains(ParameterName name) => Find(name.Name) != null;

    public IntegerParameter this[IntegerName name] => Get<IntegerParameter>(name);
    public FloatParameter this[FloatName name] => Get<FloatParameter>(name);
    public BooleanParameter this[BooleanName name] => Get<BooleanParameter>(name);
    public EnumParameter this[EnumName name] => Get<EnumParameter>(name);
    public EnumEntry this[EnumEntryName entry] => Get<EnumParameter>(entry.Parameter).Entry(entry.Value);

    private Parameter? Find(string name) =>
        _camera.InstanceParameters.GetValueOrDefault(name) ?? _camera.Device.Parameters.GetValueOrDefault(name);

    private T Get<T>(ParameterName name) where T : Parameter =>
        Find(name.Name) as T ?? throw new InvalidOperationException($"Parameter {name.Name} is not available in this device.");
}
