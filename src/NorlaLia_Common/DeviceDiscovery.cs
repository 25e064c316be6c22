/*
 * Builds a Windows-style hardware id for a Linux hidraw interface from sysfs files. It returns
 * null instead of throwing when a file is missing, unreadable or malformed.
 */
using System;
using System.IO;
using System.Linq;

namespace NorlaLia_Common
{
    public static class DeviceDiscovery
    {
        // A hidraw node's device names its ids in its uevent (HID_ID=bus:vendor:product); its USB device holds bcdDevice.
        public static string[] GetHadwareIdsFromInterfaceName(string interfaceName)
        {
            try
            {
                // GetFileName keeps only the node name, so /dev/hidraw3 leads to
                // /sys/class/hidraw/hidraw3/device.
                string devicePath = Path.Combine("/sys/class/hidraw", Path.GetFileName(interfaceName), "device");
                string hidId = File.ReadAllLines(Path.Combine(devicePath, "uevent")).FirstOrDefault(l => l.StartsWith("HID_ID="));
                if (hidId == null)
                {
                    return null;
                }
                string[] ids = hidId.Substring("HID_ID=".Length).Split(':');
                string revision = File.ReadAllText(Path.Combine(devicePath, "..", "..", "bcdDevice")).Trim();
                // For HID_ID=0003:00001234:00005678 and revision 0100, the first four digits of
                // each id are dropped, giving HID\VID_1234&PID_5678&REV_0100.
                return new[] { "HID\\VID_" + ids[1].Substring(4) + "&PID_" + ids[2].Substring(4) + "&REV_" + revision };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                return null;
            }
        }
    }
}
