// Partly a stand-in: the sensors' USB driver installation (IsEyeris3Connected, IsEyeris2Connected,
// isEyeris3DriverInstalled, isEyeris2DriverInstalled, InstallDriver) can't be had here. No sensor
// is seen as connected without its driver (false), its driver counts as installed (true), and
// InstallDriver installs nothing (false). IsInstalled asks the virtual HID driver for real.
using System;
using System.Runtime.InteropServices;

namespace EyeRIS.Driver.Installer
{
    /// <summary>
    /// Questions about the drivers the program needs: the virtual HID driver (asked through its
    /// library multiHIDlib, as VirtualHID.HidDriver.IsInstalled does) and the sensors' USB drivers.
    /// The sensors' USB ids and driver packages are not part of this code, so no sensor is ever
    /// seen as connected without its driver, and there is nothing to install.
    /// </summary>
    public static class DriverInstaller
    {
        [DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool isInstalled();

        /// <summary>
        /// True when the virtual HID driver is installed; false also when its library is missing.
        /// </summary>
        public static bool IsInstalled()
        {
            try
            {
                return isInstalled();
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        public static bool IsEyeris3Connected() { return false; }
        public static bool isEyeris3DriverInstalled() { return true; }
        public static bool IsEyeris2Connected() { return false; }
        public static bool isEyeris2DriverInstalled() { return true; }

        public static bool InstallDriver(string model)
        {
            Console.WriteLine("No driver package for sensor model " + model);
            return false;
        }
    }
}
