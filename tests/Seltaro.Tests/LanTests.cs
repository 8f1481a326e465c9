/*
 * Tests discovery without leaving the machine. It runs a TCP scan against loopback listeners and
 * parses mdns listings into items merged into LanDevice summaries. It also checks LanRange host
 * lists for small and large networks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Seltaro.Tests
{
    /// <summary>Only 127.0.0.1 is ever scanned; LanRange is checked as arithmetic.</summary>
    public class LanTests
    {
        [Fact]
        public void ScanFindsOpenPortsOnlyAndReportsProgress()
        {
            // Port 0 lets the system choose a free port; the second listener is stopped at once so
            // its port is known to be closed.
            var open = new TcpListener(IPAddress.Loopback, 0); open.Start();
            var closed = new TcpListener(IPAddress.Loopback, 0); closed.Start(); int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port; closed.Stop();
            int port = ((IPEndPoint)open.LocalEndpoint).Port;
            var found = new List<DiscoveryItem>(); var steps = new List<string>();
            // The same host listed twice yields two hits, and progress ends at 2/2. An open port
            // is reported as ADB whatever listens on it. The callbacks lock their lists.
            Discovery.ScanServices(new[] { "127.0.0.1", "127.0.0.1" }, port, CancellationToken.None, x => { lock (found) found.Add(x); }, (d, t) => { lock (steps) steps.Add(d + "/" + t); }, null).Wait();
            Assert.Equal(2, found.Count(x => x.Address == "127.0.0.1:" + port && x.Adb && x.Kind == "ADB"));
            Assert.Contains("2/2", steps);
            found.Clear();
            Discovery.ScanServices(new[] { "127.0.0.1" }, closedPort, CancellationToken.None, found.Add, (d, t) => { }, null).Wait();
            Assert.DoesNotContain(found, x => x.Address.EndsWith(":" + closedPort));
            var cancel = new CancellationTokenSource(); cancel.Cancel();
            // A token cancelled before the call makes the scan throw; ThrowsAny also accepts
            // subclasses such as TaskCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => Discovery.ScanServices(Enumerable.Repeat("127.0.0.1", 50).ToList(), port, cancel.Token, x => { }, (d, t) => { }, null).GetAwaiter().GetResult());
            open.Stop();
        }

        [Fact]
        public void MdnsServicesAreReadAsConnectAndPairingItems()
        {
            // Both tab- and space-separated lines parse, while the header and the noise line yield
            // nothing, leaving three items.
            var items = Discovery.ParseMdns("List of discovered mdns services\nadb-X1\t_adb-tls-connect._tcp.\t192.168.1.9:39001\nadb-X1\t_adb-tls-pairing._tcp.\t192.168.1.9:41777\nLiving TV  _googlecast._tcp.  192.168.1.9:8009\nnoise\n");
            Assert.Equal(3, items.Count);
            Assert.True(items[0].Adb && !items[0].Pairing && items[0].Address == "192.168.1.9:39001");
            Assert.True(items[1].Pairing && !items[1].Adb);
            Assert.Equal("Living TV", items[2].Name);
            var device = new LanDevice { Host = "192.168.1.9" };
            // Merging sorts ports by service: the tls-connect port goes to AdbPorts, and the
            // pairing port to PairPorts. The googlecast entry makes the host a TV or casting
            // device.
            foreach (var item in items) device.Merge(item);
            Assert.Equal(new[] { 39001 }, device.AdbPorts);
            Assert.Equal(new[] { 41777 }, device.PairPorts);
            Assert.Equal("电视或投屏设备", device.Type);
            // A gateway with ports 445 and 80 open is typed as a router or gateway, and port 80
            // gives it a web URL.
            var router = new LanDevice { Host = "192.168.1.1", Gateway = true };
            router.Merge(new DiscoveryItem { Address = "192.168.1.1:445", Kind = "TCP" });
            router.Merge(new DiscoveryItem { Address = "192.168.1.1:80", Kind = "TCP" });
            Assert.Equal("路由或网关设备", router.Type);
            Assert.Equal("http://192.168.1.1:80/", router.WebUrl);
            var phone = new LanDevice { Host = "192.168.1.7" };
            // An ADB hit on 5555 alone marks the host as a likely Android device.
            phone.Merge(new DiscoveryItem { Address = "192.168.1.7:5555", Kind = "ADB", Adb = true });
            Assert.Equal("疑似 Android 设备", phone.Type);
        }

        [Fact]
        public void RangesListTheirHostsAndLimitLargeNetworks()
        {
            // A /24 gives 254 hosts, .1 to .254, skipping the network and broadcast addresses.
            var small = new LanRange(IPAddress.Parse("192.168.5.7"), 24);
            Assert.False(small.Limited);
            Assert.Equal(254, small.Hosts().Count());
            Assert.Equal("192.168.5.1", small.Hosts().First()); Assert.Equal("192.168.5.254", small.Hosts().Last());
            // A /16 is Limited, so only the /24 around the given address, 10.1.2.x, is listed.
            var large = new LanRange(IPAddress.Parse("10.1.2.3"), 16);
            Assert.True(large.Limited);
            Assert.Equal(new[] { "10.1.2.1", "10.1.2.254" }, new[] { large.Hosts().First(), large.Hosts().Last() });
            Assert.Equal(new[] { "10.9.9.9", "10.9.9.10" }, new LanRange(IPAddress.Parse("10.9.9.10"), 30).Hosts());
        }
    }
}
