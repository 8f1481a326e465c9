using System;
using System.Drawing;
using System.Windows.Forms;

namespace Seltaro
{
    static class UiMetrics
    {
        internal static void ApplyLanguage(Form window)
        {
            window.RightToLeft = Localizer.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            window.RightToLeftLayout = Localizer.IsRtl;
        }

        /// <summary>
        /// AutoScaleMode is cleared before scaling; assigning it later would scale the layout
        /// again.
        /// </summary>
        internal static void ScaleForSystemDpi(Form window)
        {
            // Resolve WinForms' own dependent scale properties to this frozen layout,
            // then scale it explicitly. Applying AutoScaleMode.Dpi after initialization
            // makes dialogs compound-scale: measured TableLayout rows/columns stay at
            // the old DPI while buttons and margins continue to grow.
            window.AutoScaleMode = AutoScaleMode.None;
            using (Graphics graphics = window.CreateGraphics())
            {
                float factor = graphics.DpiX / 96f;
                // Skips near-96 DPI so rounding does not nudge sizes at 100 percent.
                if (Math.Abs(factor - 1f) > 0.01f) window.Scale(new SizeF(factor, factor));
            }
        }

        /// <summary>
        /// Scales by DPI and also by font size relative to 10 pt; at 144 DPI and a 10 pt font, 54
        /// becomes 81. Never below 1.
        /// </summary>
        internal static int Px(Control control, int value)
        {
            using (Graphics g = control.CreateGraphics())
                return Math.Max(1, (int)Math.Round(value * g.DpiX / 96f * control.Font.SizeInPoints / 10f));
        }

        internal static void FitWindow(Form window)
        {
            Rectangle area = Screen.FromControl(window).WorkingArea;
            // The minimum is lowered first so the Size clamp below is not overridden by it.
            window.MinimumSize = new Size(Math.Min(window.MinimumSize.Width, area.Width), Math.Min(window.MinimumSize.Height, area.Height));
            window.Size = new Size(Math.Min(window.Width, area.Width), Math.Min(window.Height, area.Height));
            // Moves the window back inside the working area, preferring the top-left edge when it
            // is larger than the area.
            window.Location = new Point(Math.Max(area.Left, Math.Min(window.Left, area.Right - window.Width)), Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.Height)));
        }
    }

    sealed class ResponsivePage
    {
        readonly FlowLayoutPanel page;
        /// <summary>
        /// Design-time widths, recorded once, so repeated fits shrink from the original rather than
        /// from the last fitted width.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Control, int> widths = new System.Collections.Generic.Dictionary<Control, int>();
        bool layingOut, pending;
        internal ResponsivePage(FlowLayoutPanel page)
        {
            this.page = page; Remember(page);
            // DataGridView can publish a new scroll metric from inside Fit(). If its
            // ensuing Layout event immediately starts another full page measurement,
            // dragging the window border turns into a hot reflow loop. Coalesce one
            // measurement per UI-message turn; do not run AutoSize+Fit recursively.
            page.SizeChanged += (s, e) => RequestFit(); page.FontChanged += (s, e) => RequestFit(); page.VisibleChanged += (s, e) => RequestFit(); page.Layout += (s, e) => RequestFit(); Fit();
        }
        void RequestFit()
        {
            // Drops requests raised by Fit itself and collapses others into one pending call;
            // before the handle exists BeginInvoke cannot be used.
            if (layingOut || pending || page.IsDisposed || !page.IsHandleCreated) return;
            pending = true;
            page.BeginInvoke(new Action(() => { pending = false; if (!page.IsDisposed) Fit(); }));
        }
        void Remember(FlowLayoutPanel panel)
        {
            foreach (Control child in panel.Controls)
            {
                widths[child] = child.Width;
                if (child is FlowLayoutPanel) Remember((FlowLayoutPanel)child);
            }
        }
        void Fit()
        {
            if (layingOut || page.IsDisposed) return;
            layingOut = true;
            // Reserves scroll bar width whether or not one shows, and never offers less than 100
            // pixels.
            try { FitChildren(page, Math.Max(100, page.ClientSize.Width - page.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth), true); page.PerformLayout(); }
            finally { layingOut = false; }
        }
        void FitChildren(FlowLayoutPanel panel, int available, bool fullWidth)
        {
            panel.SuspendLayout();
            foreach (Control child in panel.Controls)
            {
                // Never below 40 pixels, even in very narrow panels.
                int limit = Math.Max(40, available - child.Margin.Horizontal);
                FlowLayoutPanel nested = child as FlowLayoutPanel;
                if (nested != null)
                {
                    // Only top-level panels are stretched to full width; nested ones keep their
                    // recorded width up to the limit.
                    nested.MaximumSize = new Size(limit, 0); nested.MinimumSize = new Size(fullWidth ? limit : 0, 0); nested.Width = Math.Min(limit, widths[child]);
                    FitChildren(nested, Math.Max(40, nested.Width - nested.Padding.Horizontal), false);
                }
                else if (child is RemotePad) ((RemotePad)child).FitAvailable(limit, Math.Max(UiMetrics.Px(child, 350), page.ClientSize.Height - UiMetrics.Px(child, 72)));
                else if (child is Label || child is CheckBox || child is Button) child.MaximumSize = new Size(limit, 0);
                // A page must never ask for more width than it actually has. The page
                // scrolls horizontally if something is still too wide, not silently clip it.
                else { int desired = fullWidth ? limit : widths[child]; child.Width = Math.Min(limit, desired); }
            }
            panel.ResumeLayout(true);
        }
    }
}
