using System;
using Basler.Pylon;
using Serilog;

namespace BaslerManager.Helpers;

internal static class BaslerAPIUtils
{
    private static readonly Version sfnc2_0_0 = new(2, 0, 0);
    /// <summary>
    /// True for devices reporting SFNC 2.0.0 or later. Parameter names differ between the two
    /// generations of the standard.
    /// </summary>
    internal static bool IsNewerVersion(this ICamera basler) => basler.GetSfncVersion() >= sfnc2_0_0;

    /// <summary>
    /// Verify if a specified camera parameter is available in the device
    /// </summary>
    /// <param name="basler">Basler device.</param>
    /// <param name="parameter">Monitored parameter.</param>
    /// <returns>Parameter existence status.</returns>
    internal static bool ParameterExists(this ICamera basler, IntegerName parameter)
    {
        // Logs an error when the parameter is missing, so callers need not log it again.
        var exists = basler.Parameters.Contains(parameter);
        if (!exists) ParameterNotFound(parameter);
        return exists;
    }

    /// <summary>
    /// Verify if a specified camera parameter is available in the device
    /// </summary>
    /// <param name="basler">Basler device.</param>
    /// <param name="parameter">Monitored parameter.</param>
    /// <returns>Parameter existence status.</returns>
    internal static bool ParameterExists(this ICamera basler, EnumName parameter)
    {
        var exists = basler.Parameters.Contains(parameter);
        if (!exists) ParameterNotFound(parameter);
        return exists;
    }

    internal static bool ParameterExists(this ICamera basler, FloatName parameter)
    {
        var exists = basler.Parameters.Contains(parameter);
        if (!exists) ParameterNotFound(parameter);
        return exists;
    }

    internal static bool ParameterExists(this ICamera basler, BooleanName parameter)
    {
        var exists = basler.Parameters.Contains(parameter);
        if (!exists) ParameterNotFound(parameter);
        return exists;
    }

    private static void ParameterNotFound(IntegerName parameter) => Log.Error("Parameter {Parameter} not found or not available in this device.", parameter.Name);

    private static void ParameterNotFound(EnumName parameter) => Log.Error("Parameter {Parameter} not found or not available in this device.", parameter.Name);

    private static void ParameterNotFound(FloatName parameter) => Log.Error("Parameter {Parameter} not found or not available in this device.", parameter.Name);
    private static void ParameterNotFound(BooleanName parameter) => Log.Error("Parameter {Parameter} not found or not available in this device.", parameter.Name);

    /// <summary>
    /// Ensures the provided value lies within the range between the supported minimum and maximum
    /// following the increment rules defined by the camera device.
    /// </summary>
    /// <param name="basler">Connected Basler camera.</param>
    /// <param name="value">Value in Integer format.</param>
    /// <param name="parameter">Device parameter that will be evaluated.</param>
    /// <returns>Adjusted value if required.</returns>
    internal static int GetParameterWithinLimits(this ICamera basler, int value, IntegerName parameter)
    {
        if (!ParameterExists(basler, parameter))
        {
            throw new InvalidOperationException($"Parameter {parameter.Name} not found or not available in this device.");
        }

        if (!basler.Parameters[parameter].IsReadable)
        {
            Log.Error("{ParamName} is not readable.", parameter.Name);
            throw new InvalidOperationException($"{parameter.Name} is not readable.");
        }

        // These casts truncate if the device reports a range larger than an int can hold.
        var max = (int)basler.Parameters[parameter].GetMaximum();
        var min = (int)basler.Parameters[parameter].GetMinimum();
        var inc = (int)basler.Parameters[parameter].GetIncrement();

        if (value < min || value > max)
        {
            value = Math.Clamp(value, min, max);
        }

        // The modulo is taken on value minus min, so the result lies on the device's grid even
        // when min is not a multiple of inc. An increment of zero would throw here.
        var mod = (value - min) % inc;
        if (mod != 0)
        {
            // move on to the nearest step up or down; down when the step up would pass max
            if (basler.Parameters[parameter].GetValue() > value || value + inc - mod > max)
            {
                value -= mod;
            }
            else
            {
                value += inc - mod;
            }
        }

        return value;
    }
}
