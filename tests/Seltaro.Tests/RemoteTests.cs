/*
 * Checks the remote pad end to end and the TvRemote helpers directly. The pad test finds buttons
 * by integer Tag, clicks them or feeds them key messages, waits on the pad's private sending flag
 * after each step, and reads keys.log and am.log from the TV that Kit.NewTv prepares. The other
 * two tests call TvRemote statics, one with fixed text and one with a scripted shell delegate.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Seltaro.Tests
{
    public class RemoteTests
    {
        /// <summary>
        /// Waiting for the sending flag to clear makes each press finish before the next one
        /// starts, so keys.log keeps the press order.
        /// </summary>
        static void Press(RemotePad pad, int code) { Application.DoEvents(); Key(pad, code).PerformClick(); Kit.Pump(() => !Kit.Field<bool>(pad, "sending")); }
        /// <summary>
        /// Returns the first match in depth-first order; a null or non-int Tag on any button walked
        /// before the match makes the unboxing cast throw.
        /// </summary>
        static Button Key(Control pad, int code) { return Walk(pad).OfType<Button>().First(b => (int)b.Tag == code); }
        /// <summary>Hands a key message to the control the way the message loop does.</summary>
        static void Deliver(Control c, int msg, Keys key)
        {
            var m = Message.Create(c.Handle, msg, (System.IntPtr)key, System.IntPtr.Zero);
            // Only key-down (0x100) gets the preprocessing pass, and WndProc is skipped when that
            // pass consumes it; key-up (0x101) and an unconsumed key-down go to the protected
            // WndProc through reflection.
            if (msg != 0x100 || c.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed) typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { m });
        }
        /// <summary>
        /// Pre-order walk: each child is yielded, then its whole subtree, before the next sibling.
        /// </summary>
        static IEnumerable<Control> Walk(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (var x in Walk(k)) yield return x; } }

        [Fact]
        public void PadKeysReachTheTvThroughRemoteCommand()
        {
            Kit.NewTv();
            var w = Kit.Window();
            Kit.SetField(w, "connected", "127.0.0.1:5555");
            Kit.Call(w, "ShowPage", 1);
            var pad = Kit.Field<RemotePad>(w, "mainRemote");
            // Only 3 and 12 reach keys.log. The -2 and 176 presses leave it untouched, and this
            // batch is what must start the settings activity checked in am.log.
            Press(pad, 3); Press(pad, -2); Press(pad, 12); Press(pad, 176);
            Assert.Equal("3\n12\n", Kit.State("keys.log"));
            Assert.Contains("android.settings.SETTINGS", Kit.State("am.log"));
            Kit.SetField(w, "busy", true);
            // While the window is busy, a click must send nothing, so the test pumps around a
            // half-second wait and expects keys.log unchanged.
            Key(pad, 4).PerformClick(); Application.DoEvents(); System.Threading.Thread.Sleep(500); Application.DoEvents();
            Assert.Equal("3\n12\n", Kit.State("keys.log"));
            Kit.SetField(w, "busy", false);
            // Enter on the key tagged 7 logs code 23, not 7.
            var ok = Key(pad, 7); ok.Focus(); Deliver(ok, 0x100, Keys.Return);
            Kit.Pump(() => Kit.State("keys.log") != "3\n12\n", 10); Kit.Pump(() => !Kit.Field<bool>(pad, "sending")); Assert.Equal("3\n12\n23\n", Kit.State("keys.log"));
            // Space held on a key that does not repeat sends its code once, on release.
            var home = Key(pad, 3); home.Focus(); Deliver(home, 0x100, Keys.Space); Kit.Pump(() => !Kit.Field<bool>(pad, "sending")); Deliver(home, 0x101, Keys.Space);
            Kit.Pump(() => Kit.State("keys.log") != "3\n12\n23\n", 10); Kit.Pump(() => !Kit.Field<bool>(pad, "sending")); Assert.Equal("3\n12\n23\n3\n", Kit.State("keys.log"));
            w.Dispose();
        }

        [Fact]
        public void ChannelKeysBecomeDpadOnlyWithMetvInFront()
        {
            // 166 and 167 become 19 and 20 only when the resumed-activity record names the package
            // com.metv.tv, in either of the two line forms.
            Assert.Equal(19, TvRemote.ChannelCode(166, "  mResumedActivity: ActivityRecord{1 u0 com.metv.tv/.Main t3}"));
            Assert.Equal(20, TvRemote.ChannelCode(167, "topResumedActivity=ActivityRecord{1 u0 com.metv.tv/com.metv.Play t3}"));
            // A package that merely ends in metv.tv, a line with no activity record, and null all
            // keep the code.
            Assert.Equal(166, TvRemote.ChannelCode(166, "  mResumedActivity: ActivityRecord{1 u0 org.xmetv.tv/.Main t3}"));
            Assert.Equal(167, TvRemote.ChannelCode(167, "  mResumedActivity: com.metv.tv"));
            Assert.Equal(166, TvRemote.ChannelCode(166, null));
            Assert.Equal("com.a/.Voice", TvRemote.Component("priority=0 preferredOrder=0\nandroid/com.android.internal.app.ResolverActivity\ncom.a/.Voice\n"));
            Assert.Equal("", TvRemote.Component("No activity found\n x/y z"));
        }

        [Fact]
        public void VoiceFallsThroughItsActionsToTheAssistantKey()
        {
            var sent = new List<string>();
            // The scripted shell behaves like this: cmd WEB_SEARCH queries resolve, every am start
            // throws, the voice_interaction_service query returns service, and other cmd queries
            // find no activity.
            Task<string> Tv(string c, string service)
            {
                sent.Add(c);
                if (c.Contains("WEB_SEARCH") && c.StartsWith("cmd")) return Task.FromResult("com.g/.Search");
                if (c.StartsWith("am start")) throw new IOException("Error: broken");
                return Task.FromResult(c.Contains("voice_interaction_service") ? service : c.StartsWith("cmd") ? "No activity found" : "");
            }
            TvRemote.Voice(c => Tv(c, "com.g/.Assist")).Wait();
            Assert.Equal("input keyevent 231", sent.Last());
            Assert.Single(sent.Where(c => c.StartsWith("am start")));
            // When the service query answers "null", Voice fails; Wait wraps the error in
            // AggregateException, so the message is read from InnerException.
            var error = Assert.Throws<System.AggregateException>(() => TvRemote.Voice(c => Tv(c, "null")).Wait());
            Assert.Contains("没有可用的系统语音入口", error.InnerException.Message);
        }
    }
}
