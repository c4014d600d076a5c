/*
 * Reads and writes the settings of a USB camera through the pylon parameter map: exposure, gain,
 * gamma, per-channel white balance, shutter and acquisition modes, pixel format, frame rate,
 * binning and the area of interest. Each accessor first checks that its parameter exists, then
 * that it is readable or writable. Setters that fail a check return without writing, and getters
 * return a sentinel instead: -1 for numbers, 0 for offsets, or NotAvailable for enumerations.
 * Selector parameters are written before the value they select, so the next access refers to the
 * chosen channel or sensor. The area-of-interest setters read the current size, offsets and sensor
 * limits to decide whether a write fits, so the order in which callers set size and offset
 * matters.
 */
using System.Drawing;
using BaslerManager.Enums;
using BaslerManager.Helpers;
using Basler.Pylon;
using IDEA.Vision.Camera;
using Serilog;

namespace BaslerManager.Controller;

/// <summary>
/// Holds no state of its own; each call acts only on the camera passed in, and problems are mostly
/// reported through the static Serilog logger rather than thrown.
/// </summary>
internal static class BaslerUSB
{
    /// <summary>
    /// Checks the value against the camera's current minimum and maximum before checking
    /// writability. An out-of-range value is logged and dropped, not clamped: with a minimum of 10
    /// and a value of 5, nothing is written.
    /// </summary>
    internal static void SetExposure(ICamera basler, double value)
    {
        if (!basler.ParameterExists(PLCamera.ExposureTime)) return;

        double max = basler.Parameters[PLCamera.ExposureTime].GetMaximum();
        double min = basler.Parameters[PLCamera.ExposureTime].GetMinimum();

        if (value > max || value < min)
        {
            Log.Error("Exposure to write is out of range. v: {Value}, max: {Max}, min: {Min}", value, max, min);
            return;
        }

        if (!basler.Parameters[PLCamera.ExposureTime].IsWritable)
        {
            Log.Error("Exposure is not writable.");
            return;
        }

        basler.Parameters[PLCamera.ExposureTime].SetValue(value);
    }

    /// <summary>
    /// Returns -1 when the parameter is absent or unreadable. Only the unreadable case is logged,
    /// so a silent -1 means the camera has no exposure parameter.
    /// </summary>
    internal static double GetExposure(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.ExposureTime)) return -1;

        if (!basler.Parameters[PLCamera.ExposureTime].IsReadable)
        {
            Log.Error("Exposure is not readable.");
            return -1;
        }

        return basler.Parameters[PLCamera.ExposureTime].GetValue();
    }

    /// <summary>
    /// Points GainSelector at All first, so the Gain write applies to all channels together. A
    /// camera without a selector gets Gain written directly. Unlike exposure, there is no range
    /// check here.
    /// </summary>
    internal static void SetGain(ICamera basler, double gain)
    {
        if (basler.ParameterExists(PLUsbCamera.GainSelector))
            basler.Parameters[PLUsbCamera.GainSelector].SetValue(PLUsbCamera.GainSelector.All);

        if (!basler.ParameterExists(PLCamera.Gain)) return;

        if (!basler.Parameters[PLCamera.Gain].IsWritable)
        {
            Log.Error("Gain is not writable.");
            return;
        }

        basler.Parameters[PLCamera.Gain].SetValue(gain);
    }

    /// <summary>
    /// Even though this is a read, it writes GainSelector = All before reading, so it leaves the
    /// selector changed on the camera.
    /// </summary>
    internal static double GetGain(ICamera basler)
    {
        if (basler.ParameterExists(PLUsbCamera.GainSelector))
            basler.Parameters[PLUsbCamera.GainSelector].SetValue(PLUsbCamera.GainSelector.All);

        if (!basler.ParameterExists(PLCamera.Gain)) return -1;

        if (!basler.Parameters[PLCamera.Gain].IsReadable)
        {
            Log.Error("Gain is not readable.");
            return -1;
        }

        return basler.Parameters[PLCamera.Gain].GetValue();
    }

    /// <summary>
    /// Unlike SetExposure, writability is checked before the range. An out-of-range gamma is logged
    /// and not written.
    /// </summary>
    internal static void SetGamma(ICamera basler, double gamma)
    {
        if (!basler.ParameterExists(PLUsbCamera.Gamma)) return;

        if (!basler.Parameters[PLUsbCamera.Gamma].IsWritable)
        {
            Log.Error("Gain is not writable.");
            return;
        }

        double max = basler.Parameters[PLCamera.Gamma].GetMaximum();
        double min = basler.Parameters[PLCamera.Gamma].GetMinimum();

        if (gamma > max || gamma < min)
        {
            Log.Error("Gamma trying to set is out of range. v: {Gamma}, min: {Min}, max: {Max}", gamma, min, max);
            return;
        }

        basler.Parameters[PLUsbCamera.Gamma].SetValue(gamma);
    }

    /// <summary>
    /// Returns -1 when gamma is absent or unreadable, in the same way as the other numeric getters.
    /// </summary>
    internal static double GetGamma(ICamera basler)
    {
        if (!basler.ParameterExists(PLUsbCamera.Gamma)) return -1;

        if (!basler.Parameters[PLUsbCamera.Gamma].IsReadable)
        {
            Log.Error("Gamma is not readable");
            return -1;
        }

        return basler.Parameters[PLUsbCamera.Gamma].GetValue();
    }

    /// <summary>
    /// Any ColorChannel value other than Red, Green or Blue leaves the selector untouched. In that
    /// case the following BalanceRatio access uses whichever channel was selected last. A camera
    /// without the selector is also left as it is.
    /// </summary>
    private static void SelectBalanceRatioChannel(ICamera basler, ColorChannel channel)
    {
        if (!basler.ParameterExists(PLUsbCamera.BalanceRatioSelector)) return;

        switch (channel)
        {
            case ColorChannel.Red:
                basler.Parameters[PLUsbCamera.BalanceRatioSelector].SetValue(PLUsbCamera.BalanceRatioSelector.Red);
                break;
            case ColorChannel.Green:
                basler.Parameters[PLUsbCamera.BalanceRatioSelector].SetValue(PLUsbCamera.BalanceRatioSelector.Green);
                break;
            case ColorChannel.Blue:
                basler.Parameters[PLUsbCamera.BalanceRatioSelector].SetValue(PLUsbCamera.BalanceRatioSelector.Blue);
                break;
        }
    }

    /// <summary>
    /// The selector must be set before BalanceRatio is written, because BalanceRatio refers to only
    /// the currently selected channel. Swapping the two steps would write the previous channel's
    /// ratio.
    /// </summary>
    internal static void SetColorGain(ICamera basler, ColorChannel channel, double value)
    {
        SelectBalanceRatioChannel(basler, channel);
        if (!basler.ParameterExists(PLCamera.BalanceRatio)) return;

        if (!basler.Parameters[PLCamera.BalanceRatio].IsWritable)
        {
            Log.Error("{Channel} gain is not writable", channel);
            return;
        }

        basler.Parameters[PLCamera.BalanceRatio].SetValue(value);
    }

    /// <summary>
    /// Like the setter, this leaves BalanceRatioSelector on the requested channel after the read.
    /// </summary>
    internal static double GetColorGain(ICamera basler, ColorChannel channel)
    {
        SelectBalanceRatioChannel(basler, channel);
        if (!basler.ParameterExists(PLCamera.BalanceRatio)) return -1;

        if (!basler.Parameters[PLCamera.BalanceRatio].IsReadable)
        {
            Log.Error("{Channel} gain is not readable", channel);
            return -1;
        }

        return basler.Parameters[PLCamera.BalanceRatio].GetValue();
    }

    /// <summary>
    /// Returns -1 when the temperature parameter is missing or unreadable. Otherwise it reads the
    /// temperature after selecting the core board sensor.
    /// </summary>
    internal static double GetTemperature(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.DeviceTemperature)) return -1;

        if (!basler.Parameters[PLCamera.DeviceTemperature].IsReadable)
        {
            Log.Error("Temperature is not readable.");
            return -1;
        }

        // Selecting Coreboard first means the following read returns that sensor's value on
        // cameras that have several temperature sources.
        if (basler.ParameterExists(PLCamera.DeviceTemperatureSelector))
            basler.Parameters[PLCamera.DeviceTemperatureSelector].SetValue(PLCamera.DeviceTemperatureSelector.Coreboard);

        if (!basler.ParameterExists(PLCamera.DeviceTemperature)) return -1;

        return basler.Parameters[PLCamera.DeviceTemperature].GetValue();
    }

    /// <summary>
    /// The camera's symbolic value is lowercased, so the match ignores case: "GlobalResetRelease"
    /// becomes "globalresetrelease" and maps to ShutterMode.GlobalResetRelease. An absent or
    /// unreadable parameter gives NotAvailable without a log entry.
    /// </summary>
    internal static ShutterMode GetShutterMode(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.ShutterMode)) return ShutterMode.NotAvailable;

        if (!basler.Parameters[PLCamera.ShutterMode].IsReadable) return ShutterMode.NotAvailable;

        string shutterMode = basler.Parameters[PLCamera.ShutterMode].GetValue().ToLower();

        return shutterMode switch
        {
            "global" => ShutterMode.Global,
            "globalresetrelease" => ShutterMode.GlobalResetRelease,
            "rolling" => ShutterMode.Rolling,
            _ => ShutterNotAvailable(shutterMode)
        };
    }

    /// <summary>
    /// Lets the switch expression log an unrecognised mode string and still yield a value. Callers
    /// see NotAvailable either way.
    /// </summary>
    private static ShutterMode ShutterNotAvailable(string mode)
    {
        Log.Error("Shutter Mode '{Mode}' not defined.", mode);
        return ShutterMode.NotAvailable;
    }

    /// <summary>
    /// Each supported mode checks the parameter indexed by its own enumeration entry before
    /// writing. NotAvailable and any other value fall to the default branch, which only logs.
    /// </summary>
    internal static void SetShutterMode(ICamera basler, ShutterMode shutterMode)
    {
        if (!basler.ParameterExists(PLCamera.ShutterMode)) return;

        if (!basler.Parameters[PLCamera.ShutterMode].IsWritable)
        {
            Log.Error("Shutter is not writable.");
            return;
        }

        switch (shutterMode)
        {
            case ShutterMode.Global:
                if (!basler.Parameters[PLCamera.ShutterMode.Global].IsWritable)
                {
                    Log.Error("Shutter mode 'Global' is not writable.");
                    return;
                }

                basler.Parameters[PLCamera.ShutterMode].SetValue(PLCamera.ShutterMode.Global);
                break;
            case ShutterMode.GlobalResetRelease:
                if (!basler.Parameters[PLCamera.ShutterMode.GlobalResetRelease].IsWritable)
                {
                    Log.Error("Shutter mode 'GlobalResetRelease' is not writable.");
                    return;
                }

                basler.Parameters[PLCamera.ShutterMode].SetValue(PLCamera.ShutterMode.GlobalResetRelease);
                break;
            case ShutterMode.Rolling:
                if (!basler.Parameters[PLCamera.ShutterMode.Rolling].IsWritable)
                {
                    Log.Error("Shutter mode 'Rolling' is not writable.");
                    return;
                }

                basler.Parameters[PLCamera.ShutterMode].SetValue(PLCamera.ShutterMode.Rolling);
                break;
            default:
                Log.Error("Shutter mode undefined.");
                break;
        }
    }

    /// <summary>
    /// Maps the lowercased camera string to Ok, Error or Critical. An absent parameter gives
    /// NotAvailable silently, an unreadable one with a log, and an unknown string through
    /// TemperatureStateNotAvailable.
    /// </summary>
    internal static TemperatureState GetTemperatureState(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.TemperatureState)) return TemperatureState.NotAvailable;

        if (!basler.Parameters[PLCamera.TemperatureState].IsReadable)
        {
            Log.Error("Temperature state is not readable.");
            return TemperatureState.NotAvailable;
        }

        string temperatureState = basler.Parameters[PLCamera.TemperatureState].GetValue().ToLower();

        return temperatureState switch
        {
            "ok" => TemperatureState.Ok,
            "error" => TemperatureState.Error,
            "critical" => TemperatureState.Critical,
            _ => TemperatureStateNotAvailable(temperatureState)
        };
    }

    /// <summary>
    /// Logs the unmapped temperature-state string and returns NotAvailable, so the switch
    /// expression above stays a single expression.
    /// </summary>
    private static TemperatureState TemperatureStateNotAvailable(string mode)
    {
        Log.Error("Temperature State '{Mode}' not available.", mode);
        return TemperatureState.NotAvailable;
    }

    /// <summary>
    /// Only Continuous and SingleFrame are written. MultiFrame is refused with a log message for
    /// USB cameras, and NotAvailable or any other value hits the default branch; in both cases the
    /// camera is unchanged.
    /// </summary>
    internal static void SetAcquisitionMode(ICamera basler, AcquisitionMode mode)
    {
        if (!basler.ParameterExists(PLCamera.AcquisitionMode)) return;

        if (!basler.Parameters[PLCamera.AcquisitionMode].IsWritable)
        {
            Log.Error("Acquisition mode is not writable.");
            return;
        }
        switch (mode)
        {
            case AcquisitionMode.Continuous:
                basler.Parameters[PLCamera.AcquisitionMode].SetValue(PLCamera.AcquisitionMode.Continuous);
                break;
            case AcquisitionMode.SingleFrame:
                basler.Parameters[PLCamera.AcquisitionMode].SetValue(PLCamera.AcquisitionMode.SingleFrame);
                break;
            case AcquisitionMode.MultiFrame:
                Log.Error("MultimeFrame mode is not a valid acquisition mode for USB Cameras.");
                break;
            default:
                Log.Error("Invalid acquisition mode.");
                break;
        }
    }

    /// <summary>
    /// The camera string is lowercased before matching. Any string other than "continuous" or
    /// "singleframe" is logged and reported as NotAvailable.
    /// </summary>
    internal static AcquisitionMode GetAcquisitionMode(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.AcquisitionMode))
            return AcquisitionMode.NotAvailable;

        if (!basler.Parameters[PLCamera.AcquisitionMode].IsReadable)
        {
            Log.Error("Acquisition mode is not readable.");
            return AcquisitionMode.NotAvailable;
        }

        string mode = basler.Parameters[PLCamera.AcquisitionMode].GetValue().ToLower();

        return mode switch
        {
            "continuous" => AcquisitionMode.Continuous,
            "singleframe" => AcquisitionMode.SingleFrame,
            _ => AcquisitionModeNotAvailable(mode)
        };
    }

    /// <summary>
    /// Logs the unrecognised acquisition-mode string and gives NotAvailable back to the switch
    /// expression.
    /// </summary>
    private static AcquisitionMode AcquisitionModeNotAvailable(string mode)
    {
        Log.Error("Invalid Acquisition Mode received: {Mode}", mode);
        return AcquisitionMode.NotAvailable;
    }


    /// <summary>
    /// RGB8 and BGR8packed map to explicit pylon entries, with BGR8packed written as BGR8. Every
    /// other member's enum name is passed as the string value. Those names must match the camera's
    /// symbolic names exactly: a member named Mono8 would be sent as "Mono8". A rejected name is
    /// logged rather than thrown.
    /// </summary>
    internal static void SetPixelFormat(ICamera basler, BaslerPixelType pixelType)
    {
        if (!basler.ParameterExists(PLCamera.PixelFormat)) return;

        if (!basler.Parameters[PLCamera.PixelFormat].IsWritable)
        {
            Log.Error("Pixel Format is not writable.");
            return;
        }

        switch (pixelType)
        {
            case BaslerPixelType.RGB8:
                basler.Parameters[PLCamera.PixelFormat].SetValue(PLCamera.PixelFormat.RGB8);
                break;
            case BaslerPixelType.BGR8packed:
                basler.Parameters[PLCamera.PixelFormat].SetValue(PLCamera.PixelFormat.BGR8);
                break;
            default:
                var pixelTypeName = Enum.GetName(typeof(BaslerPixelType), pixelType);
                if (!basler.Parameters[PLCamera.PixelFormat].TrySetValue(pixelTypeName))
                    Log.Error("Pixel format '{PixelType}' is not supported.", pixelType);
                break;
        }
    }

    /// <summary>
    /// Writes the frame rate without a range check, after the existence and writability checks.
    /// </summary>
    internal static void SetAcquisitionFramerate(ICamera basler, double framerate)
    {
        if (!basler.ParameterExists(PLCamera.AcquisitionFrameRate)) return;

        if (!basler.Parameters[PLCamera.AcquisitionFrameRate].IsWritable)
        {
            Log.Error("Acquisition Frame Rate is not writable.");
            return;
        }

        basler.Parameters[PLCamera.AcquisitionFrameRate].SetValue(framerate);
    }

    /// <summary>
    /// Returns -1 when the frame rate parameter is absent or unreadable.
    /// </summary>
    internal static double GetAcquisitionFramerate(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.AcquisitionFrameRate)) return -1;

        if (!basler.Parameters[PLCamera.AcquisitionFrameRate].IsReadable)
        {
            Log.Error("Acquisition Frame Rate is not readable.");
            return -1;
        }

        return basler.Parameters[PLCamera.AcquisitionFrameRate].GetValue();
    }

    /// <summary>
    /// Writes the horizontal binning factor as given, without validating it against the camera's
    /// limits.
    /// </summary>
    internal static void SetBinningX(ICamera basler, int binning)
    {
        if (!basler.ParameterExists(PLCamera.BinningHorizontal)) return;

        if (!basler.Parameters[PLCamera.BinningHorizontal].IsWritable)
        {
            Log.Error("Binning X is not writable.");
            return;
        }

        basler.Parameters[PLCamera.BinningHorizontal].SetValue(binning);
    }

    /// <summary>
    /// The parameter's value is cast to int. Returns -1 when binning is absent or unreadable.
    /// </summary>
    internal static int GetBinningX(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.BinningHorizontal)) return -1;

        if (!basler.Parameters[PLCamera.BinningHorizontal].IsReadable)
        {
            Log.Error("Binning X is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLCamera.BinningHorizontal].GetValue();
    }

    /// <summary>
    /// Vertical counterpart of SetBinningX; the value is written without validation.
    /// </summary>
    internal static void SetBinningY(ICamera basler, int binning)
    {
        if (!basler.ParameterExists(PLCamera.BinningVertical)) return;

        if (!basler.Parameters[PLCamera.BinningVertical].IsWritable)
        {
            Log.Error("Binning Y is not writable.");
            return;
        }

        basler.Parameters[PLCamera.BinningVertical].SetValue(binning);
    }

    /// <summary>
    /// Returns the vertical binning factor cast to int, or -1 when it is absent or unreadable.
    /// </summary>
    internal static int GetBinningY(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.BinningVertical)) return -1;

        if (!basler.Parameters[PLCamera.BinningVertical].IsReadable)
        {
            Log.Error("Binning Y is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLCamera.BinningVertical].GetValue();
    }

    /// <summary>
    /// Returns the current upper bound of the Width parameter, not the sensor's WidthMax value;
    /// GetMaxSensorWidth reads WidthMax. SetAOIWidth uses this bound both as the null default and
    /// for its fit check.
    /// </summary>
    internal static int GetMaxWidth(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.Width)) return -1;

        if (!basler.Parameters[PLCamera.Width].IsReadable)
        {
            Log.Error("Width Max is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLCamera.Width].GetMaximum();
    }

    /// <summary>
    /// Upper bound of the Height parameter, used by SetAOIHeight. It differs from
    /// GetMaxSensorHeight, which reads HeightMax.
    /// </summary>
    internal static int GetMaxHeight(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.Height)) return -1;

        if (!basler.Parameters[PLCamera.Height].IsReadable)
        {
            Log.Error("Height Max is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLCamera.Height].GetMaximum();
    }

    /// <summary>
    /// These four wrappers all delegate to the GetParameterWithinLimits helper. Their callers catch
    /// any exception it raises and abandon the write.
    /// </summary>
    private static int GetWidthWithinLimits(ICamera basler, int width)
    {
        return basler.GetParameterWithinLimits(width, PLCamera.Width);
    }

    private static int GetHeightWithinLimits(ICamera basler, int height)
    {
        return basler.GetParameterWithinLimits(height, PLCamera.Height);
    }

    private static int GetOffsetXWithinLimits(ICamera basler, int offset)
    {
        return basler.GetParameterWithinLimits(offset, PLCamera.OffsetX);
    }

    private static int GetOffsetYWithinLimits(ICamera basler, int offset)
    {
        return basler.GetParameterWithinLimits(offset, PLCamera.OffsetY);
    }

    /// <summary>
    /// The current width of the area of interest, or -1; SetAOIOffsetX relies on that -1 to abort.
    /// </summary>
    internal static int GetAOIWidth(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.Width)) return -1;

        if (!basler.Parameters[PLCamera.Width].IsReadable)
        {
            Log.Error("AOI Width is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLCamera.Width].GetValue();
    }

    /// <summary>
    /// When width is null, the width is set to the current maximum of Width, with no clamping and
    /// no fit check. When width is given, it is passed through the limit helper and then checked
    /// against that same maximum before being written.
    /// </summary>
    internal static void SetAOIWidth(ICamera basler, int? width)
    {
        if (!basler.ParameterExists(PLCamera.Width)) return;

        if (!basler.Parameters[PLCamera.Width].IsWritable)
        {
            Log.Error("AOI Width is not writable.");
            return;
        }

        var maxWidth = GetMaxWidth(basler);

        if (maxWidth == -1)
        {
            Log.Error("Could not get Max Width to validate Width to set");
            return;
        }

        if (width is null)
        {
            basler.Parameters[PLCamera.Width].SetValue(maxWidth);
            return;
        }

        // If the limit lookup fails, the write is abandoned and the current width is kept.
        try
        {
            width = GetWidthWithinLimits(basler, (int)width);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not get Width Within Limits");
            return;
        }

        // The offset is read only to make the warning message below informative; it does not take
        // part in the check.
        var offsetX = GetAOIOffsetX(basler);
        // The region must fit: OffsetX + Width <= WidthMax. The maximum of Width already leaves
        // out the current OffsetX, so the width fits when it is within that maximum. For example,
        // with WidthMax 1280 and offset 100, the maximum of Width is 1180: a width of 1200 is
        // brought down to 1180 above, and the region ends at 1280.
        if (width > maxWidth)
        {
            Log.Warning("Cannot set width to {Width} with offsetX {Offset}, exceeds max width {MaxWidth}. OffsetX + Width > MaxWidth", width, offsetX, maxWidth);
            return;
        }

        // Width is non-null at this point, so the cast from int? cannot throw.
        basler.Parameters[PLCamera.Width].SetValue((int)width);
    }

    internal static int GetAOIHeight(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.Height)) return -1;

        if (!basler.Parameters[PLCamera.Height].IsReadable)
        {
            Log.Error("AOI Height is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLCamera.Height].GetValue();
    }

    /// <summary>
    /// Vertical counterpart of SetAOIWidth: null selects the current maximum of Height, and any
    /// other value is passed through the limit helper and checked before writing.
    /// </summary>
    internal static void SetAOIHeight(ICamera basler, int? height)
    {
        if (!basler.ParameterExists(PLCamera.Height)) return;

        if (!basler.Parameters[PLCamera.Height].IsWritable)
        {
            Log.Error("AOI Height is not writable.");
            return;
        }

        var maxHeight = GetMaxHeight(basler);

        if (maxHeight == -1)
        {
            Log.Error("Could not get Max Height to validate Height to set");
            return;
        }

        if (height is null)
        {
            basler.Parameters[PLCamera.Height].SetValue(maxHeight);
            return;
        }

        try
        {
            height = GetHeightWithinLimits(basler, (int)height);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not get Height Within Limits");
            return;
        }

        // Like offsetX in SetAOIWidth, offsetY is read only for the warning text.
        var offsetY = GetAOIOffsetY(basler);
        // Same rule for the vertical axis: the maximum of Height already leaves out the current
        // OffsetY. For example, offset 50 with HeightMax 1024 allows heights up to 974.
        if (height > maxHeight)
        {
            Log.Warning("Cannot set height to {Height} with offsetY {Offset}, exceeds max height {HeightMax}. OffsetY + Height > MaxHeight", height, offsetY, maxHeight);
            return;
        }

        basler.Parameters[PLCamera.Height].SetValue((int)height);
    }

    /// <summary>
    /// Returns 0 rather than -1 when the offset is absent or unreadable. Callers therefore treat
    /// such a camera as having a region that starts at the sensor's origin.
    /// </summary>
    internal static int GetAOIOffsetX(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.OffsetX)) return 0;

        if (!basler.Parameters[PLCamera.OffsetX].IsReadable)
        {
            Log.Error("AOI Offset X is not readable.");
            return 0;
        }

        return (int)basler.Parameters[PLCamera.OffsetX].GetValue();
    }

    /// <summary>
    /// A given offset is checked against the sensor's WidthMax together with the current width, so
    /// callers must order their calls. To shrink a full 1280-wide region and move it right by 100,
    /// first set the width to 1180 and then the offset: 100 + 1180 = 1280 fits. Setting the offset
    /// first fails, because 100 + 1280 &gt; 1280.
    /// </summary>
    internal static void SetAOIOffsetX(ICamera basler, int? offsetX)
    {
        if (!basler.ParameterExists(PLCamera.OffsetX)) return;

        if (!basler.Parameters[PLCamera.OffsetX].IsWritable)
        {
            Log.Error("AOI Offset X is not writable.");
            return;
        }

        // A null offset writes 0 directly, skipping both the limit lookup and the fit check.
        if (offsetX == null)
        {
            basler.Parameters[PLCamera.OffsetX].SetValue(0);
            return;
        }

        try
        {
            offsetX = GetOffsetXWithinLimits(basler, (int)offsetX);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not get Offset X Within Limits");
            return;
        }

        // Both WidthMax and the current width must be readable before the offset is written. If
        // either gives -1, the write is abandoned. The maximum of Width is not the bound here,
        // because it already leaves out the current offset.
        var maxWidth = GetMaxSensorWidth(basler);

        if (maxWidth == -1)
        {
            Log.Error("Could not get Max Width to validate Offset X to set");
            return;
        }

        var width = GetAOIWidth(basler);
        if (width == -1)
        {
            Log.Error("Could not get Width to validate Offset X to set");
            return;
        }

        // With WidthMax 1280, width 1000 and a requested offset 300, the sum 1300 exceeds 1280, so
        // the offset is not written.
        if (offsetX + width > maxWidth)
        {
            Log.Warning("Cannot set width to {Width} with offsetX {Offset}, exceeds max width {MaxWidth}. OffsetX + Width > MaxWidth", width, offsetX, maxWidth);
            return;
        }

        basler.Parameters[PLCamera.OffsetX].SetValue((int)offsetX);
    }

    internal static int GetAOIOffsetY(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.OffsetY)) return 0;

        if (!basler.Parameters[PLCamera.OffsetY].IsReadable)
        {
            Log.Error("AOI Offset Y is not readable.");
            return 0;
        }

        return (int)basler.Parameters[PLCamera.OffsetY].GetValue();
    }

    /// <summary>
    /// Vertical counterpart of SetAOIOffsetX. To make a region taller, lower the offset first. With
    /// HeightMax 1024, offset 100 and height 924, set the offset to 0 (0 + 924 fits), and only then
    /// can the height go to 1024.
    /// </summary>
    internal static void SetAOIOffsetY(ICamera basler, int? offsetY)
    {
        if (!basler.ParameterExists(PLCamera.OffsetY)) return;

        if (!basler.Parameters[PLCamera.OffsetY].IsWritable)
        {
            Log.Error("AOI Offset Y is not writable.");
            return;
        }

        if (offsetY == null)
        {
            basler.Parameters[PLCamera.OffsetY].SetValue(0);
            return;
        }

        try
        {
            offsetY = GetOffsetYWithinLimits(basler, (int)offsetY);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not get Offset Y Within Limits");
            return;
        }

        var maxHeight = GetMaxSensorHeight(basler);

        if (maxHeight == -1)
        {
            Log.Error("Could not get Max Height to validate Offset Y to set");
            return;
        }

        var height = GetAOIHeight(basler);
        if (height == -1)
        {
            Log.Error("Could not get Height to validate Offset Y to set");
            return;
        }

        // With HeightMax 1024, height 900 and a requested offset 200, the sum 1100 exceeds 1024,
        // so the offset is left as it was.
        if (offsetY + height > maxHeight)
        {
            Log.Warning("Cannot set height to {Height} with offsetY {Offset}, exceeds max height {MaxHeight}. OffsetY + Height > MaxHeight", height, offsetY, maxHeight);
            return;
        }

        basler.Parameters[PLCamera.OffsetY].SetValue((int)offsetY);
    }

    /// <summary>
    /// Reads the value of HeightMax, not the maximum of Height. It is the fixed bound that
    /// SetAOIOffsetY tests offset plus height against.
    /// </summary>
    internal static int GetMaxSensorHeight(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.HeightMax)) return -1;

        if (!basler.Parameters[PLCamera.HeightMax].IsReadable)
        {
            Log.Error("Height Sensor Max is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLCamera.HeightMax].GetValue();
    }

    /// <summary>
    /// Reads the value of WidthMax, the bound that SetAOIOffsetX compares offset plus width with.
    /// Returns -1 when it is absent or unreadable.
    /// </summary>
    internal static int GetMaxSensorWidth(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.WidthMax)) return -1;

        if (!basler.Parameters[PLCamera.WidthMax].IsReadable)
        {
            Log.Error("Width Sensor Max is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLCamera.WidthMax].GetValue();
    }

    /// <summary>
    /// Both dimensions must be known: if either read returns -1, the result is Size.Empty. For
    /// example, width 1280 with height -1 gives 0 by 0 rather than a half-filled size.
    /// </summary>
    internal static Size GetMaxSensorSize(ICamera basler)
    {
        var height = GetMaxSensorHeight(basler);
        var width = GetMaxSensorWidth(basler);

        return width != -1 && height != -1 ? new Size(width, height) : Size.Empty;
    }

    /// <summary>
    /// Absence and non-writability are logged as warnings. An enumeration value other than Off,
    /// Once or Continuous, including NotAvailable, throws InvalidOperationException. This is the
    /// only explicit throw in the class, and the debug message is written only after a successful
    /// write.
    /// </summary>
    internal static void SetBalanceWhiteAuto(ICamera basler, BalanceWhiteAuto whiteBalance)
    {
        if (!basler.ParameterExists(PLCamera.BalanceWhiteAuto))
        {
            Log.Warning("Balance White Auto does not exists in USB Camera");
            return;
        }

        if (!basler.Parameters[PLCamera.BalanceWhiteAuto].IsWritable)
        {
            Log.Warning("Could not write Balance White Auto in USB Camera");
            return;
        }

        switch (whiteBalance)
        {
            case BalanceWhiteAuto.Off:
                basler.Parameters[PLCamera.BalanceWhiteAuto].SetValue(PLCamera.BalanceWhiteAuto.Off);
                break;
            
            case BalanceWhiteAuto.Once:
                basler.Parameters[PLCamera.BalanceWhiteAuto].SetValue(PLCamera.BalanceWhiteAuto.Once);
                break;
            
            case BalanceWhiteAuto.Continuous:
                basler.Parameters[PLCamera.BalanceWhiteAuto].SetValue(PLCamera.BalanceWhiteAuto.Continuous);
                break;
            
            default:
                throw new InvalidOperationException($"Invalid White Balance Value: {whiteBalance}");
        }

        Log.Debug("Balance White Auto set to '{Value}'", whiteBalance.ToString());
    }

    /// <summary>
    /// Lowercases the camera's value and maps it to Off, Once or Continuous. An absent or
    /// unreadable parameter returns NotAvailable without logging, and an unknown string is logged.
    /// </summary>
    internal static BalanceWhiteAuto GetBalanceWhiteAuto(ICamera basler)
    {
        if (!basler.ParameterExists(PLCamera.BalanceWhiteAuto)) return BalanceWhiteAuto.NotAvailable;

        if (!basler.Parameters[PLCamera.BalanceWhiteAuto].IsReadable) return BalanceWhiteAuto.NotAvailable;

        string whiteBalanceMode = basler.Parameters[PLCamera.BalanceWhiteAuto].GetValue().ToLower();

        return whiteBalanceMode switch
        {
            "off" => BalanceWhiteAuto.Off,
            "once" => BalanceWhiteAuto.Once,
            "continuous" => BalanceWhiteAuto.Continuous,
            _ => WhiteBalanceNotAvailable(whiteBalanceMode)
        };
    }

    /// <summary>
    /// Logs the unmatched white-balance string and returns NotAvailable for the switch expression.
    /// </summary>
    private static BalanceWhiteAuto WhiteBalanceNotAvailable(string mode)
    {
        Log.Error("White Balance Auto '{Mode}' not defined.", mode);
        return BalanceWhiteAuto.NotAvailable;
    }
}
