/*
 * Tests SpeedProbe against a local speed-server process and through the window's speed page. It
 * then checks that probe answers are refused unless they are exactly the expected bytes. The
 * refusal cases use an HttpMessageHandler that returns a prepared response for every request, so
 * no network is used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Seltaro.Tests
{
    public class SpeedTests
    {
        [Fact]
        public void RunMeasuresAgainstTheStandInServer()
        {
            var server = Process.Start(new ProcessStartInfo(Path.Combine(Kit.Stubs, "speed-server"), "0") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The server prints its port on its first output line.
                var port = server.StandardOutput.ReadLine().Trim();
                long last = 0;
                using (var http = new HttpClient())
                {
                    var result = new SpeedProbe(http, "http://127.0.0.1:" + port, 3000000, 1000000).Run(CancellationToken.None, (name, bytes, rate) => last = bytes).Result;
                    Assert.True(result.Down > 0 && result.Up > 0 && result.Latency > 0);
                    // The total counts 3 bytes beyond the 3,000,000 downloaded and the 1,000,000
                    // uploaded, and the last progress report must equal that total.
                    Assert.Equal(3 + 3000000 + 1000000, result.Bytes);
                    Assert.Equal(result.Bytes, last);
                }
                var w = Kit.Window();
                Kit.Field<Settings>(w, "settings").SpeedEndpoint = "http://127.0.0.1:" + port;
                Kit.Click(w, "开始测速");
                Assert.Matches(@"^下载 [\d.]+ Mbps +上传 [\d.]+ Mbps\nHTTPS \d+ ms · 40\.0 MiB$", Kit.Field<System.Windows.Forms.Label>(w, "speedResult").Text);
                // The listener is started but never accepts, so the probe's requests hang. The
                // WinForms timer clicks the cancel button after 1.5 s, and the result label must
                // then show the cancelled text.
                var stall = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); stall.Start();
                Kit.Field<Settings>(w, "settings").SpeedEndpoint = "http://127.0.0.1:" + ((IPEndPoint)stall.LocalEndpoint).Port;
                var cancel = new System.Windows.Forms.Timer { Interval = 1500 };
                cancel.Tick += delegate { cancel.Stop(); Kit.Button(w, "取消操作").PerformClick(); }; cancel.Start();
                Kit.Click(w, "开始测速");
                Assert.Equal("测速已取消或网络已改变，未生成完整结果", Kit.Field<System.Windows.Forms.Label>(w, "speedResult").Text);
                stall.Stop();
                w.Dispose();
            }
            finally { server.Kill(); }
        }

        class Answer : HttpMessageHandler
        {
            public Func<HttpResponseMessage> Make;
            /// <summary>
            /// Ignores both the request and the cancellation token.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { return Task.FromResult(Make()); }
        }
        static Exception Fails(Func<HttpResponseMessage> make)
        {
            var probe = new SpeedProbe(new HttpClient(new Answer { Make = make }), "http://speed.invalid", 1, 1);
            // GetResult rethrows the inner exception itself rather than an AggregateException, so
            // callers can check its type and message.
            return Assert.ThrowsAny<Exception>(() => probe.Run(CancellationToken.None, (n, b, r) => { }).GetAwaiter().GetResult());
        }
        /// <summary>
        /// Builds count zero bytes with the given media type; length, when set, overrides
        /// Content-Length.
        /// </summary>
        static HttpResponseMessage Bytes(int count, string type = "application/octet-stream", long? length = null)
        {
            var content = new ByteArrayContent(new byte[count]); content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type);
            if (length.HasValue) content.Headers.ContentLength = length;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        }

        [Fact]
        public void AnswersThatAreNotExactlyTheBytesAreRefused()
        {
            // With 1-byte sizes, a 2-byte body, a gzip encoding header and a non-binary type each
            // give a distinct message, and an empty deflate stream ends early.
            Assert.Contains("长度", Fails(() => Bytes(2)).Message);
            Assert.Contains("编码", Fails(() => { var r = Bytes(1); r.Content.Headers.ContentEncoding.Add("gzip"); return r; }).Message);
            Assert.Contains("非测试数据", Fails(() => Bytes(1, "text/html")).Message);
            Assert.IsType<EndOfStreamException>(Fails(() => { var r = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new System.IO.Compression.DeflateStream(new MemoryStream(), System.IO.Compression.CompressionMode.Decompress)) }; return r; }));
            // The download size must be at least 1, and the upload size at most UploadBytes.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SpeedProbe(new HttpClient(), "x", 0, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SpeedProbe(new HttpClient(), "x", 1, SpeedProbe.UploadBytes + 1));
        }
    }
}
