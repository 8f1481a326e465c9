/*
 * Gathers discovery results for one LAN host into a single record. Each merged DiscoveryItem adds
 * its port, sorts it into the pairing or ADB set, and can replace the name. The collected ports
 * and name then give a guessed device category, a browser URL and a display line passed through
 * Localizer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Seltaro
{
    internal class LanDevice
    {
        public string Host;
        public string Name = "";
        public string Note = "";
        public HashSet<int> Ports = new HashSet<int>();
        public SortedSet<int> AdbPorts = new SortedSet<int>();
        public SortedSet<int> PairPorts = new SortedSet<int>();
        public bool Gateway;

        public static string HostOf(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint)) return "";
            Uri u;
            if (Uri.TryCreate(endpoint, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https"))
                return u.Host;
            var i = endpoint.LastIndexOf(':');
            return i > 0 ? endpoint.Substring(0, i) : endpoint;
        }

        public static bool IsSaved(string host, IEnumerable<Device> saved)
        {
            return saved.Any(d => string.Equals(HostOf(d.Address), host, StringComparison.OrdinalIgnoreCase));
        }

        public void Merge(DiscoveryItem item)
        {
            // The text after the last colon (the whole address if there is none) must parse as an
            // integer, or int.Parse throws.
            var port = int.Parse(item.Address.Substring(item.Address.LastIndexOf(':') + 1));
            Ports.Add(port);
            if (!string.IsNullOrWhiteSpace(item.Name)) Name = item.Name;
            // Pairing wins, so a port flagged for pairing is never also recorded as an ADB port.
            if (item.Pairing) PairPorts.Add(port);
            else if (item.Adb || (item.Kind ?? "").Contains("ADB")) AdbPorts.Add(port);
        }

        public string Type
        {
            get
            {
                var n = Name.ToLowerInvariant();
                // Checks run in order and the first match wins, so a gateway exposing 445 is still
                // reported as a router; the Chinese results are keys for Localizer.Translate.
                if (Gateway || n.Contains("router") || n.Contains("gateway")) return "路由或网关设备";
                if (n.Contains("synology") || n.Contains("qnap") || n.Contains("nas") || Ports.Contains(445)) return "疑似 NAS";
                if (n.Contains("camera") || Ports.Contains(554)) return "摄像或视频服务";
                if (Ports.Contains(8008) || Ports.Contains(8009) || n.Contains("bravia") || n.Contains("电视")) return "电视或投屏设备";
                if (AdbPorts.Count > 0 || PairPorts.Count > 0) return "疑似 Android 设备";
                return "网络设备";
            }
        }

        public string WebUrl
        {
            get
            {
                foreach (var port in new[] { 443, 8443, 80, 8080 })
                    if (Ports.Contains(port)) return (port == 443 || port == 8443 ? "https" : "http") + "://" + Host + ":" + port + "/";
                return "";
            }
        }

        public override string ToString()
        {
            return Host + "   ·   " + Localizer.Translate(Type) + "   ·   " + string.Join(", ", Ports.OrderBy(x => x)) + (Name.Length > 0 ? "   ·   " + Name : "") + "   ·   " + Localizer.Translate("待连接确认");
        }
    }
}
