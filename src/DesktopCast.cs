// Desktop casting: a screen or window (and system sound) encoded by ffmpeg and sent to the TV receiver as CastWire packets.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace Seltaro
{
    /// <summary>
    /// Start opens an adb forward, does the handshake and starts the video encoder. Three
    /// background threads then run the cast: Capture feeds raw frames into ffmpeg, ReadVideo turns
    /// its H.264 into packets and ReadSound turns AAC into packets. A failure on any thread, Stop
    /// and Dispose all go through End, which runs Close only once.
    /// </summary>
    internal class DesktopCast : IDisposable
    {
        /// <summary>
        /// This is set only when system sound cannot be started, and the picture goes on without
        /// sound.
        /// </summary>
        public Exception engineError;
        /// <summary>
        /// ReadVideo raises this once for each video packet it sends.
        /// </summary>
        public int Frames;
        public string AudioStatus = "未包含声音";
        TvDevice tv; CaptureSource source; Action<Exception> closed;
        string port; TcpClient client; Stream net; Process video, sound; WasapiLoopbackCapture loopback;
        Thread capture, videoReader, audioReader;
        /// <summary>
        /// Close clears this first, so the loops stop and errors caused by the shutdown itself are
        /// not passed to End.
        /// </summary>
        volatile bool running = true;
        int width, height; Task ending;
        /// <summary>
        /// send keeps the video reader, the audio reader and the closing packet from mixing bytes
        /// on the one stream. gate guards ending.
        /// </summary>
        readonly object send = new object(), gate = new object();
        /// <summary>
        /// This starts only after opened has been called. Capture times, video pts and the silence
        /// padding are all measured on it.
        /// </summary>
        readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// These are capture times in microseconds, queued by Capture in frame order and taken one
        /// per picture by ReadVideo.
        /// </summary>
        readonly ConcurrentQueue<long> stamps = new ConcurrentQueue<long>();

        public static async Task<DesktopCast> Start(TvDevice tv, Settings settings, CaptureSource source, string ffmpeg, bool audio, Action<DesktopCast> opened, Action<Exception> closed, CancellationToken token)
        {
            await tv.EnsureReceiver();
            var cast = new DesktopCast { tv = tv, source = source, closed = closed };
            await tv.Shell("am start -W -n com.seltaro.tvcast/.ReceiverActivity --es command cast --es language " + Core.Shell(Localizer.Language));
            // With tcp:0, adb picks a free local port and prints it. Output that is not a number,
            // such as an error, is thrown as the message.
            cast.port = (await tv.Adb("forward", "tcp:0", "tcp:27183")).Trim();
            int local;
            if (!int.TryParse(cast.port, out local)) throw new IOException(cast.port);
            try
            {
                cast.client = new TcpClient { SendTimeout = 5000, ReceiveTimeout = 10000 };
                // A cancel closes the client, which aborts the pending connect. The using drops
                // that hook once the connect is done.
                using (token.Register(() => cast.client.Close())) await cast.client.ConnectAsync(IPAddress.Loopback, local);
                cast.net = cast.client.GetStream();
                CastWire.Int(cast.net, CastWire.Magic);
                if (CastWire.ReadInt(cast.net) != CastWire.Ack) throw new IOException("电视接收端没有响应");
                token.ThrowIfCancellationRequested();
                // The first frame fixes the picture size; H.264 wants even sides.
                using (var first = source.Frame()) { cast.width = first.Width & ~1; cast.height = first.Height & ~1; }
                if (cast.width < 2 || cast.height < 2) throw new IOException("窗口尺寸无效");
                // With -bf 0 the encoder emits pictures in the order it received them, which lets
                // stamps pair them up. -g 30 puts a keyframe every 30 frames, that is every two
                // seconds at 15 fps.
                cast.video = Encoder(ffmpeg, "-f rawvideo -pix_fmt bgr24 -s " + cast.width + "x" + cast.height + " -r 15 -i pipe:0 -c:v libx264 -preset ultrafast -tune zerolatency -bf 0 -g 30 -pix_fmt yuv420p -f h264 pipe:1");
                if (audio) cast.StartSound(ffmpeg);
            }
            catch { cast.running = false; cast.Cleanup(); throw; }
            opened(cast);
            cast.clock.Start();
            // The reader starts before capture so the encoder's output is drained from the first
            // frame.
            cast.videoReader = Spawn(cast.ReadVideo); cast.capture = Spawn(cast.Capture);
            if (cast.sound != null) cast.audioReader = Spawn(cast.ReadSound);
            return cast;
        }

        static Process Encoder(string ffmpeg, string args)
        {
            return Process.Start(new ProcessStartInfo(ffmpeg, "-hide_banner -loglevel error " + args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        static Thread Spawn(ThreadStart body) { var thread = new Thread(body) { IsBackground = true }; thread.Start(); return thread; }

        void StartSound(string ffmpeg)
        {
            try
            {
                loopback = new WasapiLoopbackCapture();
                var format = loopback.WaveFormat;
                // The sample format is chosen from the bit depth alone: 16 bits gives s16le and
                // anything else gives f32le.
                sound = Encoder(ffmpeg, "-f " + (format.BitsPerSample == 16 ? "s16le" : "f32le") + " -ar " + format.SampleRate + " -ac " + format.Channels + " -i pipe:0 -c:a aac -f adts pipe:1");
                var input = sound.StandardInput.BaseStream; long written = 0;
                loopback.DataAvailable += (s, e) =>
                {
                    try
                    {
                        // Loopback delivers nothing while the PC is silent; the gap is filled with silence to keep sound on time.
                        long gap = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) / format.BlockAlign * format.BlockAlign - written - e.BytesRecorded;
                        if (gap > format.AverageBytesPerSecond / 5) { input.Write(new byte[gap], 0, (int)gap); written += gap; }
                        input.Write(e.Buffer, 0, e.BytesRecorded); written += e.BytesRecorded;
                    }
                    catch (Exception error) { if (running) End(error); }
                };
                loopback.RecordingStopped += (s, e) => { if (e.Exception != null && running) End(e.Exception); };
                loopback.StartRecording();
                AudioStatus = "系统声音已开启";
            }
            catch (Exception error)
            {
                // Where WASAPI is missing the picture goes on without sound.
                engineError = error; AudioStatus = "无法采集系统声音";
                if (loopback != null) try { loopback.Dispose(); } catch { }
                // Setting sound to null keeps Start from spawning ReadSound.
                loopback = null; Kill(sound); sound = null;
            }
        }

        void Send(int type, long pts, int flags, byte[] payload) { lock (send) CastWire.Packet(net, type, pts, flags, payload); }

        /// <summary>
        /// Capture paces itself at 15 fps. If a loop took 20 ms, it sleeps 66 - 20 = 46 ms. A
        /// slower loop does not sleep, and the real rate drops below 15 fps.
        /// </summary>
        void Capture()
        {
            try
            {
                var input = video.StandardInput.BaseStream;
                // The buffer is packed bgr24 with no row padding. Bitmap rows are padded to four
                // bytes, so they are copied one at a time: a width of 1366 gives 4098 bytes per
                // row in the buffer but a stride of 4100.
                var buffer = new byte[width * 3 * height];
                using (var canvas = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                using (var g = Graphics.FromImage(canvas))
                    while (running)
                    {
                        long started = clock.ElapsedMilliseconds;
                        // A window that changed size is scaled into the first frame's size.
                        using (var frame = source.Frame())
                            if (Math.Abs(frame.Width - width) > 1 || Math.Abs(frame.Height - height) > 1) g.DrawImage(frame, 0, 0, width, height); else g.DrawImageUnscaled(frame, 0, 0);
                        var data = canvas.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                        try { for (int y = 0; y < height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * width * 3, width * 3); }
                        finally { canvas.UnlockBits(data); }
                        // The encoder keeps frame order, so the reader pairs each picture with its capture time.
                        stamps.Enqueue(clock.ElapsedTicks * 1000000 / Stopwatch.Frequency);
                        // Flush hands the frame to ffmpeg at once instead of leaving it in the
                        // pipe buffer.
                        input.Write(buffer, 0, buffer.Length); input.Flush();
                        int wait = (int)(started + 1000 / 15 - clock.ElapsedMilliseconds);
                        if (wait > 0) Thread.Sleep(wait);
                    }
            }
            catch (Exception error) { if (running) End(error); }
        }

        void ReadVideo()
        {
            try
            {
                byte[] sps = null, pps = null; bool configured = false;
                var frame = new List<byte[]>(); bool key = false;
                Action flush = () =>
                {
                    if (frame.Count == 0) return;
                    var payload = new List<byte>(); foreach (var nal in frame) payload.AddRange(CastWire.Prefix(nal));
                    // If no stamp is queued, pts stays 0.
                    long pts; stamps.TryDequeue(out pts);
                    Send(2, pts, key ? 1 : 0, payload.ToArray()); Frames++;
                    frame.Clear(); key = false;
                };
                foreach (var nal in CastWire.Nals(video.StandardOutput.BaseStream))
                {
                    // The low five bits give the NAL type: 7 is SPS, 8 is PPS, 5 is an IDR slice
                    // and 1 is another slice. Any other type is dropped.
                    int type = nal[0] & 31;
                    if (type == 7) sps = nal; else if (type == 8) pps = nal;
                    if (type != 1 && type != 5) continue;
                    // The config packet goes out once, before the first frame, built from the
                    // latest SPS and PPS. SPS and PPS seen later are stored but not sent again.
                    if (!configured) { if (sps == null || pps == null) throw new IOException("编码器没有输出视频参数"); Send(1, 0, 0, CastWire.Config(width, height, sps, pps)); configured = true; }
                    // A slice whose first_mb_in_slice is 0 starts the next picture.
                    if (nal.Length > 1 && (nal[1] & 0x80) != 0) flush();
                    frame.Add(nal); key |= type == 5;
                }
                // When the encoder closes its output, the picture still being collected is sent.
                flush();
            }
            catch (Exception error) { if (running) End(error); }
        }

        void ReadSound()
        {
            try
            {
                var format = loopback.WaveFormat; long n = 0;
                foreach (var aac in CastWire.Adts(sound.StandardOutput.BaseStream))
                {
                    // Packet 3 carries the sample rate and channel count and goes out just before
                    // the first AAC frame.
                    if (n == 0) using (var ms = new MemoryStream()) { CastWire.Int(ms, format.SampleRate); CastWire.Int(ms, format.Channels); Send(3, 0, 0, ms.ToArray()); }
                    // Each ADTS frame is taken as 1024 samples, so frame 3 at 48000 Hz has pts 3 ×
                    // 1024 × 1000000 / 48000 = 64000 µs. The silence padding in StartSound keeps
                    // this count in step with the clock.
                    Send(4, n++ * 1024 * 1000000L / format.SampleRate, 0, aac);
                }
            }
            catch (Exception error) { if (running) End(error); }
        }

        Task End(Exception error)
        {
            // The first caller creates the Close task, and every later caller gets the same task.
            // Running it on the pool keeps a worker thread that calls End from joining itself in
            // Close.
            lock (gate) { if (ending == null) ending = Task.Run(() => Close(error)); return ending; }
        }

        /// <summary>
        /// The order matters here. Capture stops feeding frames first, then the encoders' input is
        /// closed so they flush. The readers are joined so their last packets go out before end
        /// packet 5. Only then is the connection closed. A normal stop reports
        /// OperationCanceledException.
        /// </summary>
        void Close(Exception error)
        {
            running = false;
            if (capture != null) capture.Join(5000);
            if (loopback != null) try { loopback.StopRecording(); } catch { }
            // Closing the encoders' input lets them emit what they hold; the readers send it.
            foreach (var p in new[] { video, sound }) if (p != null) try { p.StandardInput.Close(); } catch { }
            if (videoReader != null) videoReader.Join(5000);
            if (audioReader != null) audioReader.Join(5000);
            // A failure to send the end packet becomes the reported error only when no other error
            // is set.
            try { Send(5, 0, 0, new byte[0]); } catch (Exception failure) { if (error == null) error = failure; }
            Cleanup();
            closed(error ?? new OperationCanceledException());
        }

        /// <summary>
        /// Close and Start's failure path both use this. Removing the forward waits at most five
        /// seconds, and its errors are swallowed.
        /// </summary>
        void Cleanup()
        {
            if (client != null) client.Close();
            if (loopback != null) try { loopback.Dispose(); } catch { }
            Kill(video); Kill(sound);
            try { Core.Run(new[] { "-s", tv.Address, "forward", "--remove", "tcp:" + port }, CancellationToken.None).Wait(5000); } catch { }
        }

        /// <summary>
        /// A null process is skipped. Otherwise the process is killed and its handle is released.
        /// </summary>
        static void Kill(Process process)
        {
            if (process == null) return;
            Core.Kill(process);
            process.Dispose();
        }

        /// <summary>
        /// Stop returns the closing task so the caller can await it. Dispose starts the same close
        /// without waiting.
        /// </summary>
        public Task Stop() { return End(null); }
        public void Dispose() { End(null); }
    }
}
