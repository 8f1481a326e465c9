/*
 * Exercises screen casting against the TV set up by Kit.NewTv. It covers a desktop cast whose
 * packet log and H.264 output are inspected, the CastWire framing and stream splitters on
 * in-memory bytes, a screenshot plus mirrored recording saved to a chosen folder, and a mirror
 * window whose tool process exits under a modal message box. During sessions tv.json holds
 * 0,0,0,80, and it must return to 0,0,0,0 afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Seltaro.Tests
{
    public class ScreenTests
    {
        [Fact]
        public void DesktopCastSendsConfigFramesAndEndToTheReceiver()
        {
            Kit.NewTv();
            var w = Kit.Window();
            Kit.SetField(w, "connected", "127.0.0.1:5555");
            Kit.Click(w, "开始电脑投屏");
            Kit.Pump(() => Kit.Field<DesktopCast>(w, "cast").Frames >= 5);
            Assert.Equal("电脑投屏已开始", Kit.Field<Label>(w, "detail").Text);
            Assert.Contains("0,0,0,80", Kit.State("tv.json").Replace(" ", ""));
            // A second start while the cast is running must be refused with a message.
            Kit.Click(w, "开始电脑投屏");
            Assert.Contains("请先结束现有投屏", Kit.Seen.Last());
            Kit.Click(w, "结束投屏");
            Kit.Pump(() => Kit.Field<DesktopCast>(w, "cast") == null);
            // Each logged packet line starts with its kind. A session must open with kind 1, carry
            // at least five kind-2 packets and close with kind 5.
            var packets = Kit.State("cast/packets.log").Trim().Split('\n').Select(x => x.Split(' ')[0]).ToArray();
            Assert.Equal("1", packets.First()); Assert.Equal("5", packets.Last());
            Assert.True(packets.Count(x => x == "2") >= 5);
            var screen = Screen.PrimaryScreen.Bounds;
            // The received H.264 stream must have the primary screen's full width and height.
            Assert.Equal(screen.Width + "x" + screen.Height, Kit.Run("ffprobe", "-v error -select_streams v -show_entries stream=width,height -of csv=s=x:p=0 " + Path.Combine(Kit.Tv, "cast", "video.h264")).Trim());
            Kit.Pump(() => Kit.State("tv.json").Replace(" ", "").Contains("0,0,0,0"));
            w.Dispose();
        }

        [Fact]
        public void CastWireSplitsStreamsAndRefusesBadPackets()
        {
            // The leading 9 before the first start code is dropped. Both 00 00 00 01 and 00 00 01
            // split units, the 00 00 03 inside a unit is kept, and the trailing 00 00 at end of
            // stream is trimmed.
            var nals = CastWire.Nals(new MemoryStream(new byte[] { 9, 0, 0, 0, 1, 0x67, 1, 0, 0, 1, 0x68, 2, 0, 0, 0, 1, 0x65, 0, 0, 3, 0, 0 })).ToList();
            Assert.Equal(new[] { "67-01", "68-02", "65-00-00-03" }, nals.Select(x => BitConverter.ToString(x)));
            // Frame length is 13 bits spread over bytes 3 to 5. For the first frame, 0x01 << 3 |
            // 0x3F >> 5 gives 9, which is a 7-byte header plus AA BB. The second header's F0
            // clears protection-absent, adding a 2-byte CRC (12 34), and 0x01 << 3 | 0x7F >> 5
            // gives 11, leaving CC DD.
            var adts = new byte[] { 0xFF, 0xF1, 0x50, 0x80, 0x01, 0x3F, 0xFC, 0xAA, 0xBB, 0xFF, 0xF0, 0x50, 0x80, 0x01, 0x7F, 0xFC, 0x12, 0x34, 0xCC, 0xDD };
            Assert.Equal(new[] { "AA-BB", "CC-DD" }, CastWire.Adts(new MemoryStream(adts)).Select(x => BitConverter.ToString(x)));
            // A bad sync word throws; ToList forces the read to happen inside the lambda.
            Assert.Throws<IOException>(() => CastWire.Adts(new MemoryStream(new byte[] { 0xFF, 0x00, 0, 0, 0, 0, 0 })).ToList());
            var s = new MemoryStream();
            // Each of these must be refused: kinds 0 and 6, a kind-5 packet with a payload, a
            // kind-2 packet with no payload, and a payload one byte over MaxPacket.
            foreach (var bad in new[] { Tuple.Create(0, 1), Tuple.Create(6, 1), Tuple.Create(5, 1), Tuple.Create(2, 0), Tuple.Create(2, CastWire.MaxPacket + 1) })
                Assert.Throws<IOException>(() => CastWire.Packet(s, bad.Item1, 0, 0, new byte[bad.Item2]));
            CastWire.Packet(s, 2, 0x0102030405, 1, new byte[] { 7 });
            s.Position = 0;
            // The packet reads back as an int kind, a long, an int, then the int payload length 1.
            Assert.Equal(new long[] { 2, 0x0102030405, 1, 1 }, new long[] { CastWire.ReadInt(s), CastWire.ReadLong(s), CastWire.ReadInt(s), CastWire.ReadInt(s) });
        }

        [Fact]
        public void ScreenshotAndRecordingEndedByTheDockLandInTheSaveFolder()
        {
            Kit.NewTv();
            var w = Kit.Window();
            Kit.SetField(w, "connected", "127.0.0.1:5555");
            var folder = Kit.Field<Settings>(w, "settings").SaveFolder = Path.Combine(Kit.Temp(), "saved");
            Kit.Click(w, "电视截图");
            using (var shot = new Bitmap(Directory.GetFiles(folder, "seltaro-cast-*.png").Single())) Assert.Equal(new Size(1920, 1080), shot.Size);
            Kit.Click(w, "镜像并录屏");
            Assert.True(ScreenWindow.IsRunning);
            var window = Application.OpenForms.OfType<ScreenWindow>().Single();
            // Opens the window's remote so that, after a one-second settle, its key tagged 3 can
            // be clicked.
            window.Controls[0].Controls[0].Controls.OfType<Button>().Single(x => x.Text == "展开遥控").PerformClick();
            var settled = DateTime.Now.AddSeconds(1); Kit.Pump(() => DateTime.Now > settled);
            window.Remote.Controls[0].Controls.OfType<Button>().Single(x => (int)x.Tag == 3).PerformClick();
            Kit.Pump(() => Kit.State("keys.log") == "3\n");
            // Forces a timer tick so the session label shows elapsed time and the recording state.
            Kit.Call(w, "TimerTick", null, EventArgs.Empty);
            Assert.Matches("^电视镜像 · 00:0\\d · 正在录屏$", Kit.Field<Label>(w, "sessionLabel").Text);
            Assert.Contains("0,0,0,80", Kit.State("tv.json").Replace(" ", ""));
            Kit.Click(w, "结束投屏");
            Kit.Pump(() => Kit.Seen.Any(x => x.Contains("录屏已保存到")), 15);
            var video = Directory.GetFiles(folder, "*.mp4").Single();
            Assert.Contains("h264", Kit.Run("ffprobe", "-v error -show_entries stream=codec_name " + video));
            // No .part file may remain once the recording is saved.
            Assert.Empty(Directory.GetFiles(folder, "*.part"));
            Kit.Pump(() => Kit.State("tv.json").Replace(" ", "").Contains("0,0,0,0"), 10);
            Kit.Pump(() => !ScreenWindow.IsRunning);
            w.Dispose();
        }

        [Fact]
        public void MirrorWindowClosesWhenItsProcessEndsUnderAMessageBox()
        {
            Kit.NewTv(false);
            var owner = Kit.Window();
            Kit.Answer = DialogResult.None;
            // The sleep process exits after about a second, while the message box below is still
            // open.
            var tool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sleep", "1") { UseShellExecute = false });
            ScreenWindow.Show("127.0.0.1:5555", tool.Id, tool.Kill);
            // After 2.5 s this timer switches Kit.Answer from None to OK.
            var answer = new Timer { Interval = 2500 };
            answer.Tick += delegate { answer.Stop(); Kit.Answer = DialogResult.OK; };
            answer.Start();
            MessageBox.Show(owner, "录屏已保存到");
            Kit.Pump(() => !ScreenWindow.IsRunning, 5);
            owner.Dispose();
        }
    }
}
