/*
 * Opens Basler cameras by serial number, keeping a cached list of camera descriptions that starts
 * empty. A lookup scans the cache first. Only when that finds no match does it enumerate the
 * devices in the system again, store the new list and scan once more before throwing.
 */
using System;
using System.Collections.Generic;
using Basler.Pylon;

namespace BaslerManager.Assemblies
{
    internal static class BaslerDLL
    {
        /// <summary>
        /// Shared by every lookup, and only ever replaced as a whole by SearchDevicesInSystem.
        /// </summary>
        private static IEnumerable<ICameraInfo> CamerasAvailable;

        static BaslerDLL()
        {
            // Starting empty makes the first lookup miss, which forces an enumeration.
            CamerasAvailable = new List<ICameraInfo>();
        }

        internal static void SearchDevicesInSystem()
        {
            CamerasAvailable = GetCamerasInSystem();
        }

        internal static IEnumerable<ICameraInfo> GetCamerasInSystem()
        {
            return CameraFinder.Enumerate();
        }

        internal static ICamera SearchDevice(string serialNumber)
        {
            // Builds the camera from the serial number alone and never consults the cached list.
            return new Camera(serialNumber);
        }

        internal static ICamera? GetBaslerHandle(this IEnumerable<ICameraInfo> camerasAvailable, string serialNumber)
        {
            foreach (var cameraInfo in camerasAvailable)
            {
                // The key check skips descriptions without a serial number. The string comparison
                // is case sensitive, so "abc" does not match "ABC". Each match creates a new
                // Camera object.
                if (cameraInfo.ContainsKey(CameraInfoKey.SerialNumber) && cameraInfo[CameraInfoKey.SerialNumber].Equals(serialNumber))
                    return new Camera(cameraInfo);
            }
            return null;
        }

        internal static ICamera? GetBaslerHandle(string serialNumber)
        {
            var camera = GetBaslerHandle(CamerasAvailable, serialNumber);
            if (camera is null)
            {
                // A miss refreshes the cache once and a second miss throws, so this overload never
                // returns null.
                SearchDevicesInSystem();
                camera = GetBaslerHandle(CamerasAvailable, serialNumber);
                if (camera is null)
                    throw new InvalidOperationException("No matching camera found");
            }
            return camera;
        }
    }
}
