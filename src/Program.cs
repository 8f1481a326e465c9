using System;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Seltaro
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 1 && args[0] == "--echo-args")
            {
                System.IO.File.WriteAllLines(args[1], args.Skip(2).Select(x => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(x))));
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Contains("--smoke-test"))
            {
                using (var window = new MainWindow(true, args.Length > 1 ? args[1] : null))
                {
                    window.Show();
                    // DoEvents processes pending messages once so the window is drawn before
                    // Snapshot.
                    Application.DoEvents();
                    window.Snapshot();
                    window.Close();
                }
                return;
            }
            Application.Run(new MainWindow(false, null));
        }
    }
}
