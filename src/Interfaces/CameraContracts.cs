/*
 * Sets the contract between the application and a camera service: cameras are addressed by serial
 * number, and the service reports connection changes and grab errors through events that carry
 * that serial number. Single captures return a Bitmap, or a list of them, directly. Live capture
 * started for a set of serial numbers instead delivers each round as one list of
 * RetrievedBitmapSet through OnBitmapCollectionUpdated, pairing every frame with its camera.
 */
using System.Drawing;
using IDEA.Vision.Camera.Interfaces;

namespace IDEA.Vision.Camera
{
    public enum BaseDeviceType
    {
        USB,
        GigE,
        Undefined
    }

    public enum BalanceWhiteAuto
    {
        Off,
        Once,
        Continuous,
        NotAvailable
    }

    /// <summary>
    /// The state queries IsCameraOpen and IsCameraGrabbing take this per call and default to
    /// ThrowException; ReturnDefault makes them return their default value instead of throwing.
    /// </summary>
    public enum ReturnHandling
    {
        ThrowException,
        ReturnDefault
    }

    public delegate void OnCameraConnected(string serialNumber);
    public delegate void OnCameraDisconnected(string serialNumber);
    public delegate void OnCameraConnectionLost(string serialNumber);
    public delegate void OnImageGrabErrorEvent(string serialNumber, string details);
    public delegate void OnImageGrabbedEvent(string serialNumber, Bitmap bitmap);
    /// <summary>
    /// One list per live-capture round, with one set per camera that delivered a frame; the
    /// example's handler disposes each Bitmap after use.
    /// </summary>
    public delegate void BitmapCollectionUpdatedEvent(List<RetrievedBitmapSet> bitmapSets);

    /// <summary>
    /// One camera's frame of a live-capture round.
    /// </summary>
    public class RetrievedBitmapSet
    {
        public string SerialNumber { get; }
        public Bitmap Bitmap { get; }

        public RetrievedBitmapSet(string serialNumber, Bitmap bitmap)
        {
            SerialNumber = serialNumber;
            Bitmap = bitmap;
        }
    }

    /// <summary>
    /// A camera as the camera service holds it.
    /// </summary>
    public interface IBaseCamera
    {
        string SerialNumber { get; }
        bool NeedsReconnection();
        bool AttemptReconnection();
        Bitmap? Capture(int timeout);
    }

    /// <summary>
    /// The camera service as the application holds it.
    /// </summary>
    public interface ICameraService
    {
        event OnCameraConnected OnConnected;
        event OnCameraDisconnected OnDisconnected;
        event OnCameraConnectionLost OnConnectionLost;
        event OnImageGrabErrorEvent OnImageGrabError;
        event BitmapCollectionUpdatedEvent OnBitmapCollectionUpdated;

        void RegisterCamera(string serialNumber, bool openDevice = true);
        void DeregisterCamera(string serialNumber);
        void DeregisterAllCameras();
        bool IsCameraRegistered(string serialNumber);
        bool IsCameraOpen(string serialNumber, ReturnHandling returnHandling = ReturnHandling.ThrowException);
        bool IsCameraGrabbing(string serialNumber, ReturnHandling returnHandling = ReturnHandling.ThrowException);
        void OpenCamera(string serialNumber);
        void CloseCamera(string serialNumber);
        void ConfigureCamera(string serialNumber, ICameraProperties cameraProps);
        /// <summary>
        /// Unlike ConfigureCamera, which takes the full ICameraProperties, a reconfiguration
        /// carries only pixel type, flips and region, so exposure, gains, gamma, binning and white
        /// balance are not part of its argument.
        /// </summary>
        void ReConfigureCamera(string serialNumber, ICameraSingleProperties cameraProperties);
        void SetCameraOrientation(string serialNumber, bool flipX, bool flipY);
        Bitmap Capture(string serialNumber, int captureTimeout);
        List<Bitmap> Capture(IEnumerable<string> serialNumbers, int captureTimeout);
        List<Bitmap> CaptureAllCameras(int captureTimeout);
        void StartLiveCapture(IEnumerable<string> serialNumbers);
        void StopLiveCapture(IEnumerable<string> serialNumbers);
        Dictionary<int, string> GetAvailablePixelTypes();
    }
}
