/*
 * Implements a remote-control keypad: a face area on top shows either a direction pad or a digit
 * grid, and three fixed rows of keys sit below it. Each button stores an integer code in its Tag.
 * Clicks, held left mouse buttons and keyboard keys pass that code to Send, which awaits the
 * injected send delegate with the current session token and routes failures to the error callback.
 * While a repeating key is held, the timer resends the code every 180 ms. Stop ends repeating and
 * swaps the session token, which cancels sends that are in flight.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Seltaro
{
    class RemotePad : UserControl
    {
        readonly Func<int, CancellationToken, Task> send;
        readonly Action<Exception> error;
        readonly System.Windows.Forms.Timer repeatTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Stop replaces this source after cancelling it, so only sends already started see the
        /// cancellation.
        /// </summary>
        CancellationTokenSource session = new CancellationTokenSource();
        /// <summary>
        /// These hold the last size given to FitAvailable, so the face toggle can refit. They stay
        /// zero until that first call.
        /// </summary>
        int availableWidth, availableHeight;
        /// <summary>
        /// sending blocks overlapping sends, numbers selects the digit face, and held stays true
        /// from a left press until StopRepeat.
        /// </summary>
        bool sending, numbers, held;
        /// <summary>
        /// The code is captured at press time, so timer ticks keep resending it even if the
        /// button's Tag changes later.
        /// </summary>
        int heldCode;
        readonly TableLayoutPanel layout;
        readonly Panel face = new Panel();
        readonly Button upper, lower;
        readonly ToolTip hints = new ToolTip();

        public RemotePad(Func<int, CancellationToken, Task> send, Action<Exception> error)
        {
            this.send = send;
            this.error = error;
            RightToLeft = RightToLeft.No;
            Font = new Font(Localizer.FontFamily, 10f);
            Size = new Size(288, 450);
            BackColor = Color.FromArgb(245, 247, 242);
            // Row 0 holds the face and takes all leftover height; rows 1 to 3 are fixed-height key
            // rows.
            layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 3 };
            for (int i = 0; i < 3; i++) layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            Controls.Add(layout);
            face.Dock = DockStyle.Fill; face.Margin = Padding.Empty;
            layout.Controls.Add(face, 0, 0); layout.SetColumnSpan(face, 3);
            layout.Controls.Add(Key("↶", "返回", 4, false), 0, 1);
            layout.Controls.Add(Key("⌂", "主页", 3, false), 1, 1);
            layout.Controls.Add(Key("⌫", "删除字符", 67, true), 2, 1);
            layout.Controls.Add(Key("＋", "音量 +", 24, true), 0, 2);
            layout.Controls.Add(Key("◉", "静音", 164, false), 1, 2);
            // These two buttons are kept in fields because the face toggle retargets their Tag to
            // channel codes.
            upper = Key("⇞", "向上翻页", 92, true);
            layout.Controls.Add(upper, 2, 2);
            layout.Controls.Add(Key("－", "音量 −", 25, true), 0, 3);
            // Code -2 is never sent; the Click handler treats it as the face toggle.
            var hide = Key("123", "显示或收起数字键", -2, false);
            layout.Controls.Add(hide, 1, 3);
            lower = Key("⇟", "向下翻页", 93, true);
            layout.Controls.Add(lower, 2, 3);
            BuildFace();
            repeatTimer.Interval = 180;
            // Send returns at once while an earlier send is pending, so a slow send drops ticks
            // rather than queueing them.
            repeatTimer.Tick += async (s, e) =>
            {
                if (held) await Send(heldCode);
            };
            VisibleChanged += (s, e) => { if (!Visible) Stop(); };
            EnabledChanged += (s, e) => { if (!Enabled) Stop(); };
        }

        /// <summary>
        /// Handlers read Tag when the event fires, so reassigning Tag changes what a button sends.
        /// Keys that do not repeat send on Click. Repeating keys send on left MouseDown instead,
        /// and their Click does nothing.
        /// </summary>
        Button Key(string text, string label, int code, bool repeat)
        {
            var b = new Button
            {
                Text = text, AccessibleName = Localizer.Translate(label), Dock = DockStyle.Fill, Margin = new Padding(4),
                FlatStyle = FlatStyle.Flat,
                BackColor = code == 23 ? Color.FromArgb(8, 127, 117) : Color.FromArgb(232, 240, 228),
                ForeColor = code == 23 ? Color.White : Color.FromArgb(8, 127, 117),
                Font = new Font(code == -1 ? "Segoe MDL2 Assets" : "Segoe UI", code == 23 ? 20 : (code == -2 || code == 92 || code == 93 ? 12 : 17.0f)),
                Tag = code,
                TabStop = true
            };
            b.FlatAppearance.BorderSize = 0;
            hints.SetToolTip(b, Localizer.Translate(label));
            b.Click += async (s, e) =>
            {
                if ((int)b.Tag == -2)
                {
                    Stop();
                    numbers = !numbers;
                    BuildFace();
                    // The face height depends on numbers, so the control is resized; this is
                    // skipped before the first FitAvailable call.
                    if (availableWidth > 0) FitAvailable(availableWidth, availableHeight);
                    if (Parent != null) Parent.PerformLayout();
                    // With numbers on, upper sends 166 and lower sends 167; with it off they send
                    // 92 and 93.
                    upper.Tag = numbers ? 166 : 92;
                    lower.Tag = numbers ? 167 : 93;
                    upper.Text = numbers ? "CH+" : "⇞";
                    lower.Text = numbers ? "CH−" : "⇟";
                    upper.AccessibleName = Localizer.Translate(numbers ? "频道向上" : "向上翻页");
                    lower.AccessibleName = Localizer.Translate(numbers ? "频道向下" : "向下翻页");
                    hints.SetToolTip(upper, upper.AccessibleName);
                    hints.SetToolTip(lower, lower.AccessibleName);
                    return;
                }
                if (!repeat) await Send((int)b.Tag);
            };
            if (repeat)
            {
                b.MouseDown += async (s, e) =>
                {
                    if (e.Button != MouseButtons.Left) return;
                    // One send goes out immediately. The timer starts only if the button is still
                    // held after that await, so a release during the first send never starts
                    // repeating.
                    heldCode = (int)b.Tag; held = true; await Send(heldCode); if (held) repeatTimer.Start();
                };
                b.MouseUp += (s, e) => StopRepeat();
                b.MouseLeave += (s, e) => StopRepeat();
                // Losing mouse capture without a MouseUp, for example on a focus change, also ends
                // repeating.
                b.MouseCaptureChanged += (s, e) => { if (!b.Capture) StopRepeat(); };
            }
            // Arrows, Return and Escape would otherwise move focus, click the button or close the
            // form before KeyDown sees them.
            b.PreviewKeyDown += (s, e) => { if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) e.IsInputKey = true; };
            b.KeyDown += async (s, e) =>
            {
                // Arrow, Return and Escape keys send remote codes whichever button has focus;
                // Space sends a repeating key's code; Click sends the other keys' codes on release.
                int code = e.KeyCode == Keys.Up ? 19 : e.KeyCode == Keys.Down ? 20 :
                    e.KeyCode == Keys.Left ? 21 : e.KeyCode == Keys.Right ? 22 :
                    e.KeyCode == Keys.Return ? 23 : e.KeyCode == Keys.Escape ? 4 :
                    e.KeyCode == Keys.Space && repeat ? (int)b.Tag : 0;
                // 0 marks an unmapped key, or Space on a key that does not repeat, and is ignored
                // here.
                if (code <= 0) return;
                // This stops the KeyPress that would otherwise follow.
                e.SuppressKeyPress = true;
                await Send(code);
            };
            return b;
        }

        /// <summary>
        /// With Px returning values unchanged (96 DPI, 10 pt font) and a 400 by 500 space: min(400,
        /// 500−162) is 338, capped at 288, floored at 168, giving 288. The result is a 288×450
        /// direction face, or 288×378 with digits.
        /// </summary>
        public void FitAvailable(int width, int height)
        {
            availableWidth = width; availableHeight = height;
            int hintHeight = UiMetrics.Px(this, 162);
            int minWidth = UiMetrics.Px(this, 168);
            int keyWidth = Math.Max(minWidth, Math.Min(UiMetrics.Px(this, 288), Math.Min(width, height - hintHeight)));
            int faceHeight = numbers ? UiMetrics.Px(this, 216) : keyWidth;
            // Key rows are rescaled on every fit, since Px depends on the current DPI and font.
            for (int row = 1; row < 4; row++) layout.RowStyles[row].Height = UiMetrics.Px(this, 54);
            Size = new Size(keyWidth, faceHeight + hintHeight);
        }

        void BuildFace()
        {
            while (face.Controls.Count > 0) face.Controls[0].Dispose();
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = numbers ? 4 : 3 };
            for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            for (int i = 0; i < grid.RowCount; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / grid.RowCount));
            face.Controls.Add(grid);
            // Digits map to code d+7, so 1 sends 8 and 9 sends 16; 0 sends 7. The other branch
            // lays out nine keys in three rows, and only codes 19 to 22 repeat.
            if (numbers) { for (int d = 1; d <= 9; d++) grid.Controls.Add(Key(d.ToString(), d.ToString(), d + 7, false), (d - 1) % 3, (d - 1) / 3); grid.Controls.Add(Key("☰", "菜单", 82, false), 0, 3); grid.Controls.Add(Key("0", "0", 7, false), 1, 3); grid.Controls.Add(Key("⚙", "电视设置", 176, false), 2, 3); }
            else { int[] fixedCodes = { 26, 19, -1, 21, 23, 22, 82, 20, 176 }; string[] glyphs = { "⏻", "▲", "\uE720", "◀", "✓", "▶", "☰", "▼", "⚙" }; string[] labels = { "电源", "向上", "电视语音助手", "向左", "确认", "向右", "菜单", "向下", "电视设置" }; for (int i = 0; i < 9; i++) grid.Controls.Add(Key(glyphs[i], labels[i], fixedCodes[i], fixedCodes[i] >= 19 && fixedCodes[i] <= 22), i % 3, i / 3); }
        }

        async Task Send(int code)
        {
            // Presses made while a send is pending are dropped, not queued.
            if (sending || IsDisposed) return;
            sending = true;
            // Cancellation from Stop is ignored silently. Any other failure ends repeating before
            // it is reported.
            try { await send(code, session.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { StopRepeat(); error(ex); }
            finally { sending = false; }
        }

        public void StopRepeat() { held = false; repeatTimer.Stop(); }
        /// <summary>
        /// Cancelling before replacing the source means later sends get a fresh token that is not
        /// cancelled.
        /// </summary>
        public void Stop() { StopRepeat(); session.Cancel(); session.Dispose(); session = new CancellationTokenSource(); }
        protected override void Dispose(bool disposing)
        {
            // The session source is cancelled before disposal, so pending sends observe
            // cancellation.
            if (disposing) { StopRepeat(); repeatTimer.Dispose(); session.Cancel(); session.Dispose(); hints.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
