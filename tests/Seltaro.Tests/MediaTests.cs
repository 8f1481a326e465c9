/*
 * Covers casting media to the TV. The window's photo flow runs from picking a file through pause
 * to cleanup. Preflight's size, resolution and format limits are checked, and Upload.Checked must
 * refuse a copy whose hash differs. Settings holds the cast in progress as PendingEndpoint and
 * PendingMedia, and these must be cleared before another cast can start.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Seltaro.Tests
{
    public class MediaTests
    {
        /// <summary>
        /// Writes a blank PNG of the given size into a fresh folder.
        /// </summary>
        static string Png(int width, int height) { var f = Path.Combine(Kit.Temp(), "photo.png"); using (var b = new Bitmap(width, height)) b.Save(f); return f; }

        [Fact]
        public void PhotoIsSentCheckedLaunchedControlledAndCleared()
        {
            Kit.NewTv();
            var w = Kit.Window();
            Kit.SetField(w, "connected", "127.0.0.1:5555");
            var photo = Png(640, 360);
            // The open dialog picks this photo when the cast button asks for one.
            Kit.Files.Enqueue(photo);
            Kit.Click(w, "选择照片或视频");
            var settings = Kit.Field<Settings>(w, "settings");
            Assert.Equal("127.0.0.1:5555", settings.PendingEndpoint);
            // Casts are copied into the receiver package's app-specific files folder on the TV.
            var folder = Path.Combine(Kit.Tv, "root", "sdcard", "Android", "data", "com.seltaro.tvcast", "files");
            var sent = Directory.GetFiles(folder, "photo-*.png").Single();
            Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(sent));
            // The .media record named by the pending id carries the id, the byte size and the
            // lowercase hex SHA-256 of the photo.
            var record = File.ReadAllText(Path.Combine(folder, "seltaro-cast-" + settings.PendingMedia + ".media"));
            Assert.Contains("\"id\":\"" + settings.PendingMedia + "\"", record);
            Assert.Contains("\"size\":" + new FileInfo(photo).Length, record);
            Assert.Contains("\"sha256\":\"" + string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(photo)).Select(b => b.ToString("x2"))) + "\"", record);
            // The launch passes image/png, matching the .png file.
            Assert.Contains("--es mime image/png", Kit.State("am.log"));
            Kit.Click(w, "暂停播放");
            Assert.Contains("--es command pause", Kit.State("am.log"));
            // A second cast while one is pending is refused with a finish-the-current-cast
            // message.
            Kit.Click(w, "选择照片或视频");
            Assert.Contains("请先结束现有投屏", Kit.Seen.Last());
            // Ending clears PendingMedia and deletes the record; the sent photo stays, as the
            // Single check below shows.
            Kit.Click(w, "结束并清理");
            Assert.Equal("", settings.PendingMedia);
            Assert.Empty(Directory.GetFiles(folder, "*.media"));
            // A width of 1921 is one pixel over 1920, so the photo is refused before upload and no
            // second photo appears.
            Kit.Files.Enqueue(Png(1921, 1080));
            Kit.Click(w, "选择照片或视频");
            Assert.Contains("分辨率超过", Kit.Seen.Last());
            Assert.Single(Directory.GetFiles(folder, "photo-*.png"));
            w.Dispose();
        }

        [Fact]
        public void PreflightKeepsToTheSizeAndWidthLimits()
        {
            var full = Png(1920, 1080);
            // For an allowed image the result is its byte size; 1920x1080 sits exactly at both
            // limits.
            Assert.Equal(new FileInfo(full).Length, Preflight.Payload(full, 1 << 30, 1920, 1080, 2).Result);
            // A 10-byte size limit refuses any real PNG.
            Assert.Throws<AggregateException>(() => Preflight.Payload(Png(100, 100), 10, 1920, 1080, 2).Result);
            // A height of 1081 rows is one over the limit.
            Assert.Throws<AggregateException>(() => Preflight.Payload(Png(100, 1081), 1 << 30, 1920, 1080, 2).Result);
            // A .gif file holding only its header is refused.
            var gif = Path.ChangeExtension(Png(10, 10), ".gif"); File.WriteAllText(gif, "GIF89a");
            Assert.Throws<AggregateException>(() => Preflight.Payload(gif, 1 << 30, 1920, 1080, 2).Result);
            var video = Path.Combine(Kit.Temp(), "clip.mp4");
            // ffmpeg makes a one-second 2560x1440 clip, which is over 1920x1080 but within
            // 3840x2160.
            Kit.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=2560x1440:rate=5 -t 1 -c:v libx264 -pix_fmt yuv420p " + video);
            Assert.Contains("分辨率超过", Assert.Throws<AggregateException>(() => Preflight.Payload(video, 1 << 30, 1920, 1080, 2).Result).InnerException.Message);
            Assert.True(Preflight.Payload(video, 1 << 30, 3840, 2160, 2).Result > 0);
        }

        [Fact]
        public void CheckedUploadRefusesACopyWhoseHashDiffers()
        {
            Kit.NewTv();
            var tv = new TvDevice("127.0.0.1:5555", CancellationToken.None);
            var photo = Png(10, 10);
            Kit.Sh("true");
            var bin = Path.Combine(Kit.Tv, "bin", "sha256sum");
            // Replaces sha256sum in the TV's bin folder with a script that prints a fixed hash,
            // which cannot match the photo's.
            File.WriteAllText(bin, "#!/bin/sh\necho 0000000000000000000000000000000000000000000000000000000000000000  \"$1\"\n");
            Kit.Run("chmod", "+x " + bin);
            // On a mismatch the upload fails with the verification-failed message, and no file is
            // left at the destination.
            var error = Assert.Throws<AggregateException>(() => Upload.Checked(tv, photo, "/sdcard/Movies/x.png", false, false, null, CancellationToken.None).Wait());
            Assert.Equal("电视上的文件校验失败", error.InnerException.Message);
            Assert.False(File.Exists(Path.Combine(Kit.Tv, "root", "sdcard", "Movies", "x.png")));
        }
    }
}
