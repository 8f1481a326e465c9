// Media for the TV: the check before sending a photo or video, the checked upload, and APK icons.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Seltaro {
internal static class Preflight {
    // Returns the file's byte count once it is a JPG, PNG or MP4 the TV can show: within maxBytes and
    // the picture size, and an MP4 with at most maxTracks tracks (video and sound).
    public static Task<long> Payload(string file, long maxBytes, int maxWidth, int maxHeight, int maxTracks) {
        // The checks run on a pool thread, so every rejection arrives as an IOException in the
        // faulted task rather than on the caller's stack.
        return Task.Run(() => {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (!new[] { ".jpg", ".jpeg", ".png", ".mp4" }.Contains(ext)) throw new IOException("只支持 JPG、PNG 图片和 MP4 视频");
            long size = new FileInfo(file).Length;
            // An empty file is rejected along with one over maxBytes, so the returned size is
            // always at least 1.
            if (size == 0 || size > maxBytes) throw new IOException("文件为空或超过大小上限");
            if (ext == ".mp4") Video(file, maxWidth, maxHeight, maxTracks);
            else {
                Size picture;
                // Any failure while opening the image, except an IOException, which passes through
                // unchanged, is turned into the single "cannot read image" message.
                try { using (var stream = File.OpenRead(file)) using (var image = System.Drawing.Image.FromStream(stream, false, false)) picture = image.Size; }
                catch (Exception error) when (!(error is IOException)) { throw new IOException("无法读取图片"); }
                if (picture.Width > maxWidth || picture.Height > maxHeight) throw new IOException("图片或视频分辨率超过电视支持范围");
            }
            return size;
        });
    }

    /// <summary>
    /// Loads the top-level moov box into memory, then checks the number of trak boxes directly
    /// inside it and the width and height in each track's tkhd.
    /// </summary>
    static void Video(string file, int maxWidth, int maxHeight, int maxTracks) {
        byte[] moov = null;
        using (var stream = File.OpenRead(file)) {
            var head = new byte[16];
            // Top-level boxes are stepped over on disk, so a large mdat is never read.
            while (moov == null && Read(stream, head, 8)) {
                // A box header is a 4-byte big-endian size followed by a 4-byte type, and start is
                // the offset of that header.
                long size = Number(head, 0, 4), start = stream.Position - 8;
                // Size 1 means a 64-bit size follows in the next 8 bytes, read into head[8..16];
                // size 0 means the box runs to the end of the file.
                if (size == 1) { if (!Read(stream, head, 8, 8)) break; size = Number(head, 8, 8); }
                else if (size == 0) size = stream.Length - start;
                // For example, a box of size 1000 at offset 0 with an 8-byte header leaves a body
                // of 992 bytes.
                long body = start + size - stream.Position;
                // A size smaller than its header or a box past the end stops the scan, which
                // leaves moov null and fails below.
                if (body < 0 || start + size > stream.Length) break;
                if (Encoding.ASCII.GetString(head, 4, 4) != "moov") { stream.Position += body; continue; }
                // A moov body over 64 << 20 bytes (64 MiB) is not loaded; the scan ends and the
                // file is reported as unreadable.
                if (body > 64 << 20) break;
                moov = new byte[body];
                if (!Read(stream, moov, (int)body)) moov = null;
            }
        }
        var tracks = moov == null ? new List<Tuple<int, int>>() : Boxes(moov, 0, moov.Length, "trak").ToList();
        if (tracks.Count == 0) throw new IOException("无法读取 MP4 视频信息");
        if (tracks.Count > maxTracks) throw new IOException("MP4 音视频轨道过多，请只保留一条视频和一条声音");
        foreach (var track in tracks)
            foreach (var tkhd in Boxes(moov, track.Item1, track.Item2, "tkhd")) {
                // Width and height close the box, in 16.16 fixed point; a sound track has 0 × 0.
                if (tkhd.Item2 - tkhd.Item1 < 84) throw new IOException("无法读取 MP4 视频信息");
                // Shifting right by 16 drops the fraction, so 0x07800000 becomes 1920.
                if (Number(moov, tkhd.Item2 - 8, 4) >> 16 > maxWidth || Number(moov, tkhd.Item2 - 4, 4) >> 16 > maxHeight) throw new IOException("图片或视频分辨率超过电视支持范围");
            }
    }

    // The bodies (start, end) of the boxes of one type in data[start, end).
    static IEnumerable<Tuple<int, int>> Boxes(byte[] data, int start, int end, string type) {
        // The walk continues only while a full 8-byte header fits in the range.
        while (start + 8 <= end) {
            long size = Number(data, start, 4);
            int head = 8;
            // The 64-bit size is read only when 16 bytes are available; otherwise size stays 1 and
            // the check below rejects it.
            if (size == 1 && start + 16 <= end) { size = Number(data, start + 8, 8); head = 16; }
            else if (size == 0) size = end - start;
            // A bad size ends the walk, but boxes already yielded are kept.
            if (size < head || size > end - start) yield break;
            if (Encoding.ASCII.GetString(data, start + 4, 4) == type) yield return Tuple.Create(start + head, start + (int)size);
            // The cast is in range because size was checked to be at most end - start.
            start += (int)size;
        }
    }

    /// <summary>
    /// Reads count bytes as an unsigned big-endian number, so 00 00 01 00 gives 256.
    /// </summary>
    static long Number(byte[] data, int offset, int count) {
        long value = 0;
        for (int i = 0; i < count; i++) value = value << 8 | data[offset + i];
        return value;
    }

    static bool Read(Stream stream, byte[] buffer, int count, int offset = 0) {
        // Stream.Read may return fewer bytes than asked, so this loops; it returns false if the
        // stream ends first.
        for (int got; count > 0; offset += got, count -= got) if ((got = stream.Read(buffer, offset, count)) <= 0) return false;
        return true;
    }
}

internal class UploadResult {
    public string Id, Sha256;
    public long Size;
    public double Mib;
}

internal static class Upload {
    // Pushes local to remote and compares the TV copy's size and SHA-256 with the local file; a copy
    // that differs, or an upload that fails or is cancelled, is removed from the TV.
    public static async Task<UploadResult> Checked(TvDevice tv, string local, string remote, bool checkPlayback, bool checkPayload, Action<string> progress, CancellationToken cancel) {
        Action<string> say = text => { if (progress != null) progress(text); };
        // The work uses a device bound to this call's cancel token, sharing tv's progress
        // reporter.
        var device = new TvDevice(tv.Address, cancel) { Progress = tv.Progress };
        // The TV limits are 2 GiB, 3840 × 2160 and two tracks.
        if (checkPayload) { say("正在检查照片或视频"); await Preflight.Payload(local, 2L * 1024 * 1024 * 1024, 3840, 2160, 2); }
        if (checkPlayback) { say("正在准备电视接收端"); await device.EnsureReceiver(); }
        say("正在计算文件校验值");
        var result = new UploadResult { Id = Guid.NewGuid().ToString("D"), Size = new FileInfo(local).Length };
        // For example, 5,242,880 bytes gives 5.0.
        result.Mib = Math.Round(result.Size / 1048576.0, 2);
        result.Sha256 = await Task.Run(() => Hash(local, cancel), cancel);
        var quoted = Core.Shell(remote);
        // The cleanup builds a device with CancellationToken.None so the rm can still run after a
        // cancel, and it ignores any error of its own.
        await Core.WithCleanup(async () => {
            // The parent directory is the text before the last slash, so "/sdcard/Movies/a.mp4"
            // gives "/sdcard/Movies" and "/a.mp4" gives "/".
            await device.Shell("mkdir -p " + Core.Shell(remote.Substring(0, Math.Max(1, remote.LastIndexOf('/')))));
            say("正在传送到电视");
            await device.Adb("push", local, remote);
            say("正在校验电视上的文件");
            var text = await device.Shell("wc -c < " + quoted + " && sha256sum " + quoted, cancel, 1800000);
            long size;
            // The first number in the output must equal the local size, and a line beginning with
            // 64 hex digits must match the local hash once lowercased.
            if (!long.TryParse(Pattern.Match(text, @"^\s*(\d+)"), out size) || size != result.Size || Pattern.Match(text, @"(?m)^([0-9a-fA-F]{64})\s").ToLowerInvariant() != result.Sha256)
                throw new IOException("电视上的文件校验失败");
        }, async () => { try { await new TvDevice(tv.Address, CancellationToken.None).Shell("rm -f " + quoted); } catch { } });
        say("文件校验通过");
        return result;
    }

    static string Hash(string file, CancellationToken cancel) {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file)) {
            // The file is hashed in 1 MiB blocks, with cancellation checked after each block is
            // read.
            var buffer = new byte[1 << 20];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, count, null, 0); }
            // A zero-length final block completes the hash without adding data.
            sha.TransformFinalBlock(buffer, 0, 0);
            // Lowercase hex, the same form as the TV hash after ToLowerInvariant.
            return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
        }
    }
}

internal static class Imaging {
    // The launcher icon: the largest PNG or JPEG named ic_launcher, icon or app_icon under
    // res/mipmap* or res/drawable*, mipmap and higher densities first when sizes tie.
    public static Image FromApk(byte[] apk) {
        // Ordered from lowest to highest density; the index is the rank used when sorting.
        string[] densities = { "ldpi", "mdpi", "tvdpi", "hdpi", "xhdpi", "xxhdpi", "xxxhdpi" };
        using (var zip = new ZipArchive(new MemoryStream(apk), ZipArchiveMode.Read)) {
            // The density rank is the highest index whose "-name" appears in the folder suffix, or
            // -1 when none does; "mipmap-xxhdpi-v4" ranks 5.
            var best = zip.Entries
                .Select(e => new { Entry = e, Match = Regex.Match(e.FullName, @"^res/(mipmap|drawable)([^/]*)/(ic_launcher|icon|app_icon)[^/]*\.(png|jpe?g)$", RegexOptions.IgnoreCase) })
                .Where(x => x.Match.Success && x.Entry.Length > 0)
                .OrderByDescending(x => x.Entry.Length)
                .ThenByDescending(x => x.Match.Groups[1].Value.ToLowerInvariant() == "mipmap")
                .ThenByDescending(x => densities.Select((d, i) => x.Match.Groups[2].Value.ToLowerInvariant().Contains("-" + d) ? i : -1).Max())
                .FirstOrDefault();
            if (best == null) throw new IOException("APK 中没有可用的图标");
            using (var stream = best.Entry.Open())
            using (var copy = new MemoryStream()) {
                stream.CopyTo(copy);
                copy.Position = 0;
                // The Bitmap copy keeps the returned image independent of the memory stream, which
                // is disposed on return.
                using (var image = Image.FromStream(copy)) return new Bitmap(image);
            }
        }
    }
}
}
