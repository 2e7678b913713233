/*
 * Lists USB Plug and Play devices through WMI and keeps those the licence manager accepts as
 * released hardware, judged by name, vendor ID and product ID. For each such device it adds one to
 * the registry count of its model under its family. Counted is the only state: a device is counted
 * at most once per window, and only within the life of the same instance.
 */
namespace Rensavel.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Management;
    using System.Text.RegularExpressions;

    internal class WMIDevices
    {
        protected LisenceMgr MngLicense = null;
        // When each released device was last counted, by DeviceID.
        protected Dictionary<string, DateTime> Counted = new Dictionary<string, DateTime>();

        public WMIDevices(LisenceMgr mngLicense)
        {
            this.MngLicense = mngLicense;
        }

        /// <summary>
        /// Counts each attached USB device of a released model that was not counted within window.
        /// </summary>
        public void UpdatedHardwareUsage(TimeSpan window)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, Name FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        string id = (string)device["DeviceID"];
                        string name = (string)device["Name"];
                        // For example, a DeviceID containing VID_04A9&PID_1905 gives group 1 =
                        // 04A9 and group 2 = 1905; a DeviceID without both IDs is skipped.
                        Match usb = Regex.Match(id, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                        string family;
                        if (!usb.Success ||
                            !this.MngLicense.IsReleasedHardware(name, usb.Groups[1].Value, usb.Groups[2].Value, out family))
                            continue;

                        DateTime last;
                        // With a one-hour window, a device counted at 10:00 is skipped until
                        // 11:00. The time is recorded before the registry write, so a failed write
                        // is not retried within the window.
                        if (this.Counted.TryGetValue(id, out last) && DateTime.UtcNow - last < window) continue;
                        this.Counted[id] = DateTime.UtcNow;
                        Helpers.UpdateScanningHardwareCounts(name, family);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, for example WMI being unavailable, ends the whole scan and is only
                // logged.
                EventLog.WriteEntry("RensavelLicMngr", "WMIDevices::UpdatedHardwareUsage()::Exception() = " + e.Message);
            }
        }
    }
}
