/*
 * Wraps a Basler Pylon ICamera in static operations for exposure, gain, color gain, gamma,
 * binning, area of interest, pixel format, flipping, shutter, temperature, white balance and image
 * capture. Almost every operation first runs ValidateCamera, then reads the camera's device-type
 * string to choose between BaslerUSB and BaslerGigE, and forwards the call to the matching helper.
 * A few operations act directly on camera parameters instead: setting the shutter mode, reading
 * the pixel format, the ReverseX and ReverseY flips, and live capture. Capture and CaptureBitmap
 * switch the camera to SingleFrame and grab one image, while StartLiveCapture switches to
 * Continuous and StopLiveCapture switches back. On USB cameras, SetPixelFormat can rewrite the
 * color-filter letters in the chosen format name so they match the current flip state.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using BaslerManager.Enums;
using BaslerManager.Models;
using Basler.Pylon;
using IDEA.Vision.Camera;
using Serilog;


namespace BaslerManager.Controller;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'BaslerAPI' is unsupported on: 'ios', 'maccatalyst', 'tvos'

[SupportedOSPlatform("Windows")]
internal static class BaslerAPI
{
    /// <summary>
    /// Bytes per pixel in the converted image, and the factor used to compute the tightly packed
    /// stride in GetBitmapFromGrabResult.
    /// </summary>
    private const int _outputNumOfChannels = 3; //BGR
    /// <summary>
    /// Format26bppRgb and BGR8packed both store each pixel as blue, green, red bytes in memory, so
    /// converted data can be copied into the bitmap without swapping channels.
    /// </summary>
    private const PixelType _outputPixelType = PixelType.BGR8packed;
    private const PixelFormat _bitmapOutputPixelFormat = PixelFormat.Format24bppRgb; //BGR
    /// <summary>
    /// The four two-letter color-filter orders that GetValidColorAlignmentString picks from, one
    /// for each combination of X and Y flip; RG is treated as the order of an unflipped image.
    /// </summary>
    private const string _noFlipFilterAlignment = "RG";
    private const string _flipInYFilterAlignment = "GB";
    private const string _flipInXFilterAlignment = "GR";
    private const string _flipInXandYFilterAlignment = "BG";  

    /// <summary>
    /// Runs at the top of nearly every camera operation, checking null first, then open, then
    /// connected, and throwing InvalidOperationException at the first check that fails. The name,
    /// serial and device-type getters skip it, so they only need a non-null camera.
    /// </summary>
    private static void ValidateCamera(ICamera? basler)
    {
        if (basler is null)
        {
            throw new InvalidOperationException("Basler device has not been initialized, invalid handle to the device.");
        }

        if (!basler.IsOpen)
        {
            throw new InvalidOperationException("Basler has not been opened.");
        }

        if (!basler.IsConnected)
        {
            throw new InvalidOperationException("Basler is not connected.");
        }
    }

    /// <summary>
    /// Lowercases the Pylon device-type string and matches substrings, checking "usb" before
    /// "gige", so a string containing both is treated as USB. For example "BaslerUsb" becomes
    /// "baslerusb" and maps to USB. Anything else gives Undefined, which makes every dispatching
    /// caller throw.
    /// </summary>
    private static BaseDeviceType GetDeviceType(ICamera basler)
    {
        var baslerType = GetBaslerDeviceType(basler).ToLower();

        return baslerType switch
        {
            _ when baslerType.Contains("usb") => BaseDeviceType.USB,
            _ when baslerType.Contains("gige") => BaseDeviceType.GigE,
            _ => BaseDeviceType.Undefined
        };
    }

    /// <summary>
    /// Reads straight from CameraInfo after a null check only, so this works on a camera that has
    /// not been opened.
    /// </summary>
    internal static string GetName(ICamera basler)
    {
        ArgumentNullException.ThrowIfNull(basler);

        return basler.CameraInfo[CameraInfoKey.FriendlyName];
    }

    internal static string GetSerialNumber(ICamera basler)
    {
        ArgumentNullException.ThrowIfNull(basler);

        return basler.CameraInfo[CameraInfoKey.SerialNumber];
    }

    internal static string GetBaslerDeviceType(ICamera basler)
    {
        ArgumentNullException.ThrowIfNull(basler);

        return basler.CameraInfo[CameraInfoKey.DeviceType];
    }

    /// <summary>
    /// Shows the dispatch pattern used throughout the class: validate, resolve the device type,
    /// forward to the USB or GigE helper, and throw InvalidOperationException for an Undefined
    /// type. Value ranges and rounding are left to the helpers.
    /// </summary>
    internal static void SetGain(ICamera basler, double gain)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetGain(basler, gain);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetGain(basler, gain);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    internal static double GetGain(ICamera basler)
    {
        ValidateCamera(basler);

        var gain = GetDeviceType(basler) switch
        {
            BaseDeviceType.USB => BaslerUSB.GetGain(basler),
            BaseDeviceType.GigE => BaslerGigE.GetGain(basler),
            _ => throw new InvalidOperationException("Device type not defined")
        };

        return gain;
    }

    internal static Size GetMaxSensorSize(ICamera basler)
    {
        ValidateCamera(basler);

        var size = GetDeviceType(basler) switch
        {
            BaseDeviceType.USB => BaslerUSB.GetMaxSensorSize(basler),
            BaseDeviceType.GigE => BaslerGigE.GetMaxSensorSize(basler),
            _ => throw new InvalidOperationException("Device type not defined")
        };

        return size;
    }

    private static void SetColorGain(ICamera basler, ColorChannel channel, double gain)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetColorGain(basler, channel, gain);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetColorGain(basler, channel, gain);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    /// <summary>
    /// Unlike the plain gain methods, the error here includes the resolved device type in the
    /// message.
    /// </summary>
    private static double GetColorGain(ICamera basler, ColorChannel channel)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var gain = baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetColorGain(basler, channel),
            BaseDeviceType.GigE => BaslerGigE.GetColorGain(basler, channel),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return gain;
    }

    /// <summary>
    /// Each color gain accessor is a one-line wrapper that fixes the channel, so validation and
    /// dispatch all go through SetColorGain or GetColorGain.
    /// </summary>
    internal static void SetRedGain(ICamera basler, double gain)
    {
        SetColorGain(basler, ColorChannel.Red, gain);
    }

    internal static double GetRedGain(ICamera basler)
    {
        return GetColorGain(basler, ColorChannel.Red);
    }

    internal static void SetGreenGain(ICamera basler, double gain)
    {
        SetColorGain(basler, ColorChannel.Green, gain);
    }

    internal static double GetGreenGain(ICamera basler)
    {
        return GetColorGain(basler, ColorChannel.Green);
    }

    internal static void SetBlueGain(ICamera basler, double gain)
    {
        SetColorGain(basler, ColorChannel.Blue, gain);
    }

    internal static double GetBlueGain(ICamera basler)
    {
        return GetColorGain(basler, ColorChannel.Blue);
    }

    internal static void SetExposure(ICamera basler, double microseconds)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetExposure(basler, microseconds);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetExposure(basler, microseconds);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    internal static double GetExposure(ICamera basler)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var exposure = baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetExposure(basler),
            BaseDeviceType.GigE => BaslerGigE.GetExposure(basler),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return exposure;
    }

    /// <summary>
    /// This setter does not dispatch on device type and talks to the ShutterMode parameter
    /// directly. Before writing, it checks whether that specific enumeration entry is writable,
    /// which rejects modes the camera does not offer with a clear message. Any enum value outside
    /// the three handled cases throws.
    /// </summary>
    internal static void SetShutterMode(ICamera basler, ShutterMode shutterMode)
    {
        ValidateCamera(basler);

        switch (shutterMode)
        {
            case ShutterMode.Global:
                if (!basler.Parameters[PLCamera.ShutterMode.Global].IsWritable)
                {
                    throw new InvalidOperationException("Shutter mode 'Global' is not writable.");
                }

                basler.Parameters[PLCamera.ShutterMode].SetValue(PLCamera.ShutterMode.Global);
                break;
            case ShutterMode.GlobalResetRelease:
                if (!basler.Parameters[PLCamera.ShutterMode.GlobalResetRelease].IsWritable)
                {
                    throw new InvalidOperationException("Shutter mode 'GlobalResetRelease' is not writable.");
                }

                basler.Parameters[PLCamera.ShutterMode].SetValue(PLCamera.ShutterMode.GlobalResetRelease);
                break;
            case ShutterMode.Rolling:
                if (!basler.Parameters[PLCamera.ShutterMode.Rolling].IsWritable)
                {
                    throw new InvalidOperationException("Shutter mode 'Rolling' is not writable.");
                }

                basler.Parameters[PLCamera.ShutterMode].SetValue(PLCamera.ShutterMode.Rolling);
                break;
            default:
                throw new InvalidOperationException("Shutter mode undefined.");
        }
    }

    /// <summary>
    /// Reading is dispatched per device type even though writing is not, so the two directions
    /// follow different code paths.
    /// </summary>
    internal static ShutterMode GetShutterMode(ICamera basler)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var shutterMode = baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetShutterMode(basler),
            BaseDeviceType.GigE => BaslerGigE.GetShutterMode(basler),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return shutterMode;
    }

    internal static TemperatureState GetTemperatureState(ICamera basler)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var state = baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetTemperatureState(basler),
            BaseDeviceType.GigE => BaslerGigE.GetTemperatureState(basler),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return state;
    }

    internal static double GetTemperature(ICamera basler)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var temperature = baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetTemperature(basler),
            BaseDeviceType.GigE => BaslerGigE.GetTemperature(basler),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return temperature;
    }

    internal static void SetGamma(ICamera basler, double gamma)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetGamma(basler, gamma);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetGamma(basler, gamma);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    internal static double GetGamma(ICamera basler)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var gamma = baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetGamma(basler),
            BaseDeviceType.GigE => BaslerGigE.GetGamma(basler),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return gamma;
    }

    internal static void SetAcquisitionMode(ICamera basler, AcquisitionMode mode)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetAcquisitionMode(basler, mode);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetAcquisitionMode(basler, mode);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    internal static AcquisitionMode GetAcquisitionMode(ICamera basler)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var mode = baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetAcquisitionMode(basler),
            BaseDeviceType.GigE => BaslerGigE.GetAcquisitionMode(basler),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return mode;
    }

    internal static void SetAcquisitionFramerate(ICamera basler, double framerate)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetAcquisitionFramerate(basler, framerate);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetAcquisitionFramerate(basler, framerate);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    internal static double GetAcquisitionFramerate(ICamera basler)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var framerate = baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetAcquisitionFramerate(basler),
            BaseDeviceType.GigE => BaslerGigE.GetAcquisitionFramerate(basler),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return framerate;
    }

    /// <summary>
    /// Horizontal binning passes true to SetBinning and vertical binning passes false; the same
    /// flag decides X or Y in GetBinning.
    /// </summary>
    internal static void SetBinningX(ICamera basler, int binning)
    {
        SetBinning(basler, true, binning);
    }

    internal static void SetBinningY(ICamera basler, int binning)
    {
        SetBinning(basler, false, binning);
    }

    internal static int GetBinningX(ICamera basler)
    {
        return GetBinning(basler, true);
    }

    internal static int GetBinningY(ICamera basler)
    {
        return GetBinning(basler, false);
    }

    /// <summary>
    /// The isHorizontal flag picks the X or Y helper inside each device branch, so an Undefined
    /// device type throws before either axis is touched.
    /// </summary>
    private static void SetBinning(ICamera basler, bool isHorizontal, int binning)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                if(isHorizontal)
                    BaslerUSB.SetBinningX(basler, binning);
                else
                    BaslerUSB.SetBinningY(basler, binning);
                break;
            case BaseDeviceType.GigE:
                if(isHorizontal)
                    BaslerGigE.SetBinningX(basler, binning);
                else
                    BaslerGigE.SetBinningY(basler, binning);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    private static int GetBinning(ICamera basler, bool isHorizontal)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        var binning = baseDeviceType switch
        {
            BaseDeviceType.USB => isHorizontal ? BaslerUSB.GetBinningX(basler) : BaslerUSB.GetBinningY(basler),
            BaseDeviceType.GigE => isHorizontal ? BaslerGigE.GetBinningX(basler) : BaslerGigE.GetBinningY(basler),
            _ => throw new InvalidOperationException($"Device type \"{baseDeviceType}\" not defined")
        };

        return binning;
    }

    /// <summary>
    /// Reads the PixelFormat parameter as its symbolic string and parses it by name into
    /// BaslerPixelType. A name with no matching member is logged and returned as Undefined instead
    /// of throwing, so callers must check for Undefined themselves.
    /// </summary>
    internal static BaslerPixelType GetPixelFormat(ICamera basler)
    {
        ValidateCamera(basler);

        var pixelTypeStr = basler.Parameters[PLCamera.PixelFormat].GetValue();

        if (!Enum.TryParse(pixelTypeStr, out BaslerPixelType pixelType))
        {
            Log.Error("Could not find pixel type '{PixelTypeStr}' in BaslerPixelType", pixelTypeStr);

            return BaslerPixelType.Undefined;
        }

        return pixelType;
    }

    /// <summary>
    /// When validateColorFilterType is true, USB cameras may get a different Bayer order than the
    /// one requested, chosen to match the current flip state. GigE cameras always receive the
    /// requested format, whatever the flag says.
    /// </summary>
    internal static void SetPixelFormat(ICamera basler, BaslerPixelType pixelType, bool validateColorFilterType)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                if (validateColorFilterType)
                {
                    pixelType = ValidatePixelType(basler, pixelType);
                }
                BaslerUSB.SetPixelFormat(basler, pixelType);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetPixelFormat(basler, pixelType);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    /// <summary>
    /// If the format name carries no color-filter letters, it is returned unchanged. Otherwise the
    /// flip state is read and the matching order is computed. If the order differs, those letters
    /// are swapped in the name and the result is parsed back into the enum. For example, "BayerRG8"
    /// with only ReverseX on expects "GR" and becomes "BayerGR8". If the rewritten name has no enum
    /// member, the original type is kept. Unreadable flip parameters read as false and count as
    /// unflipped.
    /// </summary>
    private static BaslerPixelType ValidatePixelType(ICamera basler, BaslerPixelType pixelType)
    {
        var pixelTypeStr = Enum.GetName(typeof(BaslerPixelType), pixelType);

        var colorFilterAlignment = GetColorFilterAlignment(pixelTypeStr);
        if (string.IsNullOrWhiteSpace(colorFilterAlignment))
        {
            return pixelType;
        }

        var flippedInY = GetImageVerticalOrientation(basler);
        var flippedInX = GetImageHorizontalOrientation(basler);
        var validColorAlignmentStr = GetValidColorAlignmentString(flippedInY, flippedInX);

        if (string.Compare(colorFilterAlignment, validColorAlignmentStr) == 0)
        {
            return pixelType;
        }

        // String.Replace swaps every occurrence of the two letters, not only the one found by the
        // regex.
        var replacementPixelStr = pixelTypeStr.Replace(colorFilterAlignment, validColorAlignmentStr);
        var fixedPixelType = Enum.TryParse(replacementPixelStr, out BaslerPixelType validPixelType)
            ? validPixelType
            : pixelType;

        if (pixelType != fixedPixelType)
        {
            Log.Debug("Pixel type was fixed from {PixelType} to {ValidPixelType} due to image mirroring.", pixelType, validPixelType);
        }

        return fixedPixelType;
    }

    private static string GetColorFilterAlignment(string? pixelTypeStr)
    {
        // Finds the first RG, GR, GB or BG that is followed by one or two digits; the digits are
        // checked by the lookahead but not included in the match. The lookbehinds skip RG or GR
        // right after a B, and GB or BG right after an R, so packed names such as "RGB8" or "BGR8"
        // give an empty string rather than a false alignment. "BayerGB12" gives "GB".
        var match = Regex.Match(pixelTypeStr, "((?:(?<!B)RG)|(?:(?<!B)GR)|(?:(?<!R)GB)|(?:(?<!R)BG))(?=(\\d{1,2}))");
        return match.Value;
    }

    /// <summary>
    /// Maps the flip flags to a filter order: no flip gives RG, Y only gives GB, X only gives GR,
    /// and both give BG.
    /// </summary>
    private static string GetValidColorAlignmentString(bool flippedInY, bool flippedInX)
    {
        if (!flippedInX)
        {
            return flippedInY
                ? _flipInYFilterAlignment //GB
                : _noFlipFilterAlignment; //RG
        }

        return flippedInY
            ? _flipInXandYFilterAlignment //BG
            : _flipInXFilterAlignment; //GR
    }

    /// <summary>
    /// Switches to SingleFrame before grabbing; this call sits outside the try, so an Undefined
    /// device type surfaces unwrapped. Inside the try, a timeout, a failed grab or an invalid
    /// result is rethrown as InvalidOperationException carrying only the original message.
    /// RetrieveImageData disposes the grab result.
    /// </summary>
    internal static BaslerImageData Capture(ICamera basler, int timeout)
    {
        ValidateCamera(basler);

        var grabber = basler.StreamGrabber;
        SetAcquisitionMode(basler, AcquisitionMode.SingleFrame);

        try
        {
            var captured = grabber.GrabOne(timeout, TimeoutHandling.ThrowException);
            return RetrieveImageData(captured);
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("Grab image error. " + e.Message);
        }
    }

    /// <summary>
    /// Same grab as Capture, but returns a converted bitmap instead of raw pixel data. An
    /// unsuccessful grab result is also reported through the same wrapping catch. The grab result
    /// is disposed once the bitmap holds its own copy, so its buffer goes back to the grabber.
    /// </summary>
    internal static Bitmap CaptureBitmap(ICamera basler, int timeout)
    {
        ValidateCamera(basler);

        var grabber = basler.StreamGrabber;
        SetAcquisitionMode(basler, AcquisitionMode.SingleFrame);

        try
        {
            using var captured = grabber.GrabOne(timeout, TimeoutHandling.ThrowException);
            if (captured.GrabSucceeded)
            {
                return GetBitmapFromGrabResult(captured);
            }

            // Thrown inside the try, so the catch below rewraps it and the caller sees "Grab image
            // error. Image has not been grabbed successfully."
            throw new InvalidOperationException("Image has not been grabbed successfully.");
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("Grab image error. " + e.Message);
        }
    }

    /// <summary>
    /// Callers must pass a successful grab result, since this method does not check GrabSucceeded.
    /// The output stride is width times 3 with no padding; for 640 by 480 that is a 1920-byte
    /// stride and a 921600-byte unmanaged buffer. The buffer is freed in finally, even if
    /// conversion throws. That is safe after returning because GetBitmapFromBgrData has already
    /// copied the pixels into the bitmap.
    /// </summary>
    internal static Bitmap GetBitmapFromGrabResult(IGrabResult captured)
    {
        var width = captured.Width;
        var height = captured.Height;
        var stride = width * _outputNumOfChannels;
        var bgrBufferLength = stride * height;
        var bgrBuffer = Marshal.AllocHGlobal(bgrBufferLength);

        try
        {
            using var converter = new PixelDataConverter
            {
                OutputPixelFormat = _outputPixelType
            };
            // Converts from whatever pixel format the camera delivered into BGR8packed, writing
            // into the unmanaged buffer sized above.
            converter.Convert(bgrBuffer, bgrBufferLength, captured);
            return GetBitmapFromBgrData(bgrBuffer, width, height, stride);
        }
        finally
        {
            Marshal.FreeHGlobal(bgrBuffer);
        }
    }

    /// <summary>
    /// GDI+ pads each 24-bit row to a multiple of 4 bytes, so the source stride and the bitmap
    /// stride can differ. For width 641, the source rows are 1923 bytes but the bitmap rows are
    /// 1924. Each source row is placed at row times outputStride in a zeroed managed buffer, which
    /// leaves the padding bytes at zero. The whole buffer is then copied into the locked bits in a
    /// single call.
    /// </summary>
    private static Bitmap GetBitmapFromBgrData(nint bgrBuffer, int width, int height, int stride)
    {
        //Create a bitmap with the target image properties
        Bitmap bitmap = new Bitmap(width, height, _bitmapOutputPixelFormat);

        //Define bitmap bounds
        Rectangle bitmapBounds = new Rectangle(Point.Empty, new Size(width, height));

        // Retrieve bitmap BitmapData and lock it to obtain its memory buffer
        var bitmapData = bitmap.LockBits(bitmapBounds, ImageLockMode.ReadWrite, bitmap.PixelFormat);
        var outputPtr = bitmapData.Scan0;
        var outputStride = bitmapData.Stride;

        //Create an auxiliary buffer for moving data into the bitmap data buffer without possible stride mismatch issues.
        var outputBufferLength = outputStride * height;
        var managedDataBuffer = new byte[outputBufferLength];

        //Copy from the given bgr buffer to the auxiliary buffer row-by-row, ensuring each row starts at outputStride (resolving any mismatch)
        nint srcPtr = bgrBuffer;
        for (int row = 0; row < bitmapData.Height; row++)
        {
            var outputPos = row * outputStride;
            // Copies only the source stride per row, so the padding at the end of each bitmap row
            // is never read from the source.
            Marshal.Copy(srcPtr, managedDataBuffer, outputPos, stride);
            // The source pointer advances by the tightly packed source stride, not the bitmap
            // stride, keeping both sides row-aligned.
            srcPtr = IntPtr.Add(srcPtr, stride);
        }

        //Copy the entire buffer onto the bitmap buffer and then unlock it
        Marshal.Copy(managedDataBuffer, 0, outputPtr, outputBufferLength);
        // Unlocking after the copy commits the written bytes to the bitmap; the bitmap must not be
        // used before this call.
        bitmap.UnlockBits(bitmapData);

        return bitmap;
    }

    /// <summary>
    /// Sets Continuous mode, writes the instance parameters OutputQueueSize and MaxNumBuffer only
    /// when they differ from the current values, then starts grabbing. Both are set before Start so
    /// the grab session uses them. With LatestImages, only the newest frames are kept, up to the
    /// output queue size, and older ones are dropped. ProvidedByStreamGrabber runs the grab loop on
    /// the grabber's own thread, so frames are delivered by the grabber rather than returned from
    /// this method.
    /// </summary>
    internal static void StartLiveCapture(ICamera basler, int outputQueueSize = 1, int maxNumBuffer = 2)
    {
        ValidateCamera(basler);

        SetAcquisitionMode(basler, AcquisitionMode.Continuous);

        if (basler.Parameters[PLCameraInstance.OutputQueueSize].GetValue() != outputQueueSize)
        {
            basler.Parameters[PLCameraInstance.OutputQueueSize].SetValue(outputQueueSize);
        }

        if (basler.Parameters[PLCameraInstance.MaxNumBuffer].GetValue() != maxNumBuffer)
        {
            basler.Parameters[PLCameraInstance.MaxNumBuffer].SetValue(maxNumBuffer);
        }

        basler.StreamGrabber.Start(GrabStrategy.LatestImages, GrabLoop.ProvidedByStreamGrabber);
    }

    /// <summary>
    /// The grabber is stopped before the mode changes back to SingleFrame, so that Capture and
    /// CaptureBitmap start from a stopped grabber.
    /// </summary>
    internal static void StopLiveCapture(ICamera basler)
    {
        ValidateCamera(basler);

        basler.StreamGrabber.Stop();
        SetAcquisitionMode(basler, AcquisitionMode.SingleFrame);
    }

    /// <summary>
    /// The using disposes the grab result on every path, including each throw; a null result is
    /// reported as a failed grab. Stride must be computable, and pixel data must be a byte array;
    /// any other array type is rejected.
    /// </summary>
    internal static BaslerImageData RetrieveImageData(IGrabResult? grabResult)
    {
        using (grabResult)
        {
            if (grabResult is not { GrabSucceeded: true })
            {
                throw new InvalidOperationException("Could not grab image from basler device.");
            }

            if (!grabResult.IsValid)
            {
                throw new InvalidOperationException("Image grabbed is not a valid image.");
            }

            var stride = grabResult.ComputeStride(); 
            if (stride == null)
            {
                throw new InvalidOperationException("Could not retrieve stride from image.");
            }

            if (grabResult.PixelData is not byte[] byteArr)
            {
                throw new InvalidOperationException("Could not retrieve pixel data from image.");
            }

            var width = grabResult.Width;
            var height = grabResult.Height;
            var pixelType = grabResult.PixelTypeValue;
            Console.WriteLine($"OG pixel type: {grabResult.PixelTypeValue}");

            // The cast keeps Pylon's numeric pixel type value, so BaslerPixelType members must use
            // the same numbers as PixelType. ToList copies the bytes, so the returned data stays
            // valid after the grab result is disposed.
            return new BaslerImageData(width, height, stride, (BaslerPixelType)pixelType, byteArr.ToList());
        }
    }

    /// <summary>
    /// If ReverseX is not writable, this only logs and returns, so callers get no exception and the
    /// flip state stays unchanged. The vertical setter below behaves the same way for ReverseY.
    /// </summary>
    internal static void SetImageHorizontalOrientation(ICamera basler, bool flipX)
    {
        ValidateCamera(basler);

        if (!basler.Parameters[PLCamera.ReverseX].IsWritable)
        {
            Log.Error("Image Flip in X is not available.");
            return;
        }

        basler.Parameters[PLCamera.ReverseX].SetValue(flipX);
    }

    internal static void SetImageVerticalOrientation(ICamera basler, bool flipY)
    {
        ValidateCamera(basler);

        if (!basler.Parameters[PLCamera.ReverseY].IsWritable)
        {
            Log.Error("Image Flip in Y is not available.");
            return;
        }

        basler.Parameters[PLCamera.ReverseY].SetValue(flipY);
    }

    /// <summary>
    /// Returns false when ReverseX cannot be read, so an unreadable flag looks the same as no flip
    /// to ValidatePixelType. The vertical getter does the same for ReverseY.
    /// </summary>
    internal static bool GetImageHorizontalOrientation(ICamera basler)
    {
        ValidateCamera(basler);

        if (!basler.Parameters[PLCamera.ReverseX].IsReadable)
        {
            Log.Error("Image Flip in X is not readable.");
            return false;
        }

        return basler.Parameters[PLCamera.ReverseX].GetValue();
    }

    internal static bool GetImageVerticalOrientation(ICamera basler)
    {
        ValidateCamera(basler);

        if (!basler.Parameters[PLCamera.ReverseY].IsReadable)
        {
            Log.Error("Image Flip in Y is not readable.");
            return false;
        }

        return basler.Parameters[PLCamera.ReverseY].GetValue();
    }

    /// <summary>
    /// Create failures and write failures are wrapped separately, so the message shows which step
    /// failed. The file is closed whether or not the write succeeds.
    /// </summary>
    internal static void SaveBinary(string fileName, byte[] byteArray)
    {
        BinaryWriter? wrt;
        try
        {
            // FileMode.Create overwrites an existing file. Only IOException is wrapped here and
            // below, so exceptions such as UnauthorizedAccessException or ArgumentException
            // propagate unchanged.
            wrt = new BinaryWriter(new FileStream(fileName, FileMode.Create));
        }
        catch (IOException e)
        {
            throw new InvalidOperationException("Cannot create file. " + e.Message);
        }

        try
        {
            wrt.Write(byteArray);
        }
        catch (IOException e)
        {
            throw new InvalidOperationException("Cannot write to file. " + e.Message);
        }
        finally
        {
            wrt.Close();
        }
    }

    /// <summary>
    /// Each area-of-interest accessor follows the same validate-and-dispatch pattern; the getters
    /// return the helper's value unchanged.
    /// </summary>
    internal static int GetAOIWidth(ICamera basler)
    {
        ValidateCamera(basler);

        var width = GetDeviceType(basler) switch
        {
            BaseDeviceType.USB => BaslerUSB.GetAOIWidth(basler),
            BaseDeviceType.GigE => BaslerGigE.GetAOIWidth(basler),
            _ => throw new InvalidOperationException("Device type not defined")
        };

        return width;
    }

    /// <summary>
    /// The nullable width is passed through as is, so what null means is decided by the USB and
    /// GigE helpers; the height and offset setters below do the same.
    /// </summary>
    internal static void SetAOIWidth(ICamera basler, int? width)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetAOIWidth(basler, width);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetAOIWidth(basler, width);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    internal static int GetAOIHeight(ICamera basler)
    {
        ValidateCamera(basler);

        var height = GetDeviceType(basler) switch
        {
            BaseDeviceType.USB => BaslerUSB.GetAOIHeight(basler),
            BaseDeviceType.GigE => BaslerGigE.GetAOIHeight(basler),
            _ => throw new InvalidOperationException("Device type not defined")
        };

        return height;
    }

    internal static void SetAOIHeight(ICamera basler, int? height)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetAOIHeight(basler, height);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetAOIHeight(basler, height);
                break;
             default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    internal static int GetAOIOffsetX(ICamera basler)
    {
        ValidateCamera(basler);

        var offsetX = GetDeviceType(basler) switch
        {
            BaseDeviceType.USB => BaslerUSB.GetAOIOffsetX(basler),
            BaseDeviceType.GigE => BaslerGigE.GetAOIOffsetX(basler),
            _ => throw new InvalidOperationException("Device type not defined")
        };

        return offsetX;
    }

    internal static void SetAOIOffsetX(ICamera basler, int? offset)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetAOIOffsetX(basler, offset);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetAOIOffsetX(basler, offset);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    internal static int GetAOIOffsetY(ICamera basler)
    {
        ValidateCamera(basler);

        var offsetY = GetDeviceType(basler) switch
        {
            BaseDeviceType.USB => BaslerUSB.GetAOIOffsetY(basler),
            BaseDeviceType.GigE => BaslerGigE.GetAOIOffsetY(basler),
            _ => throw new InvalidOperationException("Device type not defined")
        };

        return offsetY;
    }

    internal static void SetAOIOffsetY(ICamera basler, int? offset)
    {
        ValidateCamera(basler);

        switch (GetDeviceType(basler))
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetAOIOffsetY(basler, offset);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetAOIOffsetY(basler, offset);
                break;
            default:
                throw new InvalidOperationException("Device type not defined");
        }
    }

    /// <summary>
    /// The error here names the unresolved device type, which helps tell an unrecognized device
    /// string apart from an unsupported one.
    /// </summary>
    internal static BalanceWhiteAuto GetWhiteBalanceAuto(ICamera basler)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        return baseDeviceType switch
        {
            BaseDeviceType.USB => BaslerUSB.GetBalanceWhiteAuto(basler),
            BaseDeviceType.GigE => BaslerGigE.GetBalanceWhiteAuto(basler),
            _ => throw new InvalidOperationException($"Device type not defined or supported. Type: {baseDeviceType}")
        };
    }

    /// <summary>
    /// Validates and dispatches like the other setters, throwing for any device type other than USB
    /// or GigE.
    /// </summary>
    internal static void SetWhiteBalanceAuto(ICamera basler, BalanceWhiteAuto whiteBalance)
    {
        ValidateCamera(basler);

        var baseDeviceType = GetDeviceType(basler);
        switch(baseDeviceType)
        {
            case BaseDeviceType.USB:
                BaslerUSB.SetBalanceWhiteAuto(basler, whiteBalance);
                break;
            case BaseDeviceType.GigE:
                BaslerGigE.SetBalanceWhiteAuto(basler, whiteBalance);
                break;
            default:
                throw new InvalidOperationException($"Device type not defined or supported. Type: {baseDeviceType}");

        }
    }
}
