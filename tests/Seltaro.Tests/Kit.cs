/*
 * Shared harness for every test class. Each NewTv points environment variables at fresh temporary
 * folders, and the window is driven through its private fields and methods by reflection. A timer
 * checks open modal forms every 100 ms. Click and Job pump the message loop until the window
 * reports the job done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seltaro.Tests
{
    /// <summary>
    /// A fresh stand-in TV (stubs/adb, state in SELTARO_TV) and data folder (XDG_DATA_HOME) per test,
    /// and helpers that drive MainWindow the way a user does: click a button, answer its dialogs.
    /// </summary>
    static class Kit
    {
        /// <summary>
        /// Folder holding the current TV's state; each NewTv replaces it.
        /// </summary>
        public static string Tv;
        /// <summary>
        /// Five levels up from the test binary folder, so this depends on the build output layout.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        /// <summary>
        /// Each call creates and returns a new uniquely named folder.
        /// </summary>
        public static string Temp() { var d = Path.Combine(Path.GetTempPath(), "seltaro-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        public static void NewTv(bool connect = true)
        {
            Tv = Temp();
            Environment.SetEnvironmentVariable("SELTARO_TV", Tv);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
            // Connecting here lets most tests skip the connect step; passing false leaves it to
            // the test.
            if (connect) Core.Run(new[] { "connect", "127.0.0.1:5555" }, CancellationToken.None).Wait();
        }
        public static string State(string file) { var p = Path.Combine(Tv, file); return File.Exists(p) ? File.ReadAllText(p) : ""; }
        public static string Adb(params string[] args) { return Core.Run(args, CancellationToken.None).Result; }
        public static string Sh(string command) { return Adb("-s", "127.0.0.1:5555", "shell", command); }
        public static string Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both streams are read fully before waiting. Their joined text is returned, or thrown
            // as IOException on a non-zero exit.
            var text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit();
            if (p.ExitCode != 0) throw new IOException(text);
            return text;
        }
        /// <summary>An APK made with aapt, with an icon when one is asked for.</summary>
        public static string Apk(string package, string label, int minSdk = 21, bool icon = false, string abi = null)
        {
            // The label goes into a string resource. versionCode 3 and versionName 1.3 are fixed,
            // which is why every app listed in AppTests shows 1.3.
            var dir = Temp(); var res = Path.Combine(dir, "res"); Directory.CreateDirectory(Path.Combine(res, "values"));
            File.WriteAllText(Path.Combine(res, "values", "strings.xml"), "<resources><string name=\"app\">" + label + "</string></resources>");
            if (icon) { Directory.CreateDirectory(Path.Combine(res, "mipmap-hdpi")); using (var b = new System.Drawing.Bitmap(48, 48)) { using (var g = System.Drawing.Graphics.FromImage(b)) g.Clear(System.Drawing.Color.Teal); b.Save(Path.Combine(res, "mipmap-hdpi", "ic_launcher.png")); } }
            File.WriteAllText(Path.Combine(dir, "AndroidManifest.xml"), "<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"" + package + "\" android:versionCode=\"3\" android:versionName=\"1.3\"><uses-sdk android:minSdkVersion=\"" + minSdk + "\" android:targetSdkVersion=\"30\"/><application android:label=\"@string/app\"" + (icon ? " android:icon=\"@mipmap/ic_launcher\"" : "") + "/></manifest>");
            var apk = Path.Combine(dir, package + ".apk");
            // aapt compiles against the framework resources; a failure throws with aapt's output.
            Run("aapt", "package -f -M " + dir + "/AndroidManifest.xml -S " + res + " -I /usr/share/android-framework-res/framework-res.apk -F " + apk);
            // The library is added from inside dir, so its path in the APK is lib/<abi>/libx.so.
            if (abi != null) { Directory.CreateDirectory(Path.Combine(dir, "lib", abi)); File.WriteAllText(Path.Combine(dir, "lib", abi, "libx.so"), "x"); Run("/bin/sh", "-c \"cd " + dir + " && aapt add " + apk + " lib/" + abi + "/libx.so\""); }
            return apk;
        }

        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null and
        /// the call throw.
        /// </summary>
        public static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        public static void SetField(object o, string name, object value) { o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value); }
        public static object Call(object o, string name, params object[] args)
        {
            // Picks the first private instance or static method whose parameters, in order, accept
            // the argument types. A null argument matches any parameter type.
            var m = o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).First(x => x.Name == name && x.GetParameters().Length == args.Length && x.GetParameters().Select(p => p.ParameterType).SequenceEqual(args.Select(a => a?.GetType()), new Fits()));
            return m.Invoke(o, args);
        }
        /// <summary>
        /// The hash code is constant so only Equals decides. The first type is the parameter's and
        /// the second the argument's, so the match is one-way.
        /// </summary>
        class Fits : IEqualityComparer<Type> { public bool Equals(Type p, Type a) { return a == null || p.IsAssignableFrom(a); } public int GetHashCode(Type t) { return 0; } }

        /// <summary>Texts of the dialogs shown so far; file dialogs take Files in turn, message boxes take Answer.</summary>
        public static List<string> Seen = new List<string>();
        public static Queue<string> Files = new Queue<string>();
        /// <summary>
        /// Every message box gets this result until the next Window call resets it to OK.
        /// </summary>
        public static DialogResult Answer = DialogResult.OK;
        [ThreadStatic] static System.Windows.Forms.Timer answering; // a Mono timer ticks only on the thread that made it
        public static MainWindow Window()
        {
            // Resets the dialog state so each window's Seen starts empty.
            Seen.Clear(); Files.Clear(); Answer = DialogResult.OK;
            // One DoEvents after Show lets the window finish showing before the test touches it.
            var w = new MainWindow(true, "zh-CN"); w.Show(); Application.DoEvents();
            // Created once per thread and never stopped, so one timer keeps answering dialogs for
            // every later window.
            if (answering == null) { answering = new System.Windows.Forms.Timer { Interval = 100 }; answering.Tick += delegate { AnswerDialogs(); }; answering.Start(); }
            return w;
        }
        static void AnswerDialogs()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                // Only visible modal forms count as dialogs waiting for an answer.
                if (!f.Modal || !f.Visible) continue;
                var all = Controls(f).ToList();
                // The message box's text comes from its private msgbox_text field, and setting
                // DialogResult closes it.
                if (f.GetType().Name == "MessageBoxForm") { Seen.Add(Field<string>(f, "msgbox_text")); f.DialogResult = Answer; }
                else if (f.GetType().Name == "DialogForm" && Files.Count > 0 && Settled(f))
                {
                    // The file name box is the editable ComboBox of exactly that type; subclasses
                    // are skipped.
                    all.OfType<ComboBox>().First(x => x.DropDownStyle == ComboBoxStyle.DropDown && x.GetType() == typeof(ComboBox)).Text = Files.Dequeue();
                    all.OfType<Button>().First(x => x.Text == "Open" || x.Text == "Save").PerformClick();
                }
                else if (all.OfType<TextBox>().Any()) { Seen.Add(all.OfType<TextBox>().First().Text); f.Close(); }
            }
        }
        /// <summary>Mono's file dialog makes thumbnails of the folder's images on a thread that deadlocks with a close before it is done.</summary>
        static bool Settled(Form dialog) { if (dialog != shown) { shown = dialog; shownAt = DateTime.Now; } return DateTime.Now - shownAt > TimeSpan.FromSeconds(1); }
        /// <summary>
        /// Track which dialog was first seen and when; a new dialog restarts the one-second wait.
        /// </summary>
        static Form shown; static DateTime shownAt;
        /// <summary>
        /// Depth-first walk that yields every descendant control.
        /// </summary>
        static IEnumerable<Control> Controls(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (var x in Controls(k)) yield return x; } }

        public static void Pump(Func<bool> done, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // On timeout, the message lists every dialog text seen so far, which shows where the
            // flow stopped.
            while (!done()) { if (DateTime.Now > until) throw new TimeoutException(string.Join(" | ", Seen)); Application.DoEvents(); Thread.Sleep(10); }
        }
        /// <summary>
        /// Buttons are found by their Tag, not by the text they display.
        /// </summary>
        public static Button Button(MainWindow w, string tag) { return Controls(w).OfType<Button>().First(x => (x.Tag as string) == tag); }
        /// <summary>Clicks the button whose untranslated text is tag, then waits until the job ends.</summary>
        public static void Click(MainWindow w, string tag)
        {
            var b = Button(w, tag);
            // If the button sits on one of the section panels, that page is shown first so the
            // click happens on a visible page.
            var page = Field<List<FlowLayoutPanel>>(w, "sections").FindIndex(p => p.Contains(b));
            if (page >= 0) { Call(w, "ShowPage", page); Application.DoEvents(); }
            // The job counts as finished when the button is enabled again and busy is cleared.
            b.PerformClick(); Pump(() => b.Enabled && !Field<bool>(w, "busy"));
        }
        /// <summary>Runs one of the window's private jobs through its Work, as its button does.</summary>
        public static void Job(MainWindow w, string title, Func<Task> action, bool need = true)
        {
            // Waits on the task Work returns rather than on the busy flag.
            var t = (Task)Call(w, "Work", title, action, need, true); Pump(() => t.IsCompleted);
        }
        /// <summary>
        /// Delays the reflective call until Work invokes the delegate, so the method starts inside
        /// the job.
        /// </summary>
        public static Func<Task> Method(MainWindow w, string name, params object[] args) { return () => (Task)Call(w, name, args); }
    }
}
