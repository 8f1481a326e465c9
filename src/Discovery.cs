// LAN discovery: adb's mDNS answers, a TCP connect scan of service ports, and this machine's IPv4 ranges.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Seltaro {
internal class DiscoveryItem {
    public string Address, Name = "", Kind = "";
    public bool Adb, Pairing;
}

internal static class Discovery {
    // The ports whose services LanDevice names: web, NAS, camera and cast.
    static readonly int[] ServicePorts = { 80, 443, 8080, 8443, 445, 554, 8008, 8009 };

    // Lines read "NAME  _service._tcp.  host:port"; the header and anything else are skipped.
    public static List<DiscoveryItem> ParseMdns(string output) {
        var items = new List<DiscoveryItem>();
        foreach (var line in (output ?? "").Split('\n')) {
            var m = Regex.Match(line.Trim(), @"^(.+?)\s+(_[A-Za-z0-9-]+\._(?:tcp|udp))\.?\s+(\S+:\d{1,5})$");
            if (!m.Success) continue;
            var kind = m.Groups[2].Value;
            items.Add(new DiscoveryItem { Name = m.Groups[1].Value, Kind = kind, Address = m.Groups[3].Value, Pairing = kind == "_adb-tls-pairing._tcp", Adb = kind == "_adb-tls-connect._tcp" || kind == "_adb._tcp" });
        }
        return items;
    }

    // Tries port and the service ports of every address, 64 connects at a time; found and progress
    // are called from worker threads.
    public static async Task ScanServices(IList<string> addresses, int port, CancellationToken token, Action<DiscoveryItem> found, Action<int, int> progress, int? timeoutMs) {
        var ports = new[] { port }.Concat(ServicePorts.Where(p => p != port)).ToArray();
        var gate = new SemaphoreSlim(64);
        int done = 0;
        await Task.WhenAll(addresses.Select(async host => {
            await Task.WhenAll(ports.Select(async p => {
                await gate.WaitAsync(token);
                try { if (await Open(host, p, timeoutMs ?? 400, token)) found(new DiscoveryItem { Address = host + ":" + p, Kind = p == port ? "ADB" : "TCP", Adb = p == port }); }
                finally { gate.Release(); }
            }));
            progress(Interlocked.Increment(ref done), addresses.Count);
        }));
    }

    static async Task<bool> Open(string host, int port, int timeoutMs, CancellationToken token) {
        using (var client = new TcpClient()) {
            var connect = client.ConnectAsync(host, port);
            // A connect left behind fails once the client is disposed; that failure is observed here.
            connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            var first = await Task.WhenAny(connect, Task.Delay(timeoutMs, token));
            token.ThrowIfCancellationRequested();
            return first == connect && connect.Status == TaskStatus.RanToCompletion;
        }
    }
}

// One IPv4 network of this machine; one larger than /24 is cut to the /24 around Local.
internal class LanRange {
    public readonly string Local;
    public readonly bool Limited;
    readonly uint first, last;

    public LanRange(IPAddress address, int prefix) {
        var b = address.GetAddressBytes();
        uint ip = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        Local = address.ToString();
        Limited = prefix < 24;
        uint mask = uint.MaxValue << (32 - Math.Max(24, Math.Min(32, prefix)));
        first = (ip & mask) + 1;
        last = (ip | ~mask) - 1;
    }

    public static List<LanRange> Current() {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && a.IPv4Mask != null)
            .Select(a => new LanRange(a.Address, a.IPv4Mask.GetAddressBytes().Sum(x => Convert.ToString(x, 2).Count(c => c == '1'))))
            .ToList();
    }

    // Every address between the network and broadcast addresses.
    public IEnumerable<string> Hosts() {
        for (long a = first; a <= last; a++) yield return new IPAddress(new[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a }).ToString();
    }
}
}
