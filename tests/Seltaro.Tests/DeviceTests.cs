/*
 * Drives device management through the window: connecting and the saved device list in Settings,
 * pairing with a code, device info and power keys. It also checks the text built from battery and
 * input-method dumps. NewTv(false) is used where the test itself must do the connect or pairing.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Seltaro.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ConnectSavesTheDeviceAndNamesItInTheStatus()
        {
            Kit.NewTv(false);
            var w = Kit.Window();
            Kit.Field<ComboBox>(w, "endpoint").Text = "127.0.0.1";
            Kit.Click(w, "连接");
            // A bare host typed into the endpoint box is connected with the default port added.
            Assert.Equal("127.0.0.1:5555", Kit.Field<string>(w, "connected"));
            Assert.Contains("127.0.0.1:5555", Kit.Field<Label>(w, "status").Text);
            Assert.Equal("127.0.0.1:5555", Kit.Field<ComboBox>(w, "devices").Items.Cast<Device>().Single().Address);
            // Settings.Load rereads the data folder, which proves the device was saved and not
            // just listed.
            Assert.Equal("127.0.0.1:5555", Settings.Load().Devices.Single().Address);
            var devices = Kit.Field<ComboBox>(w, "devices");
            // The name is typed with spaces around it; the saved record shows it trimmed and
            // joined to the address with " · ".
            devices.SelectedIndex = 0; Kit.Field<TextBox>(w, "deviceName").Text = " Living room ";
            Kit.Click(w, "保存名称");
            Assert.Equal("Living room · 127.0.0.1:5555", Settings.Load().Devices.Single().ToString());
            devices.SelectedIndex = 0; Kit.Click(w, "移除记录");
            Assert.Empty(Settings.Load().Devices);
            // A connect to a second loopback address is expected to fail, and the failure text
            // must reach a dialog.
            Kit.Field<ComboBox>(w, "endpoint").Text = "127.0.0.2:5555";
            Kit.Click(w, "连接");
            Assert.Contains("failed to connect", Kit.Seen.Last());
            w.Dispose();
        }

        [Fact]
        public void PairingWithAWrongCodeShowsTheTvsAnswer()
        {
            Kit.NewTv(false);
            var w = Kit.Window();
            Kit.Field<TextBox>(w, "pairing").Text = "127.0.0.1:37000";
            Kit.Field<TextBox>(w, "pairCode").Text = "654321";
            // A wrong code shows the TV's answer and clears the code box.
            Kit.Click(w, "六位码配对");
            Assert.Contains("Wrong password", Kit.Seen.Last());
            Assert.Equal("", Kit.Field<TextBox>(w, "pairCode").Text);
            Kit.Field<TextBox>(w, "pairCode").Text = "123456";
            Kit.Click(w, "六位码配对");
            // The correct code pairs without another dialog, so the failed attempt's message stays
            // the only entry.
            Assert.Single(Kit.Seen);
            w.Dispose();
        }

        [Fact]
        public void DeviceInfoAndPowerKeysReachTheTv()
        {
            Kit.NewTv();
            var w = Kit.Window();
            Kit.SetField(w, "connected", "127.0.0.1:5555");
            // The info box combines model, API level, screen size and IP address read from the TV.
            Kit.Click(w, "刷新信息");
            var info = Kit.Field<TextBox>(w, "deviceInfo").Text;
            Assert.Contains("STAND-IN TV", info);
            Assert.Contains("API 30", info);
            Assert.Contains("1920x1080", info);
            Assert.Contains("IP 127.0.0.1", info);
            Kit.Click(w, "休眠"); Kit.Click(w, "在线唤醒");
            // Cancelling the confirmation sends no reboot, though the prompt itself is recorded in
            // Seen.
            Kit.Answer = DialogResult.Cancel; Kit.Click(w, "重启");
            // Exactly two key lines, one from the sleep click and one from the wake click, in that
            // order.
            Assert.Equal("223\n224\n", Kit.State("keys.log"));
            Assert.DoesNotContain("reboot", Kit.State("am.log"));
            Assert.Contains("重启", Kit.Seen.Last());
            w.Dispose();
        }

        [Fact]
        public void BatteryAndInputMethodTextsReadTheDumps()
        {
            Localizer.Language = "zh-CN";
            // The percentage is level over scale, so 84 of 200 gives 42; status 2 is shown as
            // charging.
            Assert.Equal("电量 42% · 充电中", TvInfo.BatteryText("Current Battery Service state:\n  present: true\n  level: 84\n  scale: 200\n  status: 2\n"));
            // present: false takes priority over any level and gives the no-battery text.
            Assert.Equal("无电池（外接电源）", TvInfo.BatteryText("  present: false\n  level: 100\n"));
            // Ime reads its text through the passed command runner. It splits both CRLF and LF
            // lines and joins them with ", ".
            Assert.Equal("a/.A, b/.B", TvRemote.Ime(c => System.Threading.Tasks.Task.FromResult(c == "ime list -s" ? "a/.A\r\nb/.B\n" : "")).Result);
        }
    }
}
