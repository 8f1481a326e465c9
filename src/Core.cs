using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Seltaro
{
    /// <summary>
    /// Process, path and text helpers shared by the window and the TV classes.
    /// </summary>
    internal static class Core
    {
        static Core()
        {
            // Under Mono, removing the last NetworkAddressChanged handler (as the speed test does) closes the
            // runtime's netlink socket while its I/O poller still holds it; the pipe of a later adb run that
            // gets the same descriptor then fails. One handler for the process's life keeps it open.
            if (Type.GetType("Mono.Runtime") != null) System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += delegate { };
        }

        /// <summary>
        /// The program's data folder: settings, the log and the smoke test's verification files.
        /// </summary>
        public static string Root
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seltaro");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// Bundled tools (adb.exe, aapt.exe, the receiver APK) live in the tools folder beside the
        /// program.
        /// </summary>
        public static string Tool(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", name);
        }

        /// <summary>
        /// Plain words stay bare; any other argument is quoted, so each reaches the program as one
        /// argument whatever it holds. Backslashes are doubled only before a quote, as Windows
        /// splits a command line.
        /// </summary>
        public static string Quote(string argument)
        {
            if (Regex.IsMatch(argument, "^[A-Za-z0-9_.:/=+,@%-]+$")) return argument;
            var text = new StringBuilder("\"");
            for (int i = 0; i < argument.Length; i++)
            {
                int slashes = 0;
                while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
                if (i == argument.Length) { text.Append('\\', slashes * 2); break; }
                if (argument[i] == '"') text.Append('\\', slashes * 2 + 1).Append('"');
                else text.Append('\\', slashes).Append(argument[i]);
            }
            return text.Append('"').ToString();
        }

        /// <summary>
        /// Runs a program and returns what it printed. Standard output goes to output instead when
        /// one is given, for binary answers. A non-zero exit throws IOException with the text; a
        /// cancel or the time-out kills the program.
        /// </summary>
        public static Task<string> Execute(string exe, string[] args, CancellationToken token, Action<string> progress = null, Stream output = null, int timeoutMs = 30000)
        {
            // Each call waits on its own threads, so a few running programs cannot starve the pool.
            return Long(() =>
            {
                token.ThrowIfCancellationRequested();
                var info = new ProcessStartInfo(exe, Arguments(args))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = output == null ? Encoding.UTF8 : null, StandardErrorEncoding = Encoding.UTF8
                };
                var text = new StringBuilder();
                using (var process = Process.Start(info))
                using (token.Register(() => Kill(process)))
                {
                    Action<StreamReader> lines = reader =>
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            lock (text) text.Append(line).Append('\n');
                            if (progress != null && line.Trim().Length > 0) progress(line.Trim());
                        }
                    };
                    var error = Long(() => lines(process.StandardError));
                    var reading = output == null ? Long(() => lines(process.StandardOutput)) : Long(() => process.StandardOutput.BaseStream.CopyTo(output));
                    // A sink that refuses more bytes ends the program instead of leaving it blocked.
                    reading.ContinueWith(_ => Kill(process), TaskContinuationOptions.OnlyOnFaulted);
                    if (!process.WaitForExit(timeoutMs))
                    {
                        Kill(process);
                        throw new IOException(Path.GetFileName(exe) + " " + Localizer.Translate("运行超时"));
                    }
                    try { Task.WaitAll(error, reading); }
                    catch (AggregateException failure) { if (!token.IsCancellationRequested) throw failure.InnerException; }
                    token.ThrowIfCancellationRequested();
                    if (process.ExitCode != 0) throw new IOException(text.Length > 0 ? text.ToString().Trim() : Path.GetFileName(exe) + " exit " + process.ExitCode);
                    return text.ToString();
                }
            }, token);
        }

        static Task<T> Long<T>(Func<T> body, CancellationToken token) { return Task.Factory.StartNew(body, token, TaskCreationOptions.LongRunning, TaskScheduler.Default); }
        static Task Long(Action body) { return Task.Factory.StartNew(body, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default); }

        /// <summary>
        /// The command line of args, each quoted by Quote.
        /// </summary>
        public static string Arguments(System.Collections.Generic.IEnumerable<string> args) { return string.Join(" ", args.Select(Quote)); }

        public static void Kill(Process process)
        {
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        }

        public static Task<string> Run(string[] args, CancellationToken token, Action<string> progress = null, Stream output = null, int timeoutMs = 30000)
        {
            return Execute(Tool("adb.exe"), args, token, progress, output, timeoutMs);
        }

        /// <summary>
        /// "host" or "host:port" becomes "host:port", with 5555 as the default port.
        /// </summary>
        public static string Endpoint(string text)
        {
            var match = Regex.Match((text ?? "").Trim(), @"^([A-Za-z0-9]([A-Za-z0-9.-]*[A-Za-z0-9])?)(?::(\d{1,5}))?$");
            int port = match.Success && match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 5555;
            if (!match.Success || port < 1 || port > 65535) throw new IOException("请输入有效的电视地址，例如 192.168.1.20:5555");
            return match.Groups[1].Value + ":" + port;
        }

        /// <summary>
        /// Quotes one word for the TV's sh.
        /// </summary>
        public static string Shell(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Resolves a TV path, relative ones from /sdcard, and refuses any that leaves /sdcard.
        /// </summary>
        public static string Storage(string path)
        {
            var text = (path ?? "").Trim().Replace('\\', '/');
            var parts = new System.Collections.Generic.List<string>();
            foreach (var part in (text.StartsWith("/") ? text : "/sdcard/" + text).Split('/'))
            {
                if (part.Length == 0 || part == ".") continue;
                if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else parts.Add(part);
            }
            if (parts.Count == 0 || parts[0] != "sdcard") throw new IOException("只能访问 /sdcard 中的文件");
            return "/" + string.Join("/", parts);
        }

        public static string Package(string name)
        {
            if (name == null || !Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z][A-Za-z0-9_]*)+$")) throw new IOException("无效的应用包名：" + name);
            return name;
        }

        public static void Log(string text)
        {
            lock (typeof(Core)) File.AppendAllText(Path.Combine(Root, "seltaro.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>
        /// Runs cleanup only when action fails, then lets the error go on.
        /// </summary>
        public static async Task WithCleanup(Func<Task> action, Func<Task> cleanup)
        {
            try { await action(); }
            catch { await cleanup(); throw; }
        }
    }
}
