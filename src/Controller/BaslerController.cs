using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Threading;
using BaslerManager.Assemblies;
using BaslerManager.Enums;
using IDEA.Vision.Camera;
using IDEA.Vision.Camera.Interfaces;
using Basler.Pylon;
using Serilog;

namespace BaslerManager.Controller
{
    [SupportedOSPlatform("Windows")]
    public class BaslerController : IBaseCamera, ICameraPresetProperties, ICameraAOIProperties, ICameraFlipProperties, ICameraPixelTypeProperties
    {
        /// <summary>
        /// With the 1500 ms delay, a failed direct reconnection blocks the connection-lost callback
        /// for at least 5 x 1500 = 7.5 s before OnConnectionLost fires.
        /// </summary>
        public const int DirectReconnectionTries = 5;
        public const int ReconnectionRetryDelayInMillis = 1500;

        #region Public properties

        public bool ValidateColorFilterType;

        #region Events

        public event OnCameraConnected? OnConnected;
        public event OnCameraDisconnected? OnDisconnected;
        public event OnCameraConnectionLost? OnConnectionLost;
        public event OnImageGrabErrorEvent? OnImageGrabError;
        public event OnImageGrabbedEvent? OnImageGrabbed;

        #endregion

        #region ICamera Properties

        /// <summary>
        /// This value here is basically filled after the connection is established
        /// </summary>
        public string SerialNumber { get; private set; }

        public bool HasConnectedAtLeastOnce { get; private set; }

        public string Name
        {
            get => BaslerAPI.GetName(BaslerHandle); 
            set => throw new InvalidOperationException("Cannot set the name to the Basler device.");
        }

        public string Nickname { get; set; }

        public string DeviceType
        {
            get => BaslerAPI.GetBaslerDeviceType(BaslerHandle);
            set => throw new InvalidOperationException("Cannot set the device type to the Basler device.");
        }

        public bool FlipX
        {
            get => BaslerAPI.GetImageHorizontalOrientation(BaslerHandle);
            set => BaslerAPI.SetImageHorizontalOrientation(BaslerHandle, value);
        }

        public bool FlipY
        {
            get => BaslerAPI.GetImageVerticalOrientation(BaslerHandle);
            set => BaslerAPI.SetImageVerticalOrientation(BaslerHandle, value);
        }

        public double Exposure
        {
            get => BaslerAPI.GetExposure(BaslerHandle);
            set => BaslerAPI.SetExposure(BaslerHandle, value);
        }

        public double Gain
        {
            get => BaslerAPI.GetGain(BaslerHandle);
            set => BaslerAPI.SetGain(BaslerHandle, value);
        }

        public double GainRed
        {
            get => BaslerAPI.GetRedGain(BaslerHandle);
            set => BaslerAPI.SetRedGain(BaslerHandle, value);
        }

        public double GainGreen
        {
            get => BaslerAPI.GetGreenGain(BaslerHandle);
            set => BaslerAPI.SetGreenGain(BaslerHandle, value);
        }

        public double GainBlue
        {
            get => BaslerAPI.GetBlueGain(BaslerHandle);
            set => BaslerAPI.SetBlueGain(BaslerHandle, value);
        }

        public double Gamma
        {
            get => BaslerAPI.GetGamma(BaslerHandle);
            set => BaslerAPI.SetGamma(BaslerHandle, value);
        }

        public int BinningX
        {
            get => BaslerAPI.GetBinningX(BaslerHandle);
            set => BaslerAPI.SetBinningX(BaslerHandle, value);
        }

        public int BinningY
        {
            get => BaslerAPI.GetBinningY(BaslerHandle);
            set => BaslerAPI.SetBinningY(BaslerHandle, value);
        }

        public double Temperature => BaslerAPI.GetTemperature(BaslerHandle);
        public TemperatureState TemperatureState => BaslerAPI.GetTemperatureState(BaslerHandle);
        public ShutterMode ShutterMode => BaslerAPI.GetShutterMode(BaslerHandle);
        public BaseDeviceType ConnectionType { get; set; }

        #endregion // ICamera Properties

        // AOI Properties

        public AcquisitionMode AcquisitionMode
        {
            get => BaslerAPI.GetAcquisitionMode(BaslerHandle);
            set => BaslerAPI.SetAcquisitionMode(BaslerHandle, value);
        }

        /// <summary>
        /// Set or get the image width as it is stored in the device.
        /// This can be wrong if the image widths are packed. Be sure to correct it before using!
        /// </summary>
        public int? Width
        {
            get => BaslerAPI.GetAOIWidth(BaslerHandle);
            set => BaslerAPI.SetAOIWidth(BaslerHandle, value);
        }

        /// <summary>
        /// Set or get the image height as it is stored in the device.
        /// </summary>
        public int? Height
        {
            get => BaslerAPI.GetAOIHeight(BaslerHandle);
            set => BaslerAPI.SetAOIHeight(BaslerHandle, value);
        }

        /// <summary>
        /// Set or get the image offset X as it is stored in the device.
        /// </summary>
        public int? OffsetX
        {
            get => BaslerAPI.GetAOIOffsetX(BaslerHandle);
            set => BaslerAPI.SetAOIOffsetX(BaslerHandle, value);
        }

        /// <summary>
        /// Set or get the image offset Y as it is stored in the device.
        /// </summary>
        public int? OffsetY
        {
            get => BaslerAPI.GetAOIOffsetY(BaslerHandle);
            set => BaslerAPI.SetAOIOffsetY(BaslerHandle, value);
        }

        public Size MaxImageSize => BaslerAPI.GetMaxSensorSize(BaslerHandle);

        // White balance
        
        /// <summary>
        /// Allows getting and setting the white balance auto property of the camera.
        /// </summary>
        public BalanceWhiteAuto BalanceWhiteAuto
        {
            get => BaslerAPI.GetWhiteBalanceAuto(BaslerHandle);
            set => BaslerAPI.SetWhiteBalanceAuto(BaslerHandle, value);
        }

        // Pixel type
        /// <summary>
        /// Allows getting and setting the pixel type of the camera.
        /// </summary>
        public BaslerPixelType PixelType
        {
            get => BaslerAPI.GetPixelFormat(BaslerHandle);
            set => BaslerAPI.SetPixelFormat(BaslerHandle, value, ValidateColorFilterType);
        }

        int? ICameraPixelTypeProperties.PixelType => (int)PixelType;

        /// <summary>
        /// Indicates the camera is grabbing images
        /// </summary>
        public bool IsGrabbing => BaslerHandle?.StreamGrabber is not null && BaslerHandle.StreamGrabber.IsGrabbing;
        
        /// <summary>
        /// Backend handle of the Basler device
        /// </summary>
        ICamera? BaslerHandle { get; set; }

        /// <summary>
        /// Indicates the camera is connected.
        /// </summary>
        public bool IsConnected => BaslerHandle is not null && BaslerHandle.IsConnected;

        #endregion // Public properties
        
        /// <summary>
        /// Single-permit lock shared by connect, disconnect, reconnect, configure, capture and live
        /// start/stop, so these never overlap on the device handle. It is not reentrant: a holder
        /// must call only the NoLock variants.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1);
        /// <summary>
        /// Set only after the direct retries in the connection-lost handler fail. It is cleared by
        /// a successful AttemptReconnection or by Disconnect, and read without the lock.
        /// </summary>
        public volatile bool _needsReconnection;

        /// <summary>
        /// SerialNumber starts empty rather than null, so events raised before the first connection
        /// carry an empty string.
        /// </summary>
        public BaslerController(string serialNumber = null)
        {
            Nickname = string.Empty;
            SerialNumber = serialNumber ?? string.Empty;
            ValidateColorFilterType = true;
            HasConnectedAtLeastOnce = false;
        }

        #region Public definitions

        /// <summary>
        /// Connects to a camera.
        /// </summary>
        /// <param name="serialNumber">Serial number of the camera to be connected (case sensitive)</param>
        /// <param name="connectionTimeout">Connection timeout in millis</param>
        public void Connect(string serialNumber, int connectionTimeout = 1200)
        {
            _semaphore.Wait();
            try
            {
                ConnectNoLock(serialNumber: serialNumber, connectionTimeout: connectionTimeout);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Caller must hold _semaphore. Each call creates a fresh handle and subscribes its events,
        /// after unsubscribing and closing the previous one, which raises no event then.
        /// </summary>
        private void ConnectNoLock(string serialNumber, int connectionTimeout = 1200)
        {
            if (BaslerHandle != null)
            {
                BaslerHandle.CameraOpened -= OnCameraOpened;
                BaslerHandle.CameraClosed -= OnCameraClosed;
                BaslerHandle.ConnectionLost -= OnLinkConnectionLost;
                BaslerHandle.Close();
            }

            try
            {
                BaslerHandle = BaslerDLL.GetBaslerHandle(serialNumber);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"Could not find basler device with SN '{serialNumber}'. {e.Message}");
            }

            if (BaslerHandle is null)
                throw new InvalidOperationException($"Camera with serial number '{serialNumber}' not found.");
            // Subscribed before Open so that the opened event raised by Open reaches OnConnected.
            BaslerHandle.CameraOpened += OnCameraOpened;
            BaslerHandle.CameraClosed += OnCameraClosed;
            BaslerHandle.ConnectionLost += OnLinkConnectionLost;

            var success = BaslerHandle.Open(connectionTimeout, TimeoutHandling.ThrowException);
            if (!success)
                throw new InvalidOperationException($"Could not connect to Basler with serial number '{serialNumber}'.");
            // SerialNumber is stored only after Open succeeds, so a failed attempt keeps the
            // previous value for later reconnections.
            SerialNumber = serialNumber;
            HasConnectedAtLeastOnce = true;
        }

        #region Basler events

        private void OnCameraOpened(object? sender, EventArgs e)
        {
            OnConnected?.Invoke(SerialNumber);
        }

        private void OnCameraClosed(object? sender, EventArgs e)
        {
            OnDisconnected?.Invoke(SerialNumber);
        }

        /// <summary>
        /// Runs on the callback thread of the device and blocks it for the whole retry loop.
        /// OnConnectionLost is raised only after every direct retry has failed.
        /// </summary>
        private void OnLinkConnectionLost(object? sender, EventArgs e)
        {
            Log.Information("Camera with S/N '{@SerialNumber}' had lost connection. Attempting to reconnect...", SerialNumber);
            if (AttemptReconnectionRetried(tries: DirectReconnectionTries, retryDelayInMillis: ReconnectionRetryDelayInMillis))
                return;
            Log.Error("Could not re-connect camera with S/N '{SerialNumber}' after {Tries} tries.", SerialNumber, DirectReconnectionTries);
            _needsReconnection = true;
            OnConnectionLost?.Invoke(SerialNumber);
        }
        
        #endregion // Basler events
        /// <summary>
        /// Takes the lock for the entire loop, so configure, capture and disconnect calls wait
        /// until all tries finish. A sleep follows every failed try, including the last one.
        /// </summary>
        private bool AttemptReconnectionRetried(int tries, int retryDelayInMillis)
        {
            var success = false;
            _semaphore.Wait();
            for (var i = 0; i < tries; i++)
            {
                if (!AttemptReconnectionNoLock())
                    Thread.Sleep(retryDelayInMillis);
                else
                {
                    success = true;
                    break;
                }
            }
            _semaphore.Release();
            return success;
        }

        /// <summary>
        /// Attempts a reconnection with the same serial number.
        /// </summary>
        /// <returns></returns>
        public bool AttemptReconnection()
        {
            // Returns true without touching the device when no failure has been recorded, so a
            // true result does not prove the camera is connected.
            if (!_needsReconnection)
            {
                Log.Warning("Camera with S/N has not been tagged as disconnected. No reconnection will be applied");
                return true;
            }
            _semaphore.Wait();
            var success = AttemptReconnectionNoLock();
            if (success)
                _needsReconnection = false;
            _semaphore.Release();
            return success;
        }

        /// <summary>
        /// Caller must hold _semaphore. It reconnects with the stored SerialNumber and its default
        /// timeout, and swallows and logs any exception as a false result.
        /// </summary>
        private bool AttemptReconnectionNoLock()
        {
            if (IsConnected)
            {
                Log.Warning("Camera with S/N '{@SerialNumber}' had lost connection, but it appears connected for the controller. No reconnection will be applied.", SerialNumber);
                return true;
            }
            try
            {
                ConnectNoLock(SerialNumber);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not reconnect camera with S/N '{@SerialNumber}'", SerialNumber);
                return false;
            }
        }

        /// <summary>
        /// Indicates the controller believes the device needs to be reconnected. This may or may not be true.
        /// </summary>
        /// <returns></returns>
        public bool NeedsReconnection()
        {
            return _needsReconnection;
        }

        /// <summary>
        /// Disconnects the connected basler controller.
        /// </summary>
        public void Disconnect()
        {
            _semaphore.Wait();
            try
            {
                DisconnectNoLock();
            }
            finally
            {
                _semaphore.Release();
            }
        }
        
        private void DisconnectNoLock()
        {
            try
            {
                if (BaslerHandle != null)
                {
                    // Close comes before unsubscribing, so OnDisconnected still fires for this
                    // close. Any exception is logged and not rethrown, so Disconnect never throws.
                    BaslerHandle.Close();
                    BaslerHandle.CameraOpened -= OnCameraOpened;
                    BaslerHandle.CameraClosed -= OnCameraClosed;
                    BaslerHandle.ConnectionLost -= OnLinkConnectionLost;
                    _needsReconnection = false;
                }
            }
            catch (Exception e)
            {
                Log.Error(e,"Could not close camera with serial number {SerialNumber}", SerialNumber);
            }
        }

        //Checks if the Basler camera is currently not null and it is open. Throws InvalidOperationException if this is not the case
        private void ValidateConnection()
        {
            if (BaslerHandle == null)
                throw new InvalidOperationException("Basler device has not been initialized.");

            if (!BaslerHandle.IsConnected)
                throw new InvalidOperationException("Basler device is not connected.");

            if (!BaslerHandle.IsOpen)
                throw new InvalidOperationException("Basler device has not been opened.");
        }

        /// <summary>
        /// Reconfigure the freshly configured camera bringback information
        /// </summary>
        public void ReconfigureCamera(ICameraSingleProperties cameraProps)
        {
            _semaphore.Wait();
            try
            {
                //First we modify pixel type, modification of pixel type can trigger exposure changes
                SetPixelType(cameraProps);
                SetOrientationBaseNoLock(cameraProps.FlipX, cameraProps.FlipY);
                SetAOIHorizontalProps(cameraProps);
                SetAOIVerticalProps(cameraProps);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// This method configures the entire camera settings.
        /// </summary>
        public void ConfigureCamera(ICameraProperties cameraProps)
        {
            if (cameraProps == null)
                throw new ArgumentNullException(nameof(cameraProps));
            
            _semaphore.Wait();
            try
            {
                // Exposure is written after the pixel type, because a pixel type change can alter
                // exposure.
                Gain = cameraProps.Gain;
                GainRed = cameraProps.GainRed;
                GainGreen = cameraProps.GainGreen;
                GainBlue = cameraProps.GainBlue;
                Gamma = cameraProps.Gamma;
                
                //First we modify pixel type, modification of pixel type can trigger exposure changes
                SetPixelType(cameraProps);
                Exposure = cameraProps.Exposure;
                SetOrientationBaseNoLock(cameraProps.FlipX, cameraProps.FlipY);
                // Binning is set before the AOI, because the valid width, height and offsets
                // depend on the current binning.
                SetBinningProperties(cameraProps);
                SetAOIHorizontalProps(cameraProps);
                SetAOIVerticalProps(cameraProps);
                BalanceWhiteAuto = cameraProps.BalanceWhiteAuto;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private void SetPixelType(ICameraPixelTypeProperties cameraProps)
        {
            if (cameraProps == null)
                throw new ArgumentNullException(nameof(cameraProps));
            
            if (cameraProps.PixelType == null)
                return;
            // The int is turned into an enum by name round-trip. Enum.TryParse also accepts
            // numeric strings, so any integer parses, even values with no named member.
            if (!Enum.TryParse(cameraProps.PixelType.ToString(), out BaslerPixelType newPixelType))
                return;
            PixelType = newPixelType;
        }
        
        private void SetBinningProperties(ICameraPresetProperties cameraProps)
        {
            if (BinningX != cameraProps.BinningX)
                BinningX = cameraProps.BinningX;
            if (BinningY != cameraProps.BinningY)
                BinningY = cameraProps.BinningY;
        }

        private void SetAOIVerticalProps(ICameraAOIProperties cameraProps)
        {
            // Offset and size are reset before the new values are written, so a new size is not
            // checked against an old offset. Offset is written after size for the same reason. A
            // null Height leaves the axis at whatever the null reset produces.
            OffsetY = null;
            Height = null;
            if (cameraProps.Height != null)
            {
                Height = cameraProps.Height;
                OffsetY = cameraProps.OffsetY;
            }
        }

        /// <summary>
        /// Same order as the vertical case: reset offset and width, then set width before the
        /// offset.
        /// </summary>
        private void SetAOIHorizontalProps(ICameraAOIProperties cameraProps)
        {
            OffsetX = null;
            Width = null;
            if (cameraProps.Width != null)
            {
                Width = cameraProps.Width;
                OffsetX = cameraProps.OffsetX;
            }
        }

        /// <summary>
        /// Set what and how images will be flipped when received from the
        /// camera.
        /// </summary>
        /// <param name="flipX">True if the image is to be flipped along the X axis before returning it.</param>
        /// <param name="flipY">True if the image is to be flipped along the Y axis before returning it.</param>
        public void SetOrientation(bool flipX, bool flipY)
        {
            _semaphore.Wait();
            try
            {
                SetOrientationBaseNoLock(flipX, flipY);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private void SetOrientationBaseNoLock(bool flipX, bool flipY)
        {
            // Writes only on change, so the device is not written to needlessly. Each comparison
            // reads the device first.
            if (FlipX != flipX)
                FlipX = flipX;
            if (FlipY != flipY)
                FlipY = flipY;
        }

        /// <summary>
        /// Makes a single capture attempt.
        /// </summary>
        /// <param name="timeout">The time in milliseconds that this method is accepted to wait for the image. If no image is grabbed during the specified timeout, an exception is thrown.</param>
        /// <returns>
        /// An instance of Bitmap containing the captured frame.
        /// It is very important to destroy this instance when no further usage is required.
        /// </returns>
        public Bitmap? Capture(int timeout)
        {
            Bitmap? bitmap;
            _semaphore.Wait();
            try
            {
                ValidateConnection();
                bitmap = BaslerAPI.CaptureBitmap(BaslerHandle, timeout);
            }
            finally
            {
                _semaphore.Release();
            }
            return bitmap;
        }

        /// <summary>
        /// Starts the image acquisition with handling the grabbed images in a continuous loop.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if the device has not been initialized.</exception>
        public void StartLiveCapture()
        {
            _semaphore.Wait();
            try
            {
                ValidateConnection();
                // Returning early keeps the handlers from being subscribed twice while grabbing is
                // already running.
                if (BaslerHandle.StreamGrabber.IsGrabbing)
                    return;
                // The handlers are subscribed once the start has succeeded, so a failed start
                // leaves none behind to be subscribed again.
                BaslerAPI.StartLiveCapture(BaslerHandle, 1, 2);
                BaslerHandle.StreamGrabber.GrabStopped += GrabStopped;
                BaslerHandle.StreamGrabber.ImageGrabbed += ImageGrabbed;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Stops the image acquisition (frame capture).
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if the device has not been initialized.</exception>
        public void StopLiveCapture()
        {
            _semaphore.Wait();
            try
            {
                ValidateConnection();
                if (!BaslerHandle.StreamGrabber.IsGrabbing)
                    return;
                BaslerAPI.StopLiveCapture(BaslerHandle);
            
            }
            finally
            {
                // Unsubscribes in finally even when validation throws. The early return when not
                // grabbing still removes the handlers.
                if (BaslerHandle?.StreamGrabber is not null)
                {
                    BaslerHandle.StreamGrabber.GrabStopped -= GrabStopped;
                    BaslerHandle.StreamGrabber.ImageGrabbed -= ImageGrabbed;
                }
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Returns the camera serial number (and stores it in Serial Number property)
        /// </summary>
        public string GetSerialNumber()
        {
            // Not locked and not validated, and it overwrites SerialNumber, which reconnection
            // later uses.
            SerialNumber = BaslerAPI.GetSerialNumber(BaslerHandle);
            return SerialNumber;
        }

        #endregion // Public definitions

        #region Private definitions

        #region Events
        /// <summary>
        /// Handle the image grabbed event when a new image is received
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImageGrabbed(object? sender, ImageGrabbedEventArgs e)
        {
            try
            {
                //Get the grab result from the arguments
                var grabResult = e.GrabResult;
                if (grabResult is null)
                    return;
                try
                {
                    if (!grabResult.GrabSucceeded)
                    {
                        Log.Verbose("Cannot grab image SN {SerialNumber}. {Message}", SerialNumber, grabResult.ErrorDescription);
                        return;
                    }
                    
                    // With no handler, no bitmap is made, since nothing would dispose it.
                    var onImageGrabbed = OnImageGrabbed;
                    if (onImageGrabbed is null)
                        return;
                    // Convert the grabbed buffer to a bitmap.
                    var bitmap = BaslerAPI.GetBitmapFromGrabResult(grabResult);
                    // Ownership of the bitmap passes to the handlers. The grab result is disposed
                    // right after they return, so they must not keep it.
                    onImageGrabbed(SerialNumber, bitmap);
                }
                finally
                {
                    grabResult?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex,"Cannot grab image in basler controller");
            }
        }

        /// <summary>
        /// Callback method to handle camera grab stopped.
        /// </summary>
        private void GrabStopped(object? sender, GrabStopEventArgs e)
        {
            //If the grab is stopped because of any error we must handle it
            try
            {
                switch (e.Reason)
                {
                    //Well known reasons
                    case GrabStopReason.ImageReceivedWhilePreviousGrabResultWasInUse:
                    // Both reasons go to OnImageGrabError. Handler exceptions are logged here and
                    // do not escape into the grab thread.
                    case GrabStopReason.ErrorOccured:
                        OnImageGrabError?.Invoke(SerialNumber, e.ErrorMessage);
                        break;
                    case GrabStopReason.UserRequest:
                        Log.Verbose("Image grab stopped by user request at SN '{SerialNumber}'.", SerialNumber);
                        break;
                    default:
                        Log.Error("Image grab stopped. Unknown reason: {Reason}", e.Reason);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Grab stopped error");
            }
        }

        #endregion
        #endregion // Private definitions
    }
}
