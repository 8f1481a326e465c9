/*
 * Embeds the top-level window of an already running mirror process into this form's black
 * viewport, with a collapsible remote-control pad below it. A 300 ms timer polls until a window of
 * that process carrying the expected title appears, then reparents it into Viewport and keeps it
 * sized to the viewport. Stopping goes through RequestStop, which asks the process to close. The
 * form cancels its own closing until Finish marks it ended, and the static Show wires Finish to
 * the process's Exited event. Disposing the form calls the caller's close callback while the
 * process still runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Seltaro {
    internal class ScreenWindow : Form {
        /// <summary>
        /// Three rows: the button strip, the viewport, and the remote pad, whose absolute height
        /// ArrangeRemote sets.
        /// </summary>
        TableLayoutPanel layout; 
        Panel remoteScroll;
        /// <summary>
        /// arranging blocks re-entry while ArrangeRemote changes row heights, which raises Layout
        /// again; arrangePending folds many requests into one BeginInvoke.
        /// </summary>
        bool arranging, arrangePending;
        /// <summary>
        /// Returning false from the visitor ends the enumeration early.
        /// </summary>
        delegate bool WindowVisitor(IntPtr handle, IntPtr data);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(WindowVisitor visitor, IntPtr data);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr handle, out uint id);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr handle, StringBuilder text, int count);
        [DllImport("user32.dll")]
        static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")]
        static extern bool MoveWindow(IntPtr hwnd, int x, int y, int w, int h, bool repaint);
        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr a, IntPtr b);

        public Panel Viewport = new Panel();
        public RemotePad Remote;
        readonly Process process;
        /// <summary>
        /// Zero until the timer finds the mirror window; ResizeChild and RequestStop act on it only
        /// once it is set.
        /// </summary>
        IntPtr child;
        readonly string childTitle;
        /// <summary>
        /// Set only by Finish; until then FormClosing turns a close into a stop request.
        /// </summary>
        bool ended;
        bool stopRequested;
        readonly Action<Exception> error;
        Timer watch = new Timer();

        /// <summary>
        /// Returns the first top-level window whose owning process matches and whose title equals
        /// childTitle exactly, or IntPtr.Zero when none matches.
        /// </summary>
        IntPtr FindChild() {
            var found = IntPtr.Zero;
            EnumWindows((handle, data) => {
                uint owner;
                GetWindowThreadProcessId(handle, out owner);
                if ((int)owner != process.Id) return true;
                var title = new StringBuilder(512);
                GetWindowText(handle, title, title.Capacity);
                if (title.ToString() != childTitle) return true;
                found = handle;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        public ScreenWindow(Process process, string address, Action<Exception> error, string childTitle = null) {
            // A null title falls back to Localizer.Brand.
            this.childTitle = childTitle ?? Localizer.Brand; this.process = process; this.error = error;
            Text = Localizer.Brand + " · " + Localizer.Translate("电视屏幕") + " · " + address;
            UiMetrics.ApplyLanguage(this);
            Size = new Size(980, 760); MinimumSize = new Size(640, 600);
            BackColor = Color.FromArgb(245, 247, 242);
            Font = new Font(Localizer.FontFamily, 10);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
            Controls.Add(layout);

            var topRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 48), FlowDirection = FlowDirection.RightToLeft };
            var toggle = new Button { Text = Localizer.Translate("展开遥控"), AutoSize = true, Height = 38 };
            topRow.Controls.Add(toggle);
            var stop = new Button { Text = Localizer.Translate("结束投屏"), AutoSize = true, Height = 38 };
            stop.Click += (s, e) => RequestStop();
            topRow.Controls.Add(stop);
            layout.Controls.Add(topRow, 0, 0);

            Viewport.Dock = DockStyle.Fill;
            Viewport.BackColor = Color.Black;
            layout.Controls.Add(Viewport, 0, 1);

            remoteScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false };
            // Each key press builds a fresh TvDevice for the call; code -1 sends voice input
            // instead of a key code.
            Remote = new RemotePad(async (code, token) => {
                var instance = new TvDevice(address, token);
                if (code == -1) {
                    await TvRemote.Voice(instance.Shell);
                    return;
                }
                await TvRemote.Send(instance.Shell, code);
            }, error);
            remoteScroll.Controls.Add(Remote);
            layout.Controls.Add(remoteScroll, 0, 2);
            // Any running remote action is stopped before the pad is shown or hidden and the rows
            // are re-laid out.
            toggle.Click += delegate {
                Remote.Stop();
                remoteScroll.Visible = !remoteScroll.Visible;
                QueueRemoteLayout();
                toggle.Text = Localizer.Translate(remoteScroll.Visible ? "收起遥控" : "展开遥控");
            };
            // Layout events queue the arrangement rather than run it, because ArrangeRemote
            // changes a row height and would raise Layout from inside itself.
            layout.Layout += (s, e) => QueueRemoteLayout();
            Remote.FontChanged += (s, e) => QueueRemoteLayout();
            Shown += (s, e) => { UiMetrics.FitWindow(this); QueueRemoteLayout(); };
            UiMetrics.ScaleForSystemDpi(this);

            Viewport.Resize += (s, e) => ResizeChild();
            Deactivate += (s, e) => Remote.StopRepeat();
            // Closing is cancelled until Finish sets ended, so the window outlives the process
            // only until its exit is seen.
            FormClosing += (s, e) => { if (!ended) { e.Cancel = true; RequestStop(); } };
            watch.Interval = 300;
            watch.Tick += delegate {
                try {
                    // Polling stops once the process is gone; the Exited handler in Show finishes
                    // the window.
                    if (process.HasExited) { watch.Stop(); return; }
                    if (child == IntPtr.Zero) {
                        // Refresh discards cached process data before the window search.
                        process.Refresh();
                        child = FindChild();
                        if (child != IntPtr.Zero) {
                            SetParent(child, Viewport.Handle);
                            int style = GetWindowLong(child, -16);
                            // Clears two style masks and the top bit, then ORs in one flag, so the
                            // reparented window is drawn inside Viewport at the position
                            // ResizeChild gives it.
                            SetWindowLong(child, -16, (style & ~0xC00000 & ~0xF0000 & int.MaxValue) | 0x40000000);
                            ResizeChild();
                        }
                    }
                }
                catch (Exception failure) { watch.Stop(); error(failure); }
            };
            watch.Start();
        }

        void QueueRemoteLayout() {
            // BeginInvoke needs a window handle, so requests made before the handle exists are
            // dropped; Shown queues one afterwards.
            if (arranging || arrangePending || !IsHandleCreated || IsDisposed) return;
            arrangePending = true;
            BeginInvoke(new Action(() => { arrangePending = false; if (!IsDisposed) ArrangeRemote(); }));
        }
        void ArrangeRemote() {
            if (arranging || Remote == null || remoteScroll == null) return;
            arranging = true;
            try {
                // A hidden pad collapses its row to zero; the finally block still clears
                // arranging.
                if (!remoteScroll.Visible) { layout.RowStyles[2].Height = 0; return; }
                int margin = UiMetrics.Px(Remote, 6);
                // Room left after the top row and a 144 px reserve for the viewport, never under
                // 150 px. If Px returns its argument and the default margins are 3 px, a 760 px
                // layout with a 48 px top row gives 760-48-144-6 = 562.
                int panelMax = Math.Max(UiMetrics.Px(Remote, 150), layout.ClientSize.Height - layout.GetRowHeights()[0] - UiMetrics.Px(Remote, 144) - remoteScroll.Margin.Vertical);
                // In that example the row gets min(450+12+6, 562) = 468.
                layout.RowStyles[2].Height = Math.Min(UiMetrics.Px(Remote, 450) + margin * 2 + remoteScroll.Margin.Vertical, panelMax);
                // Width leaves room for a vertical scrollbar; both sizes are floored at 1.
                Remote.FitAvailable(Math.Max(1, remoteScroll.ClientSize.Width - margin * 2 - SystemInformation.VerticalScrollBarWidth), Math.Max(1, (int)layout.RowStyles[2].Height - margin * 2 - remoteScroll.Margin.Vertical));
                remoteScroll.AutoScrollMinSize = new Size(Remote.Width + margin * 2, Remote.Height + margin * 2);
                // Centres the pad, never closer than margin to the left edge; adding
                // AutoScrollPosition, which is negative when scrolled, keeps the pad aligned with
                // the scrolled content.
                Remote.Location = new Point(Math.Max(margin, (remoteScroll.ClientSize.Width - Remote.Width - SystemInformation.VerticalScrollBarWidth) / 2) + remoteScroll.AutoScrollPosition.X, margin + remoteScroll.AutoScrollPosition.Y);
            }
            finally { arranging = false; }
        }
        void ResizeChild() {
            // Sizes are floored at 1 so an empty viewport still passes positive dimensions.
            if (child != IntPtr.Zero) MoveWindow(child, 0, 0, Math.Max(1, Viewport.Width), Math.Max(1, Viewport.Height), true);
        }
        public bool StopRequested { get { return stopRequested; } }
        /// <summary>
        /// Remote.Stop runs on every call, but the close request is sent once. Before the child is
        /// found, CloseMainWindow is tried; if it fails, the flag is reset so a later click can
        /// retry. An InvalidOperationException from a process that can no longer be queried is
        /// ignored.
        /// </summary>
        public void RequestStop() {
            Remote.Stop();
            if (stopRequested) return;
            stopRequested = true;
            try {
                if (!process.HasExited) {
                    if (child != IntPtr.Zero) PostMessage(child, 0x10, IntPtr.Zero, IntPtr.Zero);
                    else if (!process.CloseMainWindow()) { stopRequested = false; error(new IOException("镜像正在启动，请稍候再结束")); }
                }
            }
            catch (InvalidOperationException) { }
        }
        // Mono refuses Close while a modal box (such as the saved-recording message) is up, so the window is then disposed.
        public void Finish() { ended = true; watch.Stop(); Remote.Stop(); Close(); if (!IsDisposed) Dispose(); }
        /// <summary>
        /// Counts windows created by Show and not yet disposed; IsRunning reads it.
        /// </summary>
        static int shown;
        /// <summary>
        /// Exited fires off the UI thread, so Exited and Say post their work through this context.
        /// </summary>
        System.Threading.SynchronizationContext ui;
        public static bool IsRunning { get { return shown > 0; } }
        /// <summary>
        /// Shows the window of a running mirror process; the process's exit finishes the window,
        /// and close ends the process when the window goes first.
        /// </summary>
        public static ScreenWindow Show(string address, int processId, Action close) {
            var process = Process.GetProcessById(processId);
            ScreenWindow window = null;
            // The error lambda reads window only after the constructor returns, so the variable is
            // already assigned by then.
            window = new ScreenWindow(process, address, failure => window.Say(failure.Message)) { ui = System.Threading.SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext() };
            shown++;
            // close runs only for a still-running process; errors from querying a process that is
            // gone are ignored.
            window.Disposed += (s, e) => { shown--; try { if (!process.HasExited) close(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } };
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) => window.ui.Post(_ => { if (!window.IsDisposed) window.Finish(); }, null);
            window.Show();
            // Covers a process that exited before EnableRaisingEvents was set.
            if (process.HasExited) window.Finish();
            return window;
        }
        /// <summary>
        /// Posting lets callers return without waiting for the message box.
        /// </summary>
        void Say(string text) { ui.Post(_ => MessageBox.Show(Localizer.Translate(text), Localizer.Brand, MessageBoxButtons.OK, MessageBoxIcon.Warning), null); }
        public void ShowSaveFailure() { Say("录屏文件未能保存"); }
        /// <summary>
        /// The polling timer is disposed along with the form.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) watch.Dispose(); base.Dispose(disposing); }
    }
}
