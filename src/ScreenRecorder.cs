// TV screen helpers: cast error text, finding ffmpeg, the TV mirror/recording process and the TV screenshot.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Seltaro
{
    internal static class ErrorText
    {
        /// <summary>
        /// Null means nothing went wrong, so the cast runs; a cancel is its normal end.
        /// </summary>
        public static string Connection(Exception error)
        {
            if (error == null) return "电脑投屏已开始";
            if (error is OperationCanceledException) return "电脑投屏已结束";
            if (error is SocketException || error is EndOfStreamException || error.InnerException is SocketException || error is ObjectDisposedException) return "与电视接收端的连接已断开";
            return error.Message;
        }
    }

    internal static class MirrorTools
    {
        public static Task<string> FindFfmpeg(Action<string> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            var bundled = Core.Tool("ffmpeg.exe");
            if (File.Exists(bundled)) return Task.FromResult(bundled);
            foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(x => x.Trim().Length > 0))
                foreach (var name in new[] { "ffmpeg.exe", "ffmpeg" })
                    if (File.Exists(Path.Combine(folder.Trim(), name))) return Task.FromResult(Path.Combine(folder.Trim(), name));
            throw new IOException("未找到 ffmpeg，请把 ffmpeg.exe 放到 tools 文件夹或加入 PATH");
        }
    }

    internal static class ScreenRecorder
    {
        /// <summary>
        /// screenrecord's H.264 goes from adb into ffmpeg, which shows it in an SDL window and, for a
        /// recording, also copies it into partialFile; both end after 180 seconds.
        /// </summary>
        public static async Task<Process> Start(TvDevice tv, string ffmpeg, string partialFile, int maxSize, bool audio, Action<string> phase, CancellationToken token)
        {
            phase("正在读取电视分辨率");
            var sizes = Regex.Matches(await tv.Shell("wm size", token, 30000), "(\\d+)x(\\d+)");
            if (sizes.Count == 0) throw new IOException("无法读取电视分辨率");
            var last = sizes[sizes.Count - 1];
            int width = int.Parse(last.Groups[1].Value), height = int.Parse(last.Groups[2].Value);
            if (width > maxSize) { height = (int)((long)height * maxSize / width); width = maxSize; }
            // Hardware encoders take sides in multiples of 8 most reliably.
            width &= ~7; height &= ~7;
            if (audio) phase("电视声音需要电视系统支持，当前仅镜像画面");
            var args = new[] { "-hide_banner", "-loglevel", "error", "-use_wallclock_as_timestamps", "1", "-f", "h264", "-t", "180", "-i", "pipe:0" }.ToList();
            if (partialFile != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(partialFile)));
                // Fragments keep the file readable even when the mirror is killed.
                args.AddRange(new[] { "-map", "0:v", "-c:v", "copy", "-movflags", "frag_keyframe+empty_moov", "-f", "mp4", "-y", partialFile });
            }
            args.AddRange(new[] { "-map", "0:v", "-pix_fmt", "yuv420p", "-enc_time_base:v", "-1", "-f", "sdl2", "-window_title", Localizer.Brand, tv.Address });
            token.ThrowIfCancellationRequested();
            phase("正在连接电视画面");
            var mirror = Process.Start(new ProcessStartInfo(ffmpeg, Core.Arguments(args)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true });
            Process adb;
            try { adb = Process.Start(new ProcessStartInfo(Core.Tool("adb.exe"), Core.Arguments(new[] { "-s", tv.Address, "exec-out", "screenrecord --output-format=h264 --time-limit 180 --size " + width + "x" + height + " -" })) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }); }
            catch { mirror.Kill(); throw; }
            // The copy waits on its own thread, so it cannot starve the pool that the exit watchers use.
            new Thread(() =>
            {
                try { adb.StandardOutput.BaseStream.CopyTo(mirror.StandardInput.BaseStream); } catch (IOException) { } catch (ObjectDisposedException) { }
                try { mirror.StandardInput.Close(); } catch (IOException) { }
            }) { IsBackground = true }.Start();
            mirror.EnableRaisingEvents = true;
            mirror.Exited += (s, e) => Core.Kill(adb);
            if (mirror.HasExited) Core.Kill(adb);
            return mirror;
        }
    }

    internal static class TvScreenshot
    {
        public static async Task<Bitmap> Capture(TvDevice tv, CancellationToken token)
        {
            using (var png = new MemoryStream())
            {
                await Core.Run(new[] { "-s", tv.Address, "exec-out", "screencap -p" }, token, null, png);
                var bytes = png.ToArray();
                if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != 'P' || bytes[2] != 'N' || bytes[3] != 'G') throw new IOException("电视没有返回截图");
                using (var copy = new MemoryStream(bytes)) using (var image = new Bitmap(copy)) return new Bitmap(image);
            }
        }
    }
}
