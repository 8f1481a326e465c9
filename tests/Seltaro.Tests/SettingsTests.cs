/*
 * Covers Localizer catalog choice and label translation, and the Settings save and load round
 * trip. Localizer.Language is static, so the translation test restores it in finally. The settings
 * test expects Language to start as system after Kit.NewTv(false).
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Seltaro.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ResolvePicksACatalogForEachCulture()
        {
            // Traditional script or HK and MO map to zh-TW, and Hans or SG to zh-CN. pt-PT maps to
            // pt-BR, ar-EG to ar, and the legacy in-ID to id. Other names, such as de-DE or xx,
            // fall back to en.
            string R(string culture) { return Localizer.Resolve("system", new Named(culture)); }
            Assert.Equal("zh-TW", R("zh-Hant-MO")); Assert.Equal("zh-TW", R("zh-HK"));
            Assert.Equal("zh-CN", R("zh-SG")); Assert.Equal("zh-CN", R("zh-Hans-HK"));
            Assert.Equal("pt-BR", R("pt-PT"));
            Assert.Equal("ar", R("ar-EG"));
            Assert.Equal("en", R("de-DE"));
            Assert.Equal("en", Localizer.Resolve("xx"));
            Assert.Equal("vi", Localizer.Resolve("vi"));
            Assert.Equal("id", R("in-ID"));
        }

        /// <summary>
        /// An invariant culture that reports any chosen Name, so Resolve sees exact names,
        /// including ones the runtime may not build itself.
        /// </summary>
        class Named : CultureInfo { readonly string name; public Named(string name) : base("") { this.name = name; } public override string Name { get { return name; } } }

        [Fact]
        public void TranslateSplitsOnlyAtALabelBoundary()
        {
            var before = Localizer.Language;
            try
            {
                Localizer.Language = "en";
                // A known label is translated only when followed by " · ", a full-width colon, a
                // newline or the end. After the colon a known label is translated too, while text
                // after a newline is kept as is, and text glued to a label stays untouched.
                Assert.Equal("Current device · 127.0.0.1:5555", Localizer.Translate("当前设备 · 127.0.0.1:5555"));
                Assert.Equal("Invalid package name: x!", Localizer.Translate("无效的应用包名：x!"));
                Assert.Equal("Invalid package name: Select an app", Localizer.Translate("无效的应用包名：请选择一个应用"));
                Assert.Equal("Connect to a TV first\n请选择一个应用", Localizer.Translate("请先连接电视\n请选择一个应用"));
                Assert.Equal("当前设备abc", Localizer.Translate("当前设备abc"));
                Assert.Equal("Battery 50%", Localizer.F("电量") + " 50%");
                // zh-CN returns the source text unchanged; zh-TW can replace a whole phrase.
                Localizer.Language = "zh-CN";
                Assert.Equal("当前设备 · x", Localizer.Translate("当前设备 · x"));
                Localizer.Language = "zh-TW";
                Assert.Equal("路由器", Localizer.Translate("路由或网关设备"));
            }
            finally { Localizer.Language = before; }
        }

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            Kit.NewTv(false);
            Assert.Equal("system", Settings.Load().Language);
            var s = new Settings { Language = "ar", SaveFolder = "/tmp/shots", PendingMedia = "m" };
            s.Devices.Add(new Device { Name = "Living room", Address = "10.0.0.5:5555" });
            s.Save();
            var back = Settings.Load();
            // Device.ToString joins the name and the address with " · ".
            Assert.Equal(new[] { "ar", "/tmp/shots", "m", "Living room · 10.0.0.5:5555" }, new[] { back.Language, back.SaveFolder, back.PendingMedia, back.Devices.Single().ToString() });
        }
    }
}
