using System;
using Basler.Pylon;
using BaslerManager.Enums;
using BaslerManager.Helpers;
using Serilog;
using Camera = IDEA.Vision.Camera;
using Size = System.Drawing.Size;


namespace BaslerManager.Controller;

/// <summary>
/// ⚠️ For internal usage only.
/// <para/>
/// BaslerGigE provides most common parameters used in Basler GigE Cameras.
/// However, some properties may behave differently in some cameras.
/// To support all properties, please don't add them here but in BaslerManager.
/// <para/>
/// Also, we encourage you to use <see cref="BaslerAPIUtils.ParameterExists(ICamera,EnumName)"/> prior to access the Parameters to avoid exceptions.
/// </summary>
internal static class BaslerGigE
{
    #region Exposure
    #region setter
    /// <summary>
    /// Sets the exposure time in microseconds. See <see cref="PLCamera.ExposureTime"/> or <see cref="PLGigECamera.ExposureTimeAbs"/>
    /// <para/>
    /// Takes value given, check if the value is writable, check if value is within limits and writes exposure on camera.
    /// </summary>
    /// <param name="value">exposure in microseconds</param>
    internal static void SetExposure(ICamera basler, double value)
    {
        // Newer cameras expose the float as ExposureTime and older GigE models as ExposureTimeAbs,
        // so the name is picked per camera before any access.
        FloatName exposureProperty = BaslerAPIUtils.IsNewerVersion(basler) ?
                                     PLCamera.ExposureTime :
                                     PLGigECamera.ExposureTimeAbs;

        // A camera without the parameter is skipped silently, with no log entry, unlike the
        // out-of-range and not-writable cases below.
        if (!BaslerAPIUtils.ParameterExists(basler, exposureProperty))
            return;

        // The limits are read from the camera on each call, so they follow the camera's current
        // state rather than a cached range.
        double max = basler.Parameters[exposureProperty].GetMaximum();
        double min = basler.Parameters[exposureProperty].GetMinimum();

        // Values outside the camera's range are rejected, not clamped, so the camera keeps its
        // previous exposure.
        if (value > max || value < min)
        {
            Log.Error(
                messageTemplate: "Exposure to write is out of range. v: {Value}, max: {Max}, min: {Min}",
                propertyValue0: value,
                propertyValue1: max,
                propertyValue2: min);
            return;
        }

        if (!basler.Parameters[exposureProperty].IsWritable)
        {
            Log.Error("Exposure is not writable.");
            return;
        }

        basler.Parameters[exposureProperty].SetValue(value);
    }
    #endregion
    #region getter
    /// <summary>
    /// Gets the exposure time in microseconds. See <see cref="PLCamera.ExposureTime"/> or <see cref="PLGigECamera.ExposureTimeAbs"/>
    /// <para/>
    /// Checks for readability, try to get exposure from camera, and returns it.
    /// </summary>
    /// <returns>exposure in microseconds</returns>
    internal static double GetExposure(ICamera basler)
    {
        FloatName exposureProperty = BaslerAPIUtils.IsNewerVersion(basler) ?
                                     PLCamera.ExposureTime :
                                     PLGigECamera.ExposureTimeAbs;

        // -1 means the parameter is missing or not readable, so callers must check for it before
        // using the result.
        if (!BaslerAPIUtils.ParameterExists(basler, exposureProperty))
            return -1;

        if (!basler.Parameters[exposureProperty].IsReadable)
        {
            Log.Error("Exposure is not readable.");
            return -1;
        }

        return basler.Parameters[exposureProperty].GetValue();
    }
    #endregion
    #endregion

    #region Gain
    /// <summary>
    /// Points BalanceRatioSelector at one colour so the next BalanceRatio read or write applies to
    /// that channel only. Any value other than Red, Green or Blue (such as All) writes nothing and
    /// leaves the selector where it was. A camera without the selector is skipped.
    /// </summary>
    private static void SelectGainChannel(ICamera basler, ColorChannel channel)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.BalanceRatioSelector))
            return;

        switch (channel)
        {
            case ColorChannel.Red:
                basler.Parameters[PLGigECamera.BalanceRatioSelector].SetValue(PLGigECamera.BalanceRatioSelector.Red);
                break;
            case ColorChannel.Green:
                basler.Parameters[PLGigECamera.BalanceRatioSelector].SetValue(PLGigECamera.BalanceRatioSelector.Green);
                break;
            case ColorChannel.Blue:
                basler.Parameters[PLGigECamera.BalanceRatioSelector].SetValue(PLGigECamera.BalanceRatioSelector.Blue);
                break;
        }
    }
    /// <summary>
    /// Sets the gain. See <see cref="PLCamera.Gain"/> or <see cref="PLGigECamera.GainAbs"/>
    /// </summary>
    /// <param name="gain">Gain</param>
    internal static void SetGain(ICamera basler, double gain)
    {
        // This uses the same naming split as exposure: Gain on newer cameras and GainAbs on older
        // GigE models.
        FloatName gainProperty = BaslerAPIUtils.IsNewerVersion(basler) ?
                                 PLCamera.Gain :
                                 PLGigECamera.GainAbs;

        // With ColorChannel.All, the selector is left untouched, as described for
        // SelectGainChannel.
        SelectGainChannel(basler, ColorChannel.All);

        if (!BaslerAPIUtils.ParameterExists(basler, gainProperty))
            return;

        double max = basler.Parameters[gainProperty].GetMaximum();
        double min = basler.Parameters[gainProperty].GetMinimum();

        // Values outside the camera's range are rejected and logged; the camera's gain stays
        // unchanged.
        if (gain > max || gain < min)
        {
            Log.Error(
                messageTemplate: "Gain to write is out of range. v: {Gain}, max: {Max}, min: {Min}",
                propertyValue0: gain,
                propertyValue1: max,
                propertyValue2: min);
            return;
        }

        if (!basler.Parameters[gainProperty].IsWritable)
        {
            Log.Error("Gain is not writable.");
            return;
        }

        basler.Parameters[gainProperty].SetValue(gain);
    }
    /// <summary>
    /// Gets the gain. See <see cref="PLCamera.Gain"/> or <see cref="PLGigECamera.GainAbs"/>
    /// <para/>
    /// Checks for readability, try to get gain from camera, and returns it.
    /// </summary>
    /// <returns>Gain</returns>
    internal static double GetGain(ICamera basler)
    {
        FloatName gainProperty = BaslerAPIUtils.IsNewerVersion(basler) ?
                                 PLCamera.Gain :
                                 PLGigECamera.GainAbs;

        // -1 means missing or not readable.
        if (!BaslerAPIUtils.ParameterExists(basler, gainProperty))
            return -1;

        if (!basler.Parameters[gainProperty].IsReadable)
        {
            Log.Error("Gain is not readable.");
            return -1;
        }

        return basler.Parameters[gainProperty].GetValue();
    }
    #endregion

    #region Gamma
    /// <summary>
    /// Sets the gamma. See <see cref="PLGigECamera.Gamma"/>.
    /// <para/>
    /// Enable gamma Value briefly:
    /// If <see cref="PLGigECamera.GammaEnable"/> exists, it is set to true.
    /// If <see cref="PLCamera.GammaSelector"/> exists, it is set to <see cref="PLCamera.GammaSelector.User"/>.
    /// Then tries to write <see cref="PLGigECamera.Gamma"/>.
    /// </summary>
    /// <param name="gamma">gamma value</param>
    internal static void SetGamma(ICamera basler, double gamma)
    {
        // Gamma is switched on first where the camera has an enable flag, because a written gamma
        // value would otherwise have no effect. If the flag exists but cannot be written, the
        // method stops before touching the selector or the value.
        if (BaslerAPIUtils.ParameterExists(basler, PLGigECamera.GammaEnable))
        {
            if (!basler.Parameters[PLGigECamera.GammaEnable].IsWritable)
            {
                Log.Error("Could not enable Gamma, not writable.");
                return;
            }

            basler.Parameters[PLGigECamera.GammaEnable].SetValue(true);
        }

        // Where a selector exists, it must be on User before the Gamma value can be written. The
        // method stops only when the selector is both read-only and not already on User, and the
        // selector is written only when it is not on User yet.
        if (BaslerAPIUtils.ParameterExists(basler, PLCamera.GammaSelector))
        {
            if (!basler.Parameters[PLCamera.GammaSelector].IsWritable
                && basler.Parameters[PLCamera.GammaSelector].GetValue() != PLCamera.GammaSelector.User)
            {
                Log.Error("Could not set Gamma selector to 'User', using default configuration.");
                return;
            }

            if (basler.Parameters[PLCamera.GammaSelector].GetValue() != PLCamera.GammaSelector.User)
                basler.Parameters[PLCamera.GammaSelector].SetValue(PLCamera.GammaSelector.User);
        }

        // Writability is checked before the limits are read, so a read-only Gamma logs once and
        // never queries its range.
        if (!basler.Parameters[PLGigECamera.Gamma].IsWritable)
        {
            Log.Error("Gamma is not writable.");
            return;
        }

        double max = basler.Parameters[PLGigECamera.Gamma].GetMaximum();
        double min = basler.Parameters[PLGigECamera.Gamma].GetMinimum();

        // An out-of-range gamma is logged and skipped. The enable flag and the selector set above
        // stay as they were written.
        if (gamma > max || gamma < min)
        {
            Log.Error(
                messageTemplate: "Gamma trying to set is out of range. v: {Gamma}, min: {Min}, max: {Max}",
                propertyValue0: gamma,
                propertyValue1: min,
                propertyValue2: max
            );
            return;
        }

        basler.Parameters[PLGigECamera.Gamma].SetValue(gamma);
    }
    /// <summary>
    /// Gets the gamma. See <see cref="PLGigECamera.Gamma"/>.
    /// </summary>
    /// <returns>gamma value</returns>
    internal static double GetGamma(ICamera basler)
    {
        // -1 means missing or not readable.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.Gamma))
            return -1;

        if (!basler.Parameters[PLGigECamera.Gamma].IsReadable)
        {
            Log.Error("Gamma is not readable");
            return -1;
        }

        return basler.Parameters[PLGigECamera.Gamma].GetValue();
    }
    #endregion

    #region Color Gain
    /// <summary>
    /// Sets the white-balance ratio of one colour channel. The channel is selected first, because
    /// the limits and the value read below belong to whichever channel is selected at that moment.
    /// </summary>
    internal static void SetColorGain(ICamera basler, ColorChannel channel, double value)
    {
        // This must run before the limits are read; otherwise the check would use the previous
        // channel's range.
        SelectGainChannel(basler, channel);

        // The ratio is BalanceRatio on newer cameras and BalanceRatioAbs on older GigE models.
        FloatName gainProperty = BaslerAPIUtils.IsNewerVersion(basler) ?
                                 PLCamera.BalanceRatio :
                                 PLGigECamera.BalanceRatioAbs;

        if (!BaslerAPIUtils.ParameterExists(basler, gainProperty))
            return;

        double max = basler.Parameters[gainProperty].GetMaximum();
        double min = basler.Parameters[gainProperty].GetMinimum();

        if (value > max || value < min)
        {
            Log.Error(
                "{Channel} gain to write is out of range. v: {Value}, max: {Max}, min: {Min}",
                channel,
                value,
                max,
                min
            );
            return;
        }

        if (!basler.Parameters[gainProperty].IsWritable)
        {
            Log.Error("{Channel} gain is not writable.", channel);
            return;
        }

        basler.Parameters[gainProperty].SetValue(value);
    }
    /// <summary>
    /// Gets the gain. See <see cref="PLCamera.BalanceRatio"/> or <see cref="PLGigECamera.BalanceRatioAbs"/>
    /// </summary>
    /// <returns>Gain</returns>
    internal static double GetColorGain(ICamera basler, ColorChannel channel)
    {
        // The channel is selected before reading, so the returned ratio belongs to channel. As a
        // side effect, the camera's selector is left on that channel.
        SelectGainChannel(basler, channel);

        FloatName gainProperty = BaslerAPIUtils.IsNewerVersion(basler) ?
                                 PLCamera.BalanceRatio :
                                 PLGigECamera.BalanceRatioAbs;

        // -1 means missing or not readable.
        if (!BaslerAPIUtils.ParameterExists(basler, gainProperty))
            return -1;

        if (!basler.Parameters[gainProperty].IsReadable)
        {
            Log.Error("{Channel} gain is not readable.", channel);
            return -1;
        }

        return basler.Parameters[gainProperty].GetValue();
    }
    #endregion

    #region Shutter Mode
    /// <summary>
    /// gets shutter mode. See <see cref="PLGigECamera.ShutterMode"/>.
    /// </summary>
    /// <returns>shutter mode<br/>default: <see cref="BaslerManager.Enums.ShutterMode.NotAvailable"/></returns>
    internal static BaslerManager.Enums.ShutterMode GetShutterMode(ICamera basler)
    {
        // A missing or unreadable parameter maps to NotAvailable rather than throwing.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.ShutterMode))
            return BaslerManager.Enums.ShutterMode.NotAvailable;

        if (!basler.Parameters[PLGigECamera.ShutterMode].IsReadable)
        {
            Log.Error("Shutter is not readable.");
            return BaslerManager.Enums.ShutterMode.NotAvailable;
        }

        // The symbolic value is lower-cased, so the match does not depend on the camera's
        // capitalisation. For example, "GlobalResetRelease" matches "globalresetrelease".
        string mode = basler.Parameters[PLGigECamera.ShutterMode].GetValue().ToLower();
        return mode switch
        {
            "global" => BaslerManager.Enums.ShutterMode.Global,
            "globalresetrelease" => BaslerManager.Enums.ShutterMode.GlobalResetRelease,
            "rolling" => BaslerManager.Enums.ShutterMode.Rolling,
            _ => ShutterNotAvailable(mode)
        };
    }
    /// <summary>
    /// Logs a camera value this enum has no member for and maps it to NotAvailable.
    /// </summary>
    static BaslerManager.Enums.ShutterMode ShutterNotAvailable(string mode)
    {
        Log.Error("Shutter Mode '{Mode}' not defined.", mode);
        return BaslerManager.Enums.ShutterMode.NotAvailable;
    }
    /// <summary>
    /// Sets shutter mode. See <see cref="PLGigECamera.ShutterMode"/>.
    /// </summary>
    /// <param name="shutterMode">shutter mode</param>
    internal static void SetShutterMode(ICamera basler, BaslerManager.Enums.ShutterMode shutterMode)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.ShutterMode))
            return;

        if (!basler.Parameters[PLGigECamera.ShutterMode].IsWritable)
        {
            Log.Error("Shutter is not writable.");
            return;
        }

        switch (shutterMode)
        {
            case BaslerManager.Enums.ShutterMode.Global:
                // Each enumeration entry has its own writability. A camera can list ShutterMode as
                // writable while not offering a particular mode, so the entry is checked before it
                // is set.
                if (!basler.Parameters[PLGigECamera.ShutterMode.Global].IsWritable)
                {
                    Log.Error("Shutter mode 'Global' is not writable.");
                    return;
                }
                basler.Parameters[PLGigECamera.ShutterMode].SetValue(PLGigECamera.ShutterMode.Global);
                break;
            case BaslerManager.Enums.ShutterMode.GlobalResetRelease:
                if (!basler.Parameters[PLGigECamera.ShutterMode.GlobalResetRelease].IsWritable)
                {
                    Log.Error("Shutter mode 'GlobalResetRelease' is not writable.");
                    return;
                }
                basler.Parameters[PLGigECamera.ShutterMode].SetValue(PLGigECamera.ShutterMode.GlobalResetRelease);
                break;
            case BaslerManager.Enums.ShutterMode.Rolling:
                if (!basler.Parameters[PLGigECamera.ShutterMode.Rolling].IsWritable)
                {
                    Log.Error("Shutter mode 'Rolling' is not writable.");
                    return;
                }
                basler.Parameters[PLGigECamera.ShutterMode].SetValue(PLGigECamera.ShutterMode.Rolling);
                break;
            // NotAvailable and any other value land here: they are logged, and the camera is left
            // unchanged.
            default:
                Log.Error("Shutter mode {ShutterMode} undefined.", shutterMode);
                break;
        }
    }
    #endregion

    #region Temperature
    /// <summary>
    /// gets the temperature state. See <see cref="PLGigECamera.TemperatureState"/>.
    /// </summary>
    /// <returns>temperature state<br/>default: <see cref="BaslerManager.Enums.TemperatureState.NotAvailable"/></returns>
    internal static BaslerManager.Enums.TemperatureState GetTemperatureState(ICamera basler)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.TemperatureState))
            return BaslerManager.Enums.TemperatureState.NotAvailable;

        if (!basler.Parameters[PLGigECamera.TemperatureState].IsReadable)
        {
            Log.Error("Temperature state is not readable.");
            return BaslerManager.Enums.TemperatureState.NotAvailable;
        }

        // The value is lower-cased before matching, the same as for shutter mode; unknown states
        // are logged and returned as NotAvailable.
        var mode = basler.Parameters[PLGigECamera.TemperatureState].GetValue().ToLower();
        return mode switch
        {
            "ok" => BaslerManager.Enums.TemperatureState.Ok,
            "error" => BaslerManager.Enums.TemperatureState.Error,
            "critical" => BaslerManager.Enums.TemperatureState.Critical,
            _ => TemperatureStateNotAvailable(mode)
        };
    }
    /// <summary>
    /// Logs a camera state this enum has no member for and maps it to NotAvailable.
    /// </summary>
    static BaslerManager.Enums.TemperatureState TemperatureStateNotAvailable(string mode)
    {
        Log.Error("Temperature State '{Mode}' not available.", mode);
        return BaslerManager.Enums.TemperatureState.NotAvailable;
    }
    /// <summary>
    /// Gets the temperature. See <see cref="PLGigECamera.TemperatureAbs"/>.
    /// </summary>
    /// <returns>temperature</returns>
    internal static double GetTemperature(ICamera basler)
    {
        // -1 means missing or not readable.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.TemperatureAbs))
            return -1;

        if (!basler.Parameters[PLGigECamera.TemperatureAbs].IsReadable)
        {
            Log.Error("Temperature is not readable.");
            return -1;
        }

        // The selector is pointed at the Coreboard sensor before reading, so the returned
        // temperature always comes from that sensor. This happens after the readability check on
        // TemperatureAbs.
        basler.Parameters[PLGigECamera.TemperatureSelector].SetValue(PLGigECamera.TemperatureSelector.Coreboard);
        return basler.Parameters[PLGigECamera.TemperatureAbs].GetValue();
    }
    #endregion

    #region Acquisition and AOI

    /// <summary>
    /// Sets <see cref="PLGigECamera.AcquisitionMode"/>.
    /// </summary>
    /// <param name="mode">acquisition mode</param>
    internal static void SetAcquisitionMode(ICamera basler, AcquisitionMode mode)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.AcquisitionMode))
            return;

        if (!basler.Parameters[PLGigECamera.AcquisitionMode].IsWritable)
        {
            Log.Error("Acquisition mode is not writable.");
            return;
        }

        // Only the three known modes are written; any other value is logged and the camera keeps
        // its current mode.
        switch (mode)
        {
            case AcquisitionMode.Continuous:
                basler.Parameters[PLGigECamera.AcquisitionMode].SetValue(PLGigECamera.AcquisitionMode.Continuous);
                break;
            case AcquisitionMode.SingleFrame:
                basler.Parameters[PLGigECamera.AcquisitionMode].SetValue(PLGigECamera.AcquisitionMode.SingleFrame);
                break;
            case AcquisitionMode.MultiFrame:
                basler.Parameters[PLGigECamera.AcquisitionMode].SetValue(PLGigECamera.AcquisitionMode.MultiFrame);
                break;
            default:
                Log.Error("Invalid acquisition mode {Mode}.", mode);
                break;
        }
    }
    /// <summary>
    /// Gets the acquisition mode See <see cref="PLGigECamera.AcquisitionMode"/>.
    /// </summary>
    /// <returns>acquisition mode</returns>
    internal static AcquisitionMode GetAcquisitionMode(ICamera basler)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.AcquisitionMode))
            return AcquisitionMode.NotAvailable;

        if (!basler.Parameters[PLGigECamera.AcquisitionMode].IsReadable)
        {
            Log.Error("Acquisition mode is not readable.");
            return AcquisitionMode.NotAvailable;
        }

        // The value is lower-cased before matching, so "SingleFrame" from the camera matches
        // "singleframe".
        string mode = basler.Parameters[PLGigECamera.AcquisitionMode].GetValue().ToLower();
        return mode switch
        {
            "continuous" => AcquisitionMode.Continuous,
            "singleframe" => AcquisitionMode.SingleFrame,
            "multiframe" => AcquisitionMode.MultiFrame,
            _ => AcquisitionModeNotAvailable(mode),
        };
    }
    /// <summary>
    /// Logs a camera value this enum has no member for and maps it to NotAvailable.
    /// </summary>
    static AcquisitionMode AcquisitionModeNotAvailable(string mode)
    {
        Log.Error("Invalid Acquisition Mode received: {Mode}", mode);
        return AcquisitionMode.NotAvailable;
    }
    /// <summary>
    /// Sets <see cref="PLGigECamera.PixelFormat"/>.
    /// </summary>
    /// <param name="pixelType">pixel type</param>
    internal static void SetPixelFormat(ICamera basler, BaslerPixelType pixelType)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.PixelFormat))
            return;

        if (!basler.Parameters[PLGigECamera.PixelFormat].IsWritable)
        {
            Log.Error("Pixel Format is not writable.");
            return;
        }

        // The enum member's name is sent as the camera's symbolic pixel-format name, so member
        // names must match the camera's entry names exactly.
        var pFormat = Enum.GetName(typeof(BaslerPixelType), pixelType);
        // TrySetValue reports an unsupported format by returning false, so an unsupported format
        // is logged here rather than raised as an exception.
        if (!basler.Parameters[PLGigECamera.PixelFormat].TrySetValue(pFormat))
        {
            Log.Error("Pixel format '{PixelType}' is not supported.", pixelType);
            return;
        }
    }
    /// <summary>
    /// Sets <see cref="PLGigECamera.AcquisitionFrameRateAbs"/>.
    /// </summary>
    /// <param name="framerate">framerate</param>
    internal static void SetAcquisitionFramerate(ICamera basler, double framerate)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.AcquisitionFrameRateAbs))
            return;

        if (!basler.Parameters[PLGigECamera.AcquisitionFrameRateAbs].IsWritable)
        {
            Log.Error("Acquisition Frame Rate is not writable.");
            return;
        }

        // No range check is made here; the value goes straight to the parameter, and the pylon
        // parameter decides what happens when it is out of range.
        basler.Parameters[PLGigECamera.AcquisitionFrameRateAbs].SetValue(framerate);
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.AcquisitionFrameRateAbs"/>.
    /// </summary>
    /// <returns>framerate</returns>
    internal static double GetAcquisitionFramerate(ICamera basler)
    {
        // -1 means missing or not readable.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.AcquisitionFrameRateAbs))
            return -1;

        if (!basler.Parameters[PLGigECamera.AcquisitionFrameRateAbs].IsReadable)
        {
            Log.Error("Acquisition Frame Rate is not readable.");
            return -1;
        }

        return basler.Parameters[PLGigECamera.AcquisitionFrameRateAbs].GetValue();
    }
    /// <summary>
    /// Sets <see cref="PLGigECamera.BinningHorizontal"/>.
    /// </summary>
    /// <param name="binning">horizontal binning value</param>
    internal static void SetBinningX(ICamera basler, int binning)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.BinningHorizontal))
            return;

        if (!basler.Parameters[PLGigECamera.BinningHorizontal].IsWritable)
        {
            Log.Error("Binning X is not writable.");
            return;
        }

        // No range or increment check is made here; the value goes straight to the parameter.
        basler.Parameters[PLGigECamera.BinningHorizontal].SetValue(binning);
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.BinningHorizontal"/>.
    /// </summary>
    /// <returns>horizontal binning value</returns>
    internal static int GetBinningX(ICamera basler)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.BinningHorizontal))
            return -1;

        if (!basler.Parameters[PLGigECamera.BinningHorizontal].IsReadable)
        {
            Log.Error("Binning X is not readable.");
            return -1;
        }

        // The integer parameter's long value is narrowed to int.
        return (int)basler.Parameters[PLGigECamera.BinningHorizontal].GetValue();
    }
    /// <summary>
    /// Sets <see cref="PLGigECamera.BinningVertical"/>.
    /// </summary>
    /// <param name="binning">vertical binning value</param>
    internal static void SetBinningY(ICamera basler, int binning)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.BinningVertical))
            return;

        if (!basler.Parameters[PLGigECamera.BinningVertical].IsWritable)
        {
            Log.Error("Binning Y is not writable.");
            return;
        }

        // No range or increment check is made here; the value goes straight to the parameter.
        basler.Parameters[PLGigECamera.BinningVertical].SetValue(binning);
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.BinningVertical"/>.
    /// </summary>
    /// <returns>vertical binning value</returns>
    internal static int GetBinningY(ICamera basler)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.BinningVertical))
            return -1;

        if (!basler.Parameters[PLGigECamera.BinningVertical].IsReadable)
        {
            Log.Error("Binning Y is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLGigECamera.BinningVertical].GetValue();
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.Width"/> maximum value 
    /// </summary>
    /// <returns>maximum width</returns>
    /// <para>If not available or not readable, returns -1</para>
    internal static int GetMaxWidth(ICamera basler)
    {
        // This is the current maximum of Width as the camera reports it, not WidthMax. It is the
        // bound used by the image-region checks below.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.Width))
            return -1;

        if (!basler.Parameters[PLGigECamera.Width].IsReadable)
        {
            Log.Error("Width Max is not readable.");
            return -1;
        }

        // -1 means missing or not readable.
        return (int)basler.Parameters[PLGigECamera.Width].GetMaximum();
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.Height"/> maximum value 
    /// </summary>
    /// <returns>maximum height</returns>
    /// <para>If not available or not readable, returns -1</para>
    internal static int GetMaxHeight(ICamera basler)
    {
        // This is the current maximum of Height as the camera reports it, not HeightMax.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.Height))
            return -1;

        if (!basler.Parameters[PLGigECamera.Height].IsReadable)
        {
            Log.Error("Height Max is not readable.");
            return -1;
        }

        // -1 means missing or not readable.
        return (int)basler.Parameters[PLGigECamera.Height].GetMaximum();
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.Width"/> increment value 
    /// <para>If exception, returns -1</para>
    /// </summary>
    /// <param name="width">width</param>
    /// <returns>valid width</returns>
    private static int GetWidthWithinLimits(ICamera basler, int width)
        => BaslerAPIUtils.GetParameterWithinLimits(basler, width, PLGigECamera.Width);
    /// <summary>
    /// Gets <see cref="PLGigECamera.Height"/> increment value 
    /// </summary>
    /// <param name="height">height</param>
    /// <returns>valid height</returns>
    /// <para>If exception, returns -1</para>
    private static int GetHeightWithinLimits(ICamera basler, int height)
        => BaslerAPIUtils.GetParameterWithinLimits(basler, height, PLGigECamera.Height);
    /// <summary>
    /// Gets <see cref="PLGigECamera.OffsetX"/> increment value 
    /// </summary>
    /// <param name="offset">offsetX</param>
    /// <returns>valid OffsetX</returns>
    /// <para>If exception, returns -1</para>
    private static int GetOffsetXWithinLimits(ICamera basler, int offset)
        => BaslerAPIUtils.GetParameterWithinLimits(basler, offset, PLGigECamera.OffsetX);
    /// <summary>
    /// Gets <see cref="PLGigECamera.OffsetY"/> increment value 
    /// </summary>
    /// <param name="offset">offsetY</param>
    /// <returns>valid OffsetY</returns>
    /// <para>If exception, returns -1</para>
    private static int GetOffsetYWithinLimits(ICamera basler, int offset)
        => BaslerAPIUtils.GetParameterWithinLimits(basler, offset, PLGigECamera.OffsetY);
    /// <summary>
    /// Gets <see cref="PLGigECamera.Width"/>.
    /// </summary>
    /// <returns>AOI width</returns>
    /// <para>if not available or not readable returns -1</para>
    internal static int GetAOIWidth(ICamera basler)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.Width))
            return -1;

        if (!basler.Parameters[PLGigECamera.Width].IsReadable)
        {
            Log.Error("AOI Width is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLGigECamera.Width].GetValue();
    }
    /// <param name="width">Nullable AOI width. <br/>May be null</param>
    /// <para>If <paramref name="width"/> is null, it will set to maximum width</para>
    /// <para>If <paramref name="width"/> IS NOT null, it will check whether OffsetX + width exceeds MaxWidth. Else writes <see cref="PLGigECamera.Width"/>.
    /// </para>
    internal static void SetAOIWidth(ICamera basler, int? width)
    {
        // Writability is checked before the maximum is read, so a read-only width never reaches
        // the range checks.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.Width))
            return;

        if (!basler.Parameters[PLGigECamera.Width].IsWritable)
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

        // A null width means the full width: the maximum is written without checking the current
        // offset.
        if (!width.HasValue)
        {
            basler.Parameters[PLGigECamera.Width].SetValue(maxWidth);
            return;
        }

        try
        {
            // This brings the requested width within the camera's limits; a failure is logged and
            // nothing is written.
            width = GetWidthWithinLimits(basler, width.Value);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not get Width Within Limits");
            return;
        }

        // A missing or unreadable offset reads as 0, so here it counts as no offset.
        var offsetX = GetAOIOffsetX(basler);
        // The region must end inside WidthMax. The maximum of Width already leaves out the current
        // offset: for example, with WidthMax 1920 and offsetX 200, maxWidth is 1720, and a width
        // of 1800 is brought down to 1720 above.
        if (width > maxWidth)
        {
            Log.Warning("Cannot set width to {Width} with offsetX {Offset}, exceeds max width {MaxWidth}. OffsetX + Width > MaxWidth", width, offsetX, maxWidth);
            return;
        }

        basler.Parameters[PLGigECamera.Width].SetValue(width.Value);
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.Height"/>.
    /// </summary>
    /// <returns>AOI height</returns>
    /// <para>if not available or not readable returns -1</para>
    internal static int GetAOIHeight(ICamera basler)
    {
        // -1 means missing or not readable.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.Height))
            return -1;

        if (!basler.Parameters[PLGigECamera.Height].IsReadable)
        {
            Log.Error("AOI Height is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLGigECamera.Height].GetValue();
    }
    /// <param name="height">Nullable AOI height. <br/>May be null</param>
    /// <para>If <paramref name="height"/> is null, it will set to maximum height</para>
    /// <para>If <paramref name="height"/> IS NOT null, it will check whether OffsetY + height exceeds MaxHeight. Else writes <see cref="PLGigECamera.Height"/>.
    /// </para>
    internal static void SetAOIHeight(ICamera basler, int? height)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.Height))
            return;

        if (!basler.Parameters[PLGigECamera.Height].IsWritable)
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

        // A null height means the full height: the maximum is written without checking the current
        // offset.
        if (!height.HasValue)
        {
            basler.Parameters[PLGigECamera.Height].SetValue(maxHeight);
            return;
        }

        try
        {
            // This brings the requested height within the camera's limits; a failure is logged and
            // nothing is written.
            height = GetHeightWithinLimits(basler, height.Value);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not get Height Within Limits");
            return;
        }

        var offsetY = GetAOIOffsetY(basler);
        // The region must end inside HeightMax. For example, with HeightMax 1200 and offsetY 100,
        // maxHeight is 1100, and a height of 1150 is brought down to 1100 above.
        if (height > maxHeight)
        {
            Log.Warning("Cannot set height to {Height} with offsetY {Offset}, exceeds max height {HeightMax}. OffsetY + Height > MaxHeight", height, offsetY, maxHeight);
            return;
        }

        basler.Parameters[PLGigECamera.Height].SetValue(height.Value);
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.OffsetX"/>.
    /// </summary>
    /// <returns>AOI offsetX</returns>
    /// <para>if not available or not readable returns 0</para>
    internal static int GetAOIOffsetX(ICamera basler)
    {
        // This returns 0 rather than -1 when unavailable, so callers can add it directly to a
        // width without a sentinel check.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.OffsetX))
            return 0;

        if (!basler.Parameters[PLGigECamera.OffsetX].IsReadable)
        {
            Log.Error("AOI Offset X is not readable.");
            return 0;
        }

        return (int)basler.Parameters[PLGigECamera.OffsetX].GetValue();
    }
    /// <param name="offsetX">Nullable AOI Offset X. <br/>May be null</param>
    /// <para>If <paramref name="offsetX"/> is null, it will set to 0</para>
    /// <para>If <paramref name="offsetX"/> IS NOT null, it will check whether <paramref name="offsetX"/> + width exceeds MaxWidth. Else writes <see cref="PLGigECamera.OffsetX"/>.
    /// </para>
    internal static void SetAOIOffsetX(ICamera basler, int? offsetX)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.OffsetX))
            return;

        if (!basler.Parameters[PLGigECamera.OffsetX].IsWritable)
        {
            Log.Error("AOI Offset X is not writable.");
            return;
        }

        // A null offset resets it to 0 directly, with no limit or width check, since the current
        // width already fits within the maximum from an offset of 0.
        if (!offsetX.HasValue)
        {
            basler.Parameters[PLGigECamera.OffsetX].SetValue(0);
            return;
        }

        try
        {
            // This brings the requested offset within the camera's limits; a failure is logged and
            // nothing is written.
            offsetX = GetOffsetXWithinLimits(basler, offsetX.Value);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not get Offset X Within Limits");
            return;
        }

        // WidthMax and the current width are both needed here, because the new offset has to fit
        // alongside the width that is already set. The maximum of Width already leaves out the
        // current offset, so it is not the bound for a new one.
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

        // For example, with maxWidth 1920 and width 1600, an offset of 400 gives 2000 > 1920 and
        // is refused.
        if (offsetX + width > maxWidth)
        {
            Log.Warning("Cannot set width to {Width} with offsetX {Offset}, exceeds max width {MaxWidth}. OffsetX + Width > MaxWidth", width, offsetX, maxWidth);
            return;
        }

        basler.Parameters[PLGigECamera.OffsetX].SetValue(offsetX.Value);
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.OffsetY"/>.
    /// </summary>
    /// <returns>AOI offsetY</returns>
    /// <para>if not available or not readable returns 0</para>
    internal static int GetAOIOffsetY(ICamera basler)
    {
        // This returns 0 rather than -1 when unavailable, for the same reason as GetAOIOffsetX.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.OffsetY))
            return 0;

        if (!basler.Parameters[PLGigECamera.OffsetY].IsReadable)
        {
            Log.Error("AOI Offset Y is not readable.");
            return 0;
        }

        return (int)basler.Parameters[PLGigECamera.OffsetY].GetValue();
    }
    /// <param name="offsetY">Nullable AOI Offset Y. <br/>May be null</param>
    /// <para>If <paramref name="offsetY"/> is null, it will set to 0</para>
    /// <para>If <paramref name="offsetY"/> IS NOT null, it will check whether <paramref name="offsetY"/> + height exceeds MaxHeight. Else writes <see cref="PLGigECamera.OffsetY"/>.
    /// </para>
    internal static void SetAOIOffsetY(ICamera basler, int? offsetY)
    {
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.OffsetY))
            return;

        if (!basler.Parameters[PLGigECamera.OffsetY].IsWritable)
        {
            Log.Error("AOI Offset Y is not writable.");
            return;
        }

        // A null offset resets it to 0 directly, with no limit or height check.
        if (!offsetY.HasValue)
        {
            basler.Parameters[PLGigECamera.OffsetY].SetValue(0);
            return;
        }

        try
        {
            // This brings the requested offset within the camera's limits; a failure is logged and
            // nothing is written.
            offsetY = GetOffsetYWithinLimits(basler, offsetY.Value);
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

        // For example, with maxHeight 1200 and height 1000, an offset of 300 gives 1300 > 1200 and
        // is refused.
        if (offsetY + height > maxHeight)
        {
            Log.Warning("Cannot set height to {Height} with offsetY {Offset}, exceeds max height {MaxHeight}. OffsetY + Height > MaxHeight", height, offsetY, maxHeight);
            return;
        }

        basler.Parameters[PLGigECamera.OffsetY].SetValue(offsetY.Value);
    }

    /// <summary>
    /// Gets <see cref="PLGigECamera.HeightMax"/>.
    /// </summary>
    /// <returns>Max height</returns>
    /// <para>If not available or not readable, returns -1</para>
    internal static int GetMaxSensorHeight(ICamera basler)
    {
        // This reads the HeightMax parameter's value, not the current maximum of Height used by
        // the image-region checks.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.HeightMax))
            return -1;

        if (!basler.Parameters[PLGigECamera.HeightMax].IsReadable)
        {
            Log.Error("Height Sensor Max is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLGigECamera.HeightMax].GetValue();
    }
    /// <summary>
    /// Gets <see cref="PLGigECamera.WidthMax"/>.
    /// </summary>
    /// <returns>Max Width</returns>
    /// <para>If not available or not readable, returns -1</para>
    internal static int GetMaxSensorWidth(ICamera basler)
    {
        // This reads the WidthMax parameter's value, not the current maximum of Width used by the
        // image-region checks.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.WidthMax))
            return -1;

        if (!basler.Parameters[PLGigECamera.WidthMax].IsReadable)
        {
            Log.Error("Width Sensor Max is not readable.");
            return -1;
        }

        return (int)basler.Parameters[PLGigECamera.WidthMax].GetValue();
    }

    /// <summary>
    /// <para>Returns <see cref="System.Drawing.Size.Empty"/> if any param not readable</para>
    /// Gets camera sensor sizes. See <see cref="PLGigECamera.WidthMax"/> and <see cref="PLGigECamera.HeightMax"/>.
    /// </summary>
    /// <returns>max sensor size</returns>
    internal static Size GetMaxSensorSize(ICamera basler)
    {
        var height = GetMaxSensorHeight(basler);
        var width = GetMaxSensorWidth(basler);
        // Either dimension being unavailable yields Size.Empty, never a half-filled size.
        return width == -1 || height == -1 ? Size.Empty : new Size(width, height);
    }
    #endregion

    #region White Balance
    /// <summary>
    /// Sets <see cref="PLGigECamera.BalanceWhiteAuto"/> to Off, Once or Continuous depending on <paramref name="whiteBalance"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception> 
    internal static void SetBalanceWhiteAuto(ICamera basler, Camera.BalanceWhiteAuto whiteBalance)
    {
        // Unlike most setters here, a missing parameter is logged, as a warning.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.BalanceWhiteAuto))
        {
            Log.Warning("Balance White Auto does not exists in GigE Camera");
            return;
        }

        if (!basler.Parameters[PLGigECamera.BalanceWhiteAuto].IsWritable)
        {
            Log.Warning("Could not write Balance White Auto in GigE Camera");
            return;
        }

        // Unlike the other setters, an unknown value throws instead of being logged, so callers
        // must handle InvalidOperationException.
        switch (whiteBalance)
        {
            case Camera.BalanceWhiteAuto.Off:
                basler.Parameters[PLGigECamera.BalanceWhiteAuto].SetValue(PLGigECamera.BalanceWhiteAuto.Off);
                break;
            case Camera.BalanceWhiteAuto.Once:
                basler.Parameters[PLGigECamera.BalanceWhiteAuto].SetValue(PLGigECamera.BalanceWhiteAuto.Once);
                break;
            case Camera.BalanceWhiteAuto.Continuous:
                basler.Parameters[PLGigECamera.BalanceWhiteAuto].SetValue(PLGigECamera.BalanceWhiteAuto.Continuous);
                break;
            default:
                throw new InvalidOperationException($"Invalid White Balance Value: {whiteBalance}");
        }

        // This is reached only after one of the three modes has been written.
        Log.Debug("Balance White Auto set to '{Value}'", whiteBalance.ToString());
    }

    /// <summary>
    /// Gets <see cref="PLGigECamera.BalanceWhiteAuto"/>.
    /// </summary>
    internal static Camera.BalanceWhiteAuto GetBalanceWhiteAuto(ICamera basler)
    {
        // Missing or unreadable maps to NotAvailable, with no log entry.
        if (!BaslerAPIUtils.ParameterExists(basler, PLGigECamera.BalanceWhiteAuto))
            return Camera.BalanceWhiteAuto.NotAvailable;

        if (!basler.Parameters[PLGigECamera.BalanceWhiteAuto].IsReadable)
            return Camera.BalanceWhiteAuto.NotAvailable;

        // The value is lower-cased before matching, the same as for the other enumeration getters.
        string mode = basler.Parameters[PLGigECamera.BalanceWhiteAuto].GetValue().ToLower();
        return mode switch
        {
            "off" => Camera.BalanceWhiteAuto.Off,
            "once" => Camera.BalanceWhiteAuto.Once,
            "continuous" => Camera.BalanceWhiteAuto.Continuous,
            _ => WhiteBalanceNotAvailable(mode)
        };
    }

    /// <summary>
    /// Logs a camera value this enum has no member for and maps it to NotAvailable.
    /// </summary>
    static Camera.BalanceWhiteAuto WhiteBalanceNotAvailable(string mode)
    {
        Log.Error("White Balance Auto '{Mode}' not defined.", mode);
        return Camera.BalanceWhiteAuto.NotAvailable;
    }
    #endregion

}
