/*
 * Framing helpers for a binary stream, with all integers written big-endian. Packet writes a
 * 20-byte header: type, the pts split into high and low halves, flags and length, then the
 * payload, and flushes the stream. Config builds an H.264 setup payload. Nals splits an Annex B
 * H.264 byte stream into NAL units, and Adts splits an ADTS AAC stream into raw frames. Both
 * parsers are lazy iterators, so their exceptions appear during enumeration.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Web;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Net.Http;
using System.IO.Compression;
using System.Web.Script.Serialization;
namespace Seltaro
{
    internal static class CastWire
    {
        /// <summary>
        /// MaxPacket is 4 MiB; it caps both Packet payloads and parsed NAL units.
        /// </summary>
        public const int Magic = 0x4E435431, Ack = 0x4E434F4B, MaxPacket = 4 * 1024 * 1024;
        public static void Int(Stream s, int n) { s.WriteByte((byte)(n >> 24)); s.WriteByte((byte)(n >> 16)); s.WriteByte((byte)(n >> 8)); s.WriteByte((byte)n); }
        public static int ReadInt(Stream s) { var b = Exact(s, 4); return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]; }
        /// <summary>
        /// The uint casts stop the low half from sign-extending: halves 0 and -1 give 0xFFFFFFFF,
        /// not -1. C# evaluates left to right, so the high half is read first.
        /// </summary>
        public static long ReadLong(Stream s) { return ((long)(uint)ReadInt(s) << 32) | (uint)ReadInt(s); }
        public static byte[] Exact(Stream s, int count)
        {
            var data = new byte[count]; int off = 0;
            // Read may return fewer bytes than asked, so it loops; zero means the stream ended
            // early.
            while (off < count) { int read = s.Read(data, off, count - off); if (read == 0) throw new EndOfStreamException(); off += read; }
            return data;
        }
        public static void Packet(Stream s, int type, long pts, int flags, byte[] bytes)
        {
            // Only types 1 to 5 are allowed; type 5 must carry an empty payload, and every other
            // type must carry a non-empty one.
            if (type < 1 || type > 5 || bytes.Length > MaxPacket || (type == 5 ? bytes.Length != 0 : bytes.Length == 0)) throw new IOException("Invalid frame");
            Int(s, type); Int(s, (int)(pts >> 32)); Int(s, (int)pts); Int(s, flags); Int(s, bytes.Length); s.Write(bytes, 0, bytes.Length); s.Flush();
        }
        public static byte[] Config(int width, int height, byte[] sps, byte[] pps)
        {
            using (var ms = new MemoryStream()) { Int(ms, width); Int(ms, height); Int(ms, sps.Length); ms.Write(sps, 0, sps.Length); Int(ms, pps.Length); ms.Write(pps, 0, pps.Length); return ms.ToArray(); }
        }
        public static byte[] Prefix(byte[] nal) { return new byte[] { 0, 0, 0, 1 }.Concat(nal).ToArray(); }
        public static IEnumerable<byte[]> Nals(Stream source)
        {
            using (var input = new BufferedStream(source, 1 << 16))
            {
                var current = new List<byte>(); bool started = false; int zeros = 0, value;
                while ((value = input.ReadByte()) >= 0)
                {
                    // Zeros are only counted here, because the next non-zero byte decides whether
                    // they belong to a start code or to the data.
                    if (value == 0) { if (++zeros > MaxPacket) throw new IOException("Oversized H264 NAL"); continue; }
                    // Any run of two or more zeros followed by 1 is a start code. It ends the
                    // current NAL, and all of the counted zeros are dropped.
                    if (value == 1 && zeros >= 2) { if (started && current.Count > 0) yield return current.ToArray(); current.Clear(); started = true; zeros = 0; continue; }
                    // Bytes before the first start code are ignored. Held zeros are restored in
                    // front of data, so 00 00 03 is kept as is.
                    if (started) { while (zeros-- > 0) current.Add(0); current.Add((byte)value); if (current.Count > MaxPacket) throw new IOException("Oversized H264 NAL"); }
                    zeros = 0;
                }
                if (started && current.Count > 0) yield return current.ToArray();
            }
        }
        public static IEnumerable<byte[]> Adts(Stream source)
        {
            int first;
            // End of stream is only accepted between frames; a truncated header or payload throws
            // EndOfStreamException from Exact.
            while ((first = source.ReadByte()) >= 0)
            {
                var head = Exact(source, 6);
                if (first != 0xFF || (head[0] & 0xF6) != 0xF0) throw new IOException("Invalid AAC stream");
                // The 13-bit frame length spans header bytes three to five: head[3]=0x20 and
                // head[4]=0x40 give 256+2=258, leaving 251 payload bytes after a 7-byte header.
                int length = ((head[2] & 3) << 11) | (head[3] << 3) | (head[4] >> 5), header = (head[0] & 1) == 1 ? 7 : 9;
                if (length <= header || length > 8191) throw new IOException("Invalid AAC packet");
                // With protection present, the header is 9 bytes, and this skips its 2-byte CRC.
                if (header == 9) Exact(source, 2);
                yield return Exact(source, length - header);
            }
        }
    }
}
