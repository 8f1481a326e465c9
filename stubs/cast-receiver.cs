// Stand-in for the cast socket of the TV app com.seltaro.tvcast, started by stubs/adb on "forward".
// Takes one DesktopCast connection and writes what arrives into the stand-in TV's cast folder.
// Usage: mono cast-receiver.exe CASTDIR PORTFILE [PORT]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
namespace Seltaro
{
    static class CastReceiver
    {
        static int Main(string[] args)
        {
            string dir = args[0];
            Directory.CreateDirectory(dir);
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 0);
            listener.Start();
            File.WriteAllText(args[1] + ".tmp", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            File.Delete(args[1]); File.Move(args[1] + ".tmp", args[1]);
            var accept = listener.AcceptTcpClientAsync();
            // Nobody connecting within ten minutes means the PC side is gone.
            if (!accept.Wait(600000)) return 2;
            listener.Stop();
            File.Delete(Path.Combine(dir, "size"));
            using (var client = accept.Result)
            using (var log = new StreamWriter(Path.Combine(dir, "packets.log")) { AutoFlush = true })
            using (var video = File.Create(Path.Combine(dir, "video.h264")))
            {
                var s = client.GetStream();
                try
                {
                    if (CastWire.ReadInt(s) != CastWire.Magic) throw new IOException("bad magic");
                    CastWire.Int(s, CastWire.Ack);
                    bool config = false, audio = false;
                    while (true)
                    {
                        int type;
                        try { type = CastWire.ReadInt(s); } catch (EndOfStreamException) { return 0; }
                        long pts = CastWire.ReadLong(s); int flags = CastWire.ReadInt(s), length = CastWire.ReadInt(s);
                        if (length < 0 || length > CastWire.MaxPacket) throw new IOException("packet length " + length);
                        var data = CastWire.Exact(s, length);
                        log.WriteLine(type + " " + pts + " " + flags + " " + length);
                        if (type == 1)
                        {
                            var body = new MemoryStream(data);
                            int width = CastWire.ReadInt(body), height = CastWire.ReadInt(body);
                            var sps = CastWire.Exact(body, CastWire.ReadInt(body)); var pps = CastWire.Exact(body, CastWire.ReadInt(body));
                            foreach (var nal in new[] { sps, pps }) { var unit = CastWire.Prefix(nal); video.Write(unit, 0, unit.Length); }
                            File.WriteAllText(Path.Combine(dir, "size"), width + "x" + height);
                            config = true;
                        }
                        else if (type == 2) { if (!config) throw new IOException("frame before config"); video.Write(data, 0, data.Length); }
                        else if (type == 3) { var body = new MemoryStream(data); CastWire.ReadInt(body); CastWire.ReadInt(body); audio = true; }
                        else if (type == 4) { if (!audio) throw new IOException("audio frame before audio config"); }
                        else if (type == 5) return 0;
                        else throw new IOException("unknown packet type " + type);
                        video.Flush();
                    }
                }
                catch (Exception e) { log.WriteLine("error: " + e.Message); return 1; }
            }
        }
    }
}
