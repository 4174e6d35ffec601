// Stand-in for the sign-in library's Amazon.Auth.Map.Mac.DeviceInfo: this machine's identifiers, null where the machine does not expose one.
using System;
using System.IO;

namespace Amazon.Auth.Map.Mac
{
    public static class DeviceInfo
    {
        /// <summary>
        /// The machine id (systemd or D-Bus) in UUID form.
        /// </summary>
        public static string HardwareUuid
        {
            get
            {
                var id = ReadFirst("/etc/machine-id", "/var/lib/dbus/machine-id");
                Guid guid;
                return id != null && Guid.TryParseExact(id, "N", out guid) ? guid.ToString("D").ToUpperInvariant() : null;
            }
        }

        /// <summary>
        /// The board's serial number from the firmware tables.
        /// </summary>
        public static string SerialNumber
        {
            get { return ReadFirst("/sys/class/dmi/id/product_serial", "/sys/class/dmi/id/board_serial"); }
        }

        static string ReadFirst(params string[] paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    var text = File.ReadAllText(path).Trim();
                    if (text.Length > 0)
                    {
                        return text;
                    }
                }
                catch (Exception)
                {
                    // missing or unreadable: try the next one
                }
            }
            return null;
        }
    }
}
