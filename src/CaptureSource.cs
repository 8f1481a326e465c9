/*
 * Lists capture targets and grabs 24-bit frames from them. List returns one entry per monitor,
 * followed by every visible, titled top-level window larger than 100 pixels each way, except this
 * process's main window. Monitor entries have a zero Window and carry the screen Bounds. Window
 * entries leave Bounds empty, and Frame sizes their bitmap from the live window rectangle at each
 * call. Frame throws IOException when a window can no longer be captured. The caller owns and must
 * dispose each returned bitmap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Seltaro
{
    internal static class Native
    {
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendCue(IntPtr hwnd, int message, IntPtr wparam, string text);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumProc callback, IntPtr arg);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int length);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hwnd);

        [StructLayout(LayoutKind.Sequential)] public struct Rect { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);
        [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);
        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);
        public delegate bool EnumProc(IntPtr hwnd, IntPtr arg);
        /// <summary>
        /// Always passes 1 as the wparam and discards the SendMessageW result.
        /// </summary>
        public static void Cue(IntPtr hwnd, int message, string text) { SendCue(hwnd, message, (IntPtr)1, text); }
    }

    internal class CaptureSource
    {
        /// <summary>
        /// Zero marks a monitor entry, and Frame then copies the screen area in Bounds instead of
        /// rendering a window.
        /// </summary>
        public IntPtr Window;
        public Rectangle Bounds;
        public string Name;
        public override string ToString() { return Name; }
        public static List<CaptureSource> List()
        {
            var items = new List<CaptureSource>(); int n = 0;
            foreach (var screen in Screen.AllScreens) items.Add(new CaptureSource { Name = Localizer.Translate("屏幕 ") + (++n) + " · " + screen.Bounds.Width + " × " + screen.Bounds.Height, Bounds = screen.Bounds });
            // Windows are added in EnumWindows order, after all monitor entries.
            Native.EnumWindows((hwnd, arg) => {
                var sb = new StringBuilder(512);
                // The buffer capacity is passed as the length, so titles are cut to 511 characters
                // plus the terminator; untitled windows come back empty and are skipped below.
                Native.GetWindowText(hwnd, sb, sb.Capacity);
                Native.Rect r;
                // Both sides must exceed 100 pixels, so a window 300 by 100 is left out.
                // Process.GetCurrentProcess() is called again for every enumerated window.
                if (Native.IsWindowVisible(hwnd) && sb.Length > 0 && hwnd != Process.GetCurrentProcess().MainWindowHandle && Native.GetWindowRect(hwnd, out r) && r.Right - r.Left > 100 && r.Bottom - r.Top > 100) items.Add(new CaptureSource { Window = hwnd, Name = sb.ToString() });
                // Returning true keeps EnumWindows going through every top-level window.
                return true;
            }, IntPtr.Zero);
            return items;
        }
        public virtual Bitmap Frame()
        {
            if (Window == IntPtr.Zero)
            {
                var bmp = new Bitmap(Bounds.Width, Bounds.Height, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(Bounds.Location, Point.Empty, Bounds.Size);
                return bmp;
            }
            // Checked on every frame, so closing or minimizing the source ends capture with an
            // exception instead of a blank image.
            if (!Native.IsWindow(Window) || !Native.IsWindowVisible(Window) || Native.IsIconic(Window)) throw new IOException("所选窗口已关闭或最小化，投屏已停止");
            Native.Rect rect;
            if (!Native.GetWindowRect(Window, out rect)) throw new IOException("无法读取窗口");
            int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
            // The 16000 cap rejects a rectangle such as 16001 by 900 before any bitmap memory is
            // allocated.
            if (width < 1 || height < 1 || width > 16000 || height > 16000) throw new IOException("窗口尺寸无效");
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            // The HDC is released in finally before ok is checked, and a failed render disposes
            // the bitmap so nothing leaks when the exception is thrown.
            using (var g = Graphics.FromImage(bitmap)) { var dc = g.GetHdc(); bool ok; try { ok = Native.PrintWindow(Window, dc, 2); } finally { g.ReleaseHdc(dc); } if (!ok) { bitmap.Dispose(); throw new IOException("此窗口不支持画面采集，请改用整屏投屏"); } }
            return bitmap;
        }
    }
}
