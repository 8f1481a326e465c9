/*
 * Checks the core helpers without a window. It covers the built executable's smoke-test mode,
 * byte-exact argument passing and error text in Core.Execute, endpoint and /sdcard path
 * normalisation, and WithCleanup running cleanup only on failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Seltaro.Tests
{
    public class CoreTests
    {
        [Fact]
        public void SmokeTestWritesTheIconAndSixPages()
        {
            var data = Kit.Temp();
            // Runs the real executable under mono with XDG_DATA_HOME pointed at an empty folder,
            // so the verification files can only come from this run.
            var p = new System.Diagnostics.Process(); p.StartInfo = new System.Diagnostics.ProcessStartInfo("mono", "Seltaro.exe --smoke-test en") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            p.StartInfo.EnvironmentVariables["XDG_DATA_HOME"] = data; p.Start();
            Assert.True(p.WaitForExit(120000)); Assert.Equal(0, p.ExitCode);
            var files = new DirectoryInfo(Path.Combine(data, "Seltaro", "verification")).GetFiles();
            // Expects exactly six 'en' pages numbered 0 to 5 plus the icon, in ordinal order, and
            // no other file.
            Assert.Equal(new[] { "page-en-0.png", "page-en-1.png", "page-en-2.png", "page-en-3.png", "page-en-4.png", "page-en-5.png", "seltaro.ico" }, files.Select(f => f.Name).OrderBy(x => x, StringComparer.Ordinal));
            Assert.All(files, f => Assert.True(f.Length > 0));
        }

        [Fact]
        public void ExecuteHandsEveryArgumentOverByteForByte()
        {
            var file = Path.Combine(Kit.Temp(), "args");
            // These arguments would break naive quoting: spaces, embedded quotes, an empty string,
            // non-ASCII text, trailing and quote-adjacent backslashes, and shell syntax.
            var args = new[] { "two words", "say \"hi\"", "", "中文 é", "tail\\", "a\\\"b", "$HOME 'x'" };
            Core.Execute(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seltaro.exe"), new[] { "--echo-args", file }.Concat(args).ToArray(), CancellationToken.None).Wait();
            // The echo mode writes each received argument as one base64 line, so decoding gives
            // back the exact UTF-8 text.
            Assert.Equal(args, File.ReadAllLines(file).Select(x => Encoding.UTF8.GetString(Convert.FromBase64String(x))));
            var error = Assert.Throws<AggregateException>(() => Core.Execute("/bin/sh", new[] { "-c", "echo broken >&2; exit 3" }, CancellationToken.None).Wait());
            // When the process exits non-zero, its standard error, without the trailing newline,
            // becomes the exception message.
            Assert.Equal("broken", error.InnerException.Message);
        }

        [Fact]
        public void EndpointAddsTheDefaultPortAndRefusesBadAddresses()
        {
            // Surrounding spaces are trimmed, and 5555 is appended when no port is given; an
            // explicit port is kept.
            Assert.Equal("192.168.1.20:5555", Core.Endpoint(" 192.168.1.20 "));
            Assert.Equal("tv.local:37000", Core.Endpoint("tv.local:37000"));
            // An empty host or port, port 0 or above 65535, embedded spaces, and non-digit ports
            // all throw IOException.
            foreach (var bad in new[] { "", "tv:", ":5555", "tv:0", "tv:65536", "a b", "tv:55x" })
                Assert.Throws<IOException>(() => Core.Endpoint(bad));
        }

        [Fact]
        public void StorageKeepsPathsUnderSdcard()
        {
            // Dot segments and a trailing slash are resolved, so /sdcard/Download/../Movies/
            // becomes /sdcard/Movies.
            Assert.Equal("/sdcard/Movies", Core.Storage("/sdcard/Download/../Movies/"));
            Assert.Equal("/sdcard/Download", Core.Storage("Download"));
            // Backslashes count as separators, and "." segments drop out.
            Assert.Equal("/sdcard/a/b", Core.Storage("\\sdcard\\a\\.\\b"));
            // Paths that resolve outside /sdcard are refused, including climbing out with "..".
            foreach (var bad in new[] { "/sdcard/..", "/data/local/tmp", "../etc", "/" })
                Assert.Throws<IOException>(() => Core.Storage(bad));
        }

        [Fact]
        public void CleanupRunsOnlyWhenTheActionFails()
        {
            int cleaned = 0;
            // The succeeding action leaves the counter at 0. Only the failing one raises it to 1,
            // and its own exception is rethrown with its message unchanged.
            Core.WithCleanup(() => System.Threading.Tasks.Task.FromResult(0), async () => cleaned++).Wait();
            var error = Assert.Throws<AggregateException>(() => Core.WithCleanup(() => throw new IOException("push failed"), async () => cleaned++).Wait());
            Assert.Equal("push failed", error.InnerException.Message);
            Assert.Equal(1, cleaned);
        }
    }
}
