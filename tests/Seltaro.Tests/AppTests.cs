using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Seltaro.Tests
{
    public class AppTests
    {
        /// <summary>
        /// Builds a new TvDevice for the endpoint that NewTv connected; the token is never
        /// cancelled.
        /// </summary>
        static TvDevice Tv() { return new TvDevice("127.0.0.1:5555", CancellationToken.None); }

        [Fact]
        public void AppsListShowsLabelsVersionsStateAndIcons()
        {
            Kit.NewTv();
            Tv().Install(Kit.Apk("org.zeta.player", "Zeta Player", icon: true)).Wait();
            Tv().Install(Kit.Apk("com.alpha.tv", "Alpha")).Wait();
            // Disables the app through the shell rather than the window, so the window must read
            // the disabled state back from the TV.
            Kit.Sh("pm disable-user --user 0 com.alpha.tv");
            var w = Kit.Window();
            Kit.SetField(w, "connected", "127.0.0.1:5555");
            Kit.Click(w, "刷新应用");
            // Joins each row's subitem texts with '|' so label, package, version and state compare
            // as one array. Alpha is expected before Zeta even though Zeta was installed first.
            var rows = Kit.Field<ListView>(w, "apps").Items.Cast<ListViewItem>().Select(r => string.Join("|", r.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text))).ToArray();
            Assert.Equal(new[] { "Alpha|com.alpha.tv|1.3|已停用", "Zeta Player|org.zeta.player|1.3|已启用" }, rows);
            // Only the APK built with icon: true gets an image, keyed by package name; the
            // icon-less one gets none.
            Assert.True(Kit.Field<ImageList>(w, "appIcons").Images.ContainsKey("org.zeta.player"));
            Assert.False(Kit.Field<ImageList>(w, "appIcons").Images.ContainsKey("com.alpha.tv"));
            // Setting the filter text alone, with no click, narrows the list to the single row
            // matching "zeta".
            Kit.Field<TextBox>(w, "filter").Text = "zeta";
            Assert.Single(Kit.Field<ListView>(w, "apps").Items);
            // Starting with nothing selected must show the please-select message instead of
            // reaching the TV.
            Kit.Click(w, "启动");
            Assert.Contains("请选择一个应用", Kit.Seen.Last());
            Kit.Field<ListView>(w, "apps").Items[0].Selected = true;
            Kit.Click(w, "启动");
            // The launch goes through monkey for the selected package, which the TV side records
            // in am.log.
            Assert.Contains("monkey -p org.zeta.player", Kit.State("am.log"));
            Kit.Click(w, "卸载");
            Assert.DoesNotContain("org.zeta.player", Kit.Sh("pm list packages -3"));
            w.Dispose();
        }

        [Fact]
        public void ChangeAppRefusesTheCurrentInputMethodAndChecksTheAnswer()
        {
            Kit.NewTv();
            Tv().Install(Kit.Apk("com.keys.ime", "Keys")).Wait();
            Kit.Sh("settings put secure default_input_method com.keys.ime/.Ime");
            // ChangeApp refuses while com.keys.ime is the default input method, so the refusal
            // surfaces as the inner exception of Wait.
            var error = Assert.Throws<AggregateException>(() => Tv().ChangeApp("com.keys.ime", "disable-user").Wait());
            Assert.Contains("请先切换到其他输入法", error.InnerException.Message);
            // Enabling is still allowed for the current input method, and the TV's answer comes
            // back as the result.
            Assert.Contains("enabled", Tv().ChangeApp("com.keys.ime", "enable").Result);
            // Acting on a package that is not installed must fail rather than return the TV's
            // text.
            Assert.Throws<AggregateException>(() => Tv().ChangeApp("com.not.there", "uninstall").Wait());
            // Once another input method is the default, the same disable-user call succeeds.
            Kit.Sh("settings put secure default_input_method other.ime/.Ime");
            Assert.Contains("disabled-user", Tv().ChangeApp("com.keys.ime", "disable-user").Result);
        }

        [Fact]
        public void IconComesFromTheApk()
        {
            // The 48-pixel bitmap that Kit.Apk packed as the launcher icon comes back at that
            // width.
            using (var icon = Imaging.FromApk(File.ReadAllBytes(Kit.Apk("com.icon.app", "Icon", icon: true))))
                Assert.Equal(48, icon.Width);
            // An APK with no icon resource makes FromApk throw IOException.
            Assert.Throws<IOException>(() => Imaging.FromApk(File.ReadAllBytes(Kit.Apk("com.plain.app", "Plain"))));
        }

        /// <summary>
        /// Badging text laid out as aapt prints it, with the target SDK left as a format slot so
        /// each check below varies only that number.
        /// </summary>
        const string Badging = "package: name='com.a.b' versionCode='7' versionName='2.1' platformBuildVersionName=''\nsdkVersion:'21'\ntargetSdkVersion:'{0}'\napplication-label:'A B'\n";

        [Fact]
        public void PreflightReadsTheBadgingAndRefusesWhatTheTvCannotInstall()
        {
            var info = ApkPreflight.Parse(string.Format(Badging, 30));
            Assert.Equal("com.a.b|2.1|A B|21|30", info.Package + "|" + info.Version + "|" + info.Label + "|" + info.Minimum + "|" + info.Target);
            // A split APK, marked by split=, is refused at parse time.
            Assert.Throws<IOException>(() => ApkPreflight.Parse("package: name='com.a.b' versionCode='7' versionName='2.1' split='config.xx'\n"));
            // A missing versionCode together with a non-numeric sdkVersion makes the text fail to
            // parse.
            Assert.Throws<IOException>(() => ApkPreflight.Parse("package: name='com.a.b' versionName='2.1'\nsdkVersion:'Tiramisu'\n"));
            // Worked through: target 23 passes on API 34; target 22 fails DEPRECATED on 34; target
            // 23 fails DEPRECATED on 35. Target 30 fails OLDER_SDK on API 19 because the minimum
            // of 21 exceeds 19.
            ApkPreflight.Validate(ApkPreflight.Parse(string.Format(Badging, 23)), "arm64-v8a", 34);
            Assert.Contains("DEPRECATED", Assert.Throws<IOException>(() => ApkPreflight.Validate(ApkPreflight.Parse(string.Format(Badging, 22)), "", 34)).Message);
            Assert.Contains("DEPRECATED", Assert.Throws<IOException>(() => ApkPreflight.Validate(ApkPreflight.Parse(string.Format(Badging, 23)), "", 35)).Message);
            Assert.Contains("OLDER_SDK", Assert.Throws<IOException>(() => ApkPreflight.Validate(ApkPreflight.Parse(string.Format(Badging, 30)), "", 19)).Message);
            // Once the APK lists an x86_64 library, a device offering only the arm ABIs is
            // refused. A comma-separated device list that includes x86_64 passes.
            info.Abis.Add("x86_64");
            Assert.Contains("NO_MATCHING_ABIS", Assert.Throws<IOException>(() => ApkPreflight.Validate(info, "armeabi-v7a, armeabi", 30)).Message);
            ApkPreflight.Validate(info, "arm64-v8a,x86_64", 30);
        }

        [Fact]
        public void InstallChecksTheApkThenInstallsAndReloads()
        {
            Kit.NewTv();
            var w = Kit.Window();
            Kit.SetField(w, "connected", "127.0.0.1:5555");
            // Calls DropFile by reflection with a DragEventArgs carrying one APK path, as a drag
            // onto the window would.
            Kit.Call(w, "DropFile", w, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Kit.Apk("com.new.app", "New App") }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            // The drop starts a job without waiting, so the message loop is pumped until a dialog
            // has appeared and busy is cleared.
            Kit.Pump(() => Kit.Seen.Count > 0 && !Kit.Field<bool>(w, "busy"));
            Assert.Contains("com.new.app", Kit.Seen.Last());
            Assert.Equal("New App", Kit.Field<ListView>(w, "apps").Items[0].Text);
            // minSdk 33 is above the API 30 that this TV reports, so the install is refused with
            // the OLDER_SDK message.
            Kit.Job(w, "安装 APK", Kit.Method(w, "InstallFiles", (object)new[] { Kit.Apk("com.future.app", "Future", minSdk: 33) }), false);
            Assert.Contains("INSTALL_FAILED_OLDER_SDK", Kit.Seen.Last());
            Kit.Job(w, "安装 APK", Kit.Method(w, "InstallFiles", (object)new[] { Kit.Apk("com.x86.app", "X86", abi: "x86_64") }), false);
            Assert.Contains("NO_MATCHING_ABIS", Kit.Seen.Last());
            // A file named .apk that holds no zip data must also fail without installing anything.
            var notApk = Path.Combine(Kit.Temp(), "fake.apk"); File.WriteAllText(notApk, "not a zip");
            Kit.Job(w, "安装 APK", Kit.Method(w, "InstallFiles", (object)new[] { notApk }), false);
            // Neither refused APK reaches the package list, so the checks run before any install.
            Assert.DoesNotContain("com.future.app", Kit.Sh("pm list packages -3"));
            Assert.DoesNotContain("com.x86.app", Kit.Sh("pm list packages -3"));
            w.Dispose();
        }
    }
}
