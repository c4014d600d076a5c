using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using IDEA.MVVM;
using IDEA.Vision.Camera;
using IDEA.Vision.Camera.Interfaces;
using System.Collections.ObjectModel;
using BaslerManager.Controller;
using BaslerManager.Enums;
using Serilog;

namespace BaslerManager.Services
{
    /// <summary>
    /// Owns the registered cameras, a background reconnection loop and the live-capture collection
    /// that reports one frame per camera. Dispose stops the loop and deregisters every camera.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class BaslerService : BindableBase, ICameraService, IDisposable
    {
        private readonly object _locker = new object();
        private ObservableCollection<IBaseCamera> _cameraCollection;
        public ObservableCollection<IBaseCamera> CameraCollection
        {
            get => _cameraCollection;
            set => SetProperty(ref _cameraCollection, value);
        }

        /// <summary>
        /// Starts at zero with a maximum of one, so the reconnection loop idles until a lost
        /// connection releases it. A release while the count is already one would throw, which is
        /// why the release is guarded.
        /// </summary>
        private readonly SemaphoreSlim _reconnectionSemaphore;
        /// <summary>
        /// Volatile so the background loop sees the flag set by Dispose without a lock. The loop
        /// notices it within about one second.
        /// </summary>
        private volatile bool _disposingDisconnectionTask;

        /// <summary>
        /// Holds at most one set per serial number during a live-capture round. It is cleared after
        /// each notification.
        /// </summary>
        private readonly ICollection<RetrievedBitmapSet> _bitmapsCollected;
        /// <summary>
        /// Its count is the number of cameras in the current live round. It is null until
        /// StartLiveCapture has started its cameras, and frames that arrive before then are dropped.
        /// </summary>
        private CountdownEvent? _bitmapCountdownEvent;

        public event OnCameraConnected OnConnected;
        public event OnCameraDisconnected OnDisconnected;
        public event OnCameraConnectionLost OnConnectionLost;
        public event OnImageGrabErrorEvent OnImageGrabError;
        public event BitmapCollectionUpdatedEvent OnBitmapCollectionUpdated;

        public BaslerService()
        {
            this._reconnectionSemaphore = new SemaphoreSlim(0, 1);
            this._cameraCollection = new ObservableCollection<IBaseCamera>();
            this._bitmapsCollected = new List<RetrievedBitmapSet>();
            // Runs before the background loop starts, so the device search happens on the
            // constructing thread.
            Assemblies.BaslerDLL.SearchDevicesInSystem();

            // Long-running loop. It only ends after Dispose sets the flag, and it keeps running
            // for the whole life of the service.
            Task.Factory.StartNew(this.CheckCamerasDisconnectionTasks);
            this._disposingDisconnectionTask = false;
        }

        #region Reconnection
        private void CheckCamerasDisconnectionTasks()
        {
            while (true)
            {
                // The one-second timeout keeps the loop polling the dispose flag even when no
                // connection has been lost.
                bool semaphorePermission = this._reconnectionSemaphore.Wait(1_000);

                // Checked after every wait, so disposal is noticed whether the wait timed out or
                // was released.
                if (this._disposingDisconnectionTask)
                {
                    break;
                }

                if (semaphorePermission)
                {
                    this.AttemptCamerasReconnectionUntilFinished();
                }
            }
        }

        /// <summary>
        /// Blocks the background thread until every camera that needs it has reconnected, retrying
        /// once a second. The dispose flag is not checked in here, so disposal only takes effect
        /// after this returns.
        /// </summary>
        private void AttemptCamerasReconnectionUntilFinished()
        {
            while (true)
            {
                if (this.ReconnectDisconnectedCameras())
                {
                    return;
                }

                Thread.Sleep(1_000);
            }
        }

        /// <summary>
        /// Returns true only when no camera still needs reconnection after this pass. With no
        /// cameras it returns true.
        /// </summary>
        private bool ReconnectDisconnectedCameras()
        {
            var allReconnected = true;

            // A copy is iterated, since cameras can be registered or deregistered meanwhile.
            foreach (var camera in this._cameraCollection.ToList())
            {
                if (!camera.NeedsReconnection() || camera.AttemptReconnection())
                {
                    continue;
                }

                allReconnected = false;
            }

            return allReconnected;
        }
        #endregion

        #region Pylon event handlers
        /// <summary>
        /// Live-capture handler that keeps only the first frame from each camera per round. Any
        /// later frame from the same camera, and every frame outside a round, is disposed here
        /// because nothing else would own it.
        /// </summary>
        private void OnBitmapGrabbed(string serialNumber, Bitmap bitmap)
        {
            // Every check runs inside the lock, so no duplicate slips past when two frames from
            // one camera arrive at once, and StartLiveCapture cannot change the round meanwhile.
            lock(this._locker)
            {
                if (this._bitmapCountdownEvent == null)
                {
                    Log.Debug("Bitmap countdown event is null");
                    bitmap.Dispose();
                    return;
                }

                var alreadyCollected = this._bitmapsCollected.Any(x => x.SerialNumber == serialNumber);

                if (alreadyCollected)
                {
                    bitmap.Dispose();
                    return;
                }

                var set = new RetrievedBitmapSet(serialNumber, bitmap);
                this._bitmapsCollected.Add(set);
                // Signal is called once per distinct camera. The event becomes set when every
                // camera counted at start has delivered a frame.
                _bitmapCountdownEvent.Signal();

                if (!_bitmapCountdownEvent.IsSet)
                {
                    return;
                }

                // Fires only when the round is complete. For example, with three cameras the third
                // distinct frame triggers the notification.
                NotifyBitmapCollection();
            }
        }

        /// <summary>
        /// Subscribers get a new list of new set objects that still share the same Bitmap
        /// instances. The internal list is cleared without disposing them, so the subscriber owns
        /// the bitmaps from here on.
        /// </summary>
        private void NotifyBitmapCollection()
        {
            OnBitmapCollectionUpdated?.Invoke(this._bitmapsCollected.Select(s => new RetrievedBitmapSet(s.SerialNumber, s.Bitmap)).ToList());
            // Reset restores the initial count, so the next round waits for the same number of
            // cameras.
            this._bitmapCountdownEvent?.Reset();
            this._bitmapsCollected.Clear();
        }

        /// <summary>
        /// Callback invoked when Basler device connects.
        /// </summary>
        /// <param name="serialNumber">Basler device serial number.</param>
        private void OnBaslerConnected(string serialNumber)
        {
            Log.Information("Camera with S/N '{@SerialNumber}' connected.", serialNumber);
            OnConnected?.Invoke(serialNumber);
        }

        /// <summary>
        /// Callback invoked by the device when it disconnects.
        /// </summary>
        /// <param name="serialNumber">Basler device serial number.</param>
        private void OnBaslerDisconnected(string serialNumber)
        {
            Log.Information("Camera with S/N '{@SerialNumber}' disconnected.", serialNumber);
            OnDisconnected?.Invoke(serialNumber);
        }

        /// <summary>
        /// Callback invoked if the device has its connection lost.
        /// </summary>
        /// <param name="serialNumber">Basler device serial number.</param>
        private void OnBaslerConnectionLost(string serialNumber)
        {
            // Wakes the reconnection loop only if it is idle. Without this check, a second release
            // would exceed the semaphore's maximum of one and throw. The lock keeps two cameras
            // that lose their link at once from both passing the check.
            lock (this._reconnectionSemaphore)
            {
                if (this._reconnectionSemaphore.CurrentCount == 0)
                {
                    Log.Information("Resuming reconnection tasks...");
                    this._reconnectionSemaphore.Release();
                }
            }

            OnConnectionLost?.Invoke(serialNumber);
        }

        /// <summary>
        /// Callback invoked if an error occurs while grabbing an image.
        /// </summary>
        /// <param name="serialNumber">Basler device serial number.</param>
        /// <param name="details">Error details.</param>
        private void OnBaslerImageGrabError(string serialNumber, string details)
        {
            Log.Error("Image grab stopped with error at SN '{SerialNumber}': {ErrorMsg}", serialNumber, details);
            OnImageGrabError?.Invoke(serialNumber, details);
        }
        #endregion

        private BaslerController? GetCameraObject(string serialNumber)
        {
            if (this._cameraCollection.Count < 1)
            {
                return null;
            }

            // The cast assumes every entry in the collection is a BaslerController, which holds as
            // long as RegisterCamera is the only thing that adds entries.
            return (BaslerController?)this._cameraCollection.FirstOrDefault(x => x.SerialNumber == serialNumber);
        }

        /// <summary>
        /// Stops grabbing before disconnecting, and unhooks every handler so a removed controller
        /// can no longer raise service events. A failed stop is logged and disposal continues.
        /// </summary>
        private void DisposeDevice(BaslerController? ctrl)
        {
            if (ctrl == null)
            {
                return;
            }

            try
            {
                if (ctrl.IsConnected)
                {
                    ctrl.StopLiveCapture();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error stopping live capture on device with S/N '{SerialNumber}'.", ctrl.SerialNumber);
            }

            ctrl.Disconnect();
            ctrl.OnConnected -= this.OnBaslerConnected;
            ctrl.OnDisconnected -= this.OnBaslerDisconnected;
            ctrl.OnConnectionLost -= OnBaslerConnectionLost;
            ctrl.OnImageGrabError -= OnBaslerImageGrabError;
            ctrl.OnImageGrabbed -= OnBitmapGrabbed;
        }

        /// <summary>
        /// Add a camera to the list of registered cameras.
        /// </summary>
        /// <param name="serialNumber">Camera Serial Number.</param>
        /// <param name="openDevice">Open device after registering.</param>
        public void RegisterCamera(string serialNumber, bool openDevice = true)
        {
            // if not registered, create basler object
            if (!IsCameraRegistered(serialNumber))
            {
                // The events are wired before any connect attempt can raise them.
                var newBaslerCamera = new BaslerController(serialNumber);
                this._cameraCollection.Add(newBaslerCamera);

                newBaslerCamera.OnConnected += this.OnBaslerConnected;
                newBaslerCamera.OnDisconnected += this.OnBaslerDisconnected;
                newBaslerCamera.OnConnectionLost += this.OnBaslerConnectionLost;
                newBaslerCamera.OnImageGrabError += this.OnBaslerImageGrabError;
                newBaslerCamera.OnImageGrabbed += this.OnBitmapGrabbed;
            }

            if (openDevice)
            {
                var camera = GetCameraObject(serialNumber) ?? throw new InvalidOperationException($"Could not register device with serial number: {serialNumber}.");

                // this will only take place once
                if (!camera.IsConnected)
                {
                    // Connects only when not already connected, so calling RegisterCamera again is
                    // harmless.
                    camera.Connect(serialNumber, 1200);
                }
            }
        }

        /// <summary>
        /// Removes and Closes any registered camera.
        /// </summary>
        /// <param name="serialNumber">Camera Serial Number.</param>
        public void DeregisterCamera(string serialNumber)
        {
            if (this._cameraCollection.Count < 1)
            {
                return;
            }

            var camera = this.GetCameraObject(serialNumber);
            if (camera == null)
            {
                return;
            }

            this.DisposeDevice(camera);
            var removalSuccess = this._cameraCollection.Remove(camera);
            Log.Warning("Basler device with SN '{SerialNumber}' successfully removed: '{Success}'.", serialNumber, removalSuccess);
        }

        /// <summary>
        /// This method closes any registered device and removes them from the camera collection.
        /// </summary>
        public void DeregisterAllCameras()
        {
            // Disposes every camera first and then clears the collection once, which avoids
            // changing the collection while iterating over it.
            foreach (var camera in this.CameraCollection.Cast<BaslerController>())
            {
                if (camera != null)
                {
                    this.DisposeDevice(camera);
                }
            }

            this.CameraCollection.Clear();
        }

        #region status checkers
        /// <summary>
        /// Verify if a camera is registered.
        /// </summary>
        /// <param name="serialNumber">Camera SN.</param> 
        public bool IsCameraRegistered(string serialNumber)
        {
            if (this._cameraCollection.Count < 1)
            {
                return false;
            }

            if (this.GetCameraObject(serialNumber) == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Verify if a camera device is opened.
        /// </summary>
        /// <param name="serialNumber">Camera SN.</param>
        /// <returns>Open/close status.</returns>
        public bool IsCameraOpen(string serialNumber, ReturnHandling returnHandling = ReturnHandling.ThrowException)
        {
            var basCam = this.GetCameraObject(serialNumber);
            if (basCam == null)
            {
                if (returnHandling == ReturnHandling.ReturnDefault) return false;
                    
                throw new InvalidOperationException($"Basler with serial number '{serialNumber}' is not registered.");
            }
            return basCam.IsConnected;
        }

        /// <summary>
        /// Verify if a camera device is grabbing images.
        /// </summary>
        /// <param name="serialNumber">Camera SN.</param>
        /// <returns>Grabbing status.</returns>
        public bool IsCameraGrabbing(string serialNumber, ReturnHandling returnHandling = ReturnHandling.ThrowException)
        {
            var basCam = this.GetCameraObject(serialNumber);
            if (basCam == null)
            {
                if (returnHandling == ReturnHandling.ReturnDefault) return false;
                    
                throw new InvalidOperationException($"Basler with serial number '{serialNumber}' is not registered.");
            }
            return basCam.IsGrabbing;
        }
        #endregion

        /// <summary>
        /// Open a camera device.
        /// </summary>
        /// <param name="serialNumber">Camera SN.</param>
        public void OpenCamera(string serialNumber)
        {
            var basCam = this.GetCameraObject(serialNumber) ?? throw new InvalidOperationException($"Could not open Basler device. Basler with serial number '{serialNumber}' is not registered.");
            if (!basCam.IsConnected)
            {
                basCam.Connect(serialNumber, 1200);
            }
        }

        /// <summary>
        /// Close an open camera device.
        /// </summary>
        /// <param name="serialNumber">Camera SN.</param>
        public void CloseCamera(string serialNumber)
        {
            var basCam = this.GetCameraObject(serialNumber) ?? throw new InvalidOperationException($"Could not close Basler device. Basler with serial number '{serialNumber}' is not registered.");
            basCam.Disconnect();
        }

        #region Configuration and capture
        /// <summary>
        /// Configures camera by setting its image properties, connecting it first if it has never been connected.
        /// </summary>
        /// <param name="serialNumber">Camera Serial Number.</param>
        /// <param name="cameraProps"></param>
        public void ConfigureCamera(string serialNumber, ICameraProperties cameraProps)
        {
            if (cameraProps == null)
            {
                throw new ArgumentNullException(nameof(cameraProps), "Camera properties are null.");
            }

            var basCam = this.GetCameraObject(serialNumber);
            if (basCam == null)
            {
                throw new InvalidOperationException($"Could not configure Basler device. Basler with serial number '{serialNumber}' is not registered.");
            }

            // Connects automatically only on first use. A camera that has since disconnected is
            // left disconnected, and configuring it is left to the controller.
            if (!basCam.HasConnectedAtLeastOnce && !basCam.IsConnected)
            {
                basCam.Connect(serialNumber, 1200);
            }

            basCam.ConfigureCamera(cameraProps);
        }

        /// <summary>
        /// Configure image properties for a registered camera.
        /// </summary>
        /// <param name="serialNumber">Camera Serial Number.</param>
        /// <param name="cameraProperties"></param>
        public void ReConfigureCamera(string serialNumber, ICameraSingleProperties cameraProperties)
        {
            var basCam = this.GetCameraObject(serialNumber);
            if (basCam == null)
            {
                throw new InvalidOperationException($"Could not re-configure Basler device. Basler with serial number '{serialNumber}' is not registered.");
            }

            basCam.ReconfigureCamera(cameraProperties);
        }

        /// <summary>
        /// Configure image orientation for a Registered camera.
        /// </summary>
        /// <param name="serialNumber">Camera Serial Number</param>
        /// <param name="flipX">Inverted horizontally.</param>
        /// <param name="flipY">Inverted vertically.</param>
        public void SetCameraOrientation(string serialNumber, bool flipX, bool flipY)
        {
            var basCam = GetCameraObject(serialNumber);
            // Throws NullReferenceException if the serial number is not registered, since there is
            // no registration check here.
            basCam!.SetOrientation(flipX, flipY);
        }

        /// <summary>
        /// Capture and return a bitmap image from the device.
        /// </summary>
        /// <param name="serialNumber">Camera SN.</param>
        /// <param name="captureTimeout">Timeout in milliseconds.</param>
        /// <returns>Captured image.</returns>
        public Bitmap Capture(string serialNumber, int captureTimeout)
        {
            var basCam = this.GetCameraObject(serialNumber) ?? throw new InvalidOperationException($"Could not capture image. Basler with serial number '{serialNumber}' is not registered.");
            // This gives one attempt plus three retries, four attempts in total, with 200 ms
            // between them. The last failure is rethrown.
            var retry = 3;

            while (true)
            {
                try
                {
                    return basCam.Capture(captureTimeout);
                }
                catch(Exception ex)
                {
                    if (retry-- <= 0)
                    {
                        Log.Error(ex, "Cannot perform capture in camera {SerialNumber}", serialNumber);
                        throw;
                    }
                    Log.Error(ex, "Cannot perform capture in camera {SerialNumber}. Retrying...", serialNumber);
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Cameras that fail after their retries are logged and skipped. The result may therefore
        /// be shorter than the input and no longer lines up with it by index.
        /// </summary>
        public List<Bitmap> Capture(IEnumerable<string> serialNumbers, int captureTimeout)
        {
            var images = new List<Bitmap>();
            foreach (var serialNumber in serialNumbers)
            {
                try
                {
                    var image = this.Capture(serialNumber, captureTimeout);
                    images.Add(image);
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "Cannot perform capture in camera {SerialNumber}", serialNumber);
                }
            }
            return images;
        }

        /// <summary>
        /// Start a live capture session using the specified camera.
        /// </summary>
        /// <param name="serialNumber">Camera Serial Number.</param>
        private void StartLiveCapture(string serialNumber)
        {
            var basCam = this.GetCameraObject(serialNumber);
            if (basCam == null)
            {
                throw new InvalidOperationException($"Could not start live capture. Basler with serial number '{serialNumber}' is not registered.");
            }

            basCam.StartLiveCapture();
        }

        /// <summary>
        /// Stop a live capture session using the specified camera.
        /// </summary>
        /// <param name="serialNumber">Camera Serial Number.</param>
        private void StopLiveCapture(string serialNumber)
        {
            var basCam = this.GetCameraObject(serialNumber);
            if (basCam == null)
            {
                throw new InvalidOperationException($"Could not stop live capture. Basler with serial number '{serialNumber}' is not registered.");
            }

            basCam.StopLiveCapture();
        }

        /// <summary>
        /// Capture and return a bitmap image from every registered device.
        /// </summary>
        /// <param name="captureTimeout">Timeout in milliseconds.</param>
        /// <returns>Captured images.</returns>
        public List<Bitmap> CaptureAllCameras(int captureTimeout)
        {
            var images = new List<Bitmap>();
            // Fills the list with 1x1 placeholders up front, so each parallel worker only assigns
            // its own index and no two workers add to the list at once.
            for(var i = 0; i < CameraCollection.Count; i++)
            {
                images.Add(new(1, 1));
            }

            try
            {
                // Each camera retries independently, four attempts in total. If any camera fails
                // for good, the aggregate error is rethrown with only the first inner message, and
                // the bitmaps are disposed.
                Parallel.For(0, CameraCollection.Count, idx =>
                {
                    var retry = 3;

                    while (true)
                    {
                        try
                        {
                            var placeholder = images[idx];
                            images[idx] = CameraCollection[idx].Capture(captureTimeout);
                            placeholder.Dispose();
                        }
                        catch (Exception ex)
                        {
                            if (retry-- <= 0)
                            {
                                Log.Error(ex, "Cannot perform capture in camera {SerialNumber}", CameraCollection[idx].SerialNumber);
                                throw;
                            }
                            Log.Error(ex, "Cannot perform capture in camera {SerialNumber}. Retrying...", CameraCollection[idx].SerialNumber);
                            Thread.Sleep(200);
                            continue;
                        }
                        break;
                    }
                });
            }
            catch (Exception ex)
            {
                images.ForEach(image => image.Dispose());
                throw new InvalidOperationException("One or more error occurred capturing all cameras. " + ex.InnerException!.Message);
            }

            return images;
        }

        public void StartLiveCapture(IEnumerable<string> serialNumbers)
        {
            if (serialNumbers == null)
            {
                throw new ArgumentNullException(nameof(serialNumbers));
            }

            // Frames are dropped while the cameras start. Bitmaps left over from an unfinished
            // earlier round are disposed here, because they were never handed to a subscriber.
            lock (this._locker)
            {
                this._bitmapCountdownEvent = null;
                ClearBitmapsCollected();
            }

            // The count is the number of distinct cameras that started, so a serial number that
            // fails to start, or appears twice, does not keep the round from completing.
            var started = 0;
            foreach (var serialNumber in serialNumbers.Distinct())
            {
                try
                {
                    this.StartLiveCapture(serialNumber);
                    started++;
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "Cannot start live capture with camera '{SerialNumber}'", serialNumber);
                }
            }

            lock (this._locker)
            {
                this._bitmapCountdownEvent = new CountdownEvent(started);
            }
        }

        public void StopLiveCapture(IEnumerable<string> serialNumbers)
        {
            if (serialNumbers == null)
            {
                throw new ArgumentNullException(nameof(serialNumbers));
            }

            foreach (var serialNumber in serialNumbers)
            {
                try
                {
                    this.StopLiveCapture(serialNumber);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Cannot stop live capture with camera '{SerialNumber}'", serialNumber);
                }
            }
        }

        private void ClearBitmapsCollected()
        {
            foreach (var set in this._bitmapsCollected)
            {
                set.Bitmap?.Dispose();
            }
            this._bitmapsCollected.Clear();
        }
        #endregion

        /// <summary>
        /// Retrieves available pixel types.
        /// </summary>
        /// <returns>Dictionary with pixel types.</returns>
        public Dictionary<int, string> GetAvailablePixelTypes()
        {
            // Groups by numeric value so that enum aliases sharing a value keep only their first
            // name. Without this, ToDictionary would throw on duplicate keys.
            return Enum.GetValues<BaslerPixelType>().Select(s => new { Value = (int)s, Name = s.ToString() }).GroupBy(s => s.Value)
                .Select(s => s.First()).ToDictionary(k => k.Value, v => v.Name);
        }

        public void Dispose()
        {
            this.DeregisterAllCameras();
            // Set after the cameras are deregistered, so the loop may run one more pass over an
            // already empty collection.
            this._disposingDisconnectionTask = true;
        }
    }
}
