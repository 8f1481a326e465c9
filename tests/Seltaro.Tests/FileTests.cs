/*
 * Walks the file page through one session on the TV's storage. It uploads files, refuses an
 * overwrite until confirmed, refuses a folder, navigates directories and downloads a file to a
 * chosen path. The TV's /sdcard lives under Kit.Tv/root, so results are checked on local disk.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Seltaro.Tests
{
    public class FileTests
    {
        /// <summary>
        /// The names as shown in the file list; folders carry a trailing slash.
        /// </summary>
        static string[] Listed(MainWindow w) { return Kit.Field<ListView>(w, "files").Items.Cast<ListViewItem>().Select(x => x.Text).ToArray(); }

        [Fact]
        public void BrowseUploadAndDownloadTvStorage()
        {
            Kit.NewTv();
            var w = Kit.Window();
            Kit.SetField(w, "connected", "127.0.0.1:5555");
            var local = Kit.Temp();
            // Bytes 0 and 255, and a name with a space and a CJK character, check that transfers
            // are binary-exact and keep names intact.
            File.WriteAllBytes(Path.Combine(local, "a.bin"), new byte[] { 0, 1, 2, 255 });
            File.WriteAllText(Path.Combine(local, "b 中.txt"), "second");
            Kit.Sh("mkdir -p /sdcard/Download/Shows");
            Kit.Field<TextBox>(w, "remote").Text = "/sdcard/Download";
            // Upload is private, so it runs through Work as its button would. The listing
            // refreshes afterwards and includes the existing Shows folder.
            Kit.Job(w, "上传文件", Kit.Method(w, "Upload", (object)Directory.GetFiles(local)));
            Assert.Equal(new[] { "Shows/", "a.bin", "b 中.txt" }, Listed(w).OrderBy(x => x, System.StringComparer.Ordinal));
            var tv = Path.Combine(Kit.Tv, "root", "sdcard", "Download");
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(tv, "a.bin")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(tv, "b 中.txt")));

            File.WriteAllText(Path.Combine(local, "b 中.txt"), "changed");
            // Cancel answers the overwrite prompt, so the TV copy must keep its old text.
            Kit.Answer = DialogResult.Cancel;
            Kit.Job(w, "上传文件", Kit.Method(w, "Upload", (object)new[] { Path.Combine(local, "b 中.txt") }));
            Kit.Answer = DialogResult.OK;
            Assert.Equal("second", File.ReadAllText(Path.Combine(tv, "b 中.txt")));
            Kit.Job(w, "上传文件", Kit.Method(w, "Upload", (object)new[] { Path.Combine(local, "b 中.txt") }));
            Assert.Contains("覆盖同名文件？", Kit.Seen.Last());
            Assert.Equal("changed", File.ReadAllText(Path.Combine(tv, "b 中.txt")));
            Kit.Job(w, "上传文件", Kit.Method(w, "Upload", (object)new[] { local }));
            Assert.Contains("暂不支持上传整个文件夹", Kit.Seen.Last());
            // No temporary .seltaro-upload- files remain after the cancelled, overwritten and
            // refused uploads.
            Assert.Empty(Directory.GetFiles(tv, ".seltaro-upload-*"));

            var files = Kit.Field<ListView>(w, "files");
            files.Items.Cast<ListViewItem>().First(x => x.Text == "Shows/").Selected = true;
            // Download with a folder selected is refused with a please-select-a-file message.
            Kit.Click(w, "下载文件");
            Assert.Contains("请选择一个文件", Kit.Seen.Last());
            // OpenSel enters the selected folder, then the loop runs until the listing job clears
            // busy.
            Kit.Call(w, "OpenSel", null, System.EventArgs.Empty); Kit.Pump(() => !Kit.Field<bool>(w, "busy"));
            Assert.Equal("/sdcard/Download/Shows", Kit.Field<TextBox>(w, "remote").Text);
            // Three steps up from /sdcard/Download/Shows stop at /sdcard rather than going above
            // it.
            Kit.Click(w, "上一级"); Kit.Click(w, "上一级"); Kit.Click(w, "上一级");
            Assert.Equal("/sdcard", Kit.Field<TextBox>(w, "remote").Text);
            // A relative name typed into the path box opens /sdcard/Download.
            Kit.Field<TextBox>(w, "remote").Text = "Download";
            Kit.Click(w, "打开目录");
            files.Items.Cast<ListViewItem>().First(x => x.Text == "a.bin").Selected = true;
            var saved = Path.Combine(Kit.Temp(), "copy.bin");
            // Kit's dialog timer answers the save dialog with this path.
            Kit.Files.Enqueue(saved);
            Kit.Click(w, "下载文件");
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(saved));
            // The saved file is the only file in its folder, so nothing partial or temporary was
            // left beside it.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(saved)));
            w.Dispose();
        }
    }
}
