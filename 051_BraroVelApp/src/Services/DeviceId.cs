using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace BraroVel.App.Services
{
    /// <summary>
    /// This device (not the user): the main board's serial and the physical network cards, hashed.
    /// Slow on first use (WMI), so callers read it on a worker thread.
    /// </summary>
    public static class DeviceId
    {
        private static readonly Lazy<string> _value = new Lazy<string>(Compute);

        public static string Value => _value.Value;

        private static string Compute()
        {
            var parts = new StringBuilder(Environment.MachineName);
            try
            {
                using (var search = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                    foreach (var o in search.Get()) parts.Append('|').Append(Convert.ToString(o["SerialNumber"]).Trim());
            }
            catch { }
            try
            {
                // Only cards with a real address, in a fixed order, so the id does not change with the order Windows lists them.
                var macs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => n.GetPhysicalAddress().ToString()).Where(m => m.Length >= 12 && m != "000000000000")
                    .OrderBy(m => m, StringComparer.Ordinal);
                foreach (var m in macs) parts.Append('|').Append(m);
            }
            catch { }
            using (var sha = SHA256.Create())
                return "d-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(parts.ToString())), 0, 12).Replace("-", "").ToLowerInvariant();
        }
    }
}
