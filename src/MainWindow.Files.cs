/*
 * Drives the main window's device actions: changing an app's state, browsing the device's file
 * list, pulling and pushing files, and an internet speed test. ListFiles sets currentDirectory
 * from the remote box only after a listing succeeds. Download and the directory opener build
 * device paths from currentDirectory. Both transfers go through temporary names: a download is
 * pulled to a local temp file and then copied over the chosen file, and an upload is pushed to a
 * hidden device file and then moved onto the destination.
 */
using NAudio.Wave;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Seltaro {
 internal partial class MainWindow : Form {
  async Task ChangeApp(string op) {
   var app = SelectedApp();
   if (!Confirm(app.Name + "\n" + Localizer.Translate(op == "uninstall" ? "卸载会删除此应用数据，继续？" : (op == "enable" ? "恢复此应用？" : "停用此应用？")))) return;
   await active.ChangeApp(app.Package, op); await LoadApps();
  }
  /// <summary>
  /// The parent is everything before the last slash, except that a slash at index 7 or earlier
  /// falls back to /sdcard. For example, /sdcard/Download has its slash at index 7 and goes to
  /// /sdcard, while /sdcard/a/b goes to /sdcard/a.
  /// </summary>
  async Task GoUp() { var c = Core.Storage(remote.Text); int slash = c.LastIndexOf('/'); remote.Text = slash <= 7 ? "/sdcard" : c.Substring(0, slash); await ListFiles(); }
  async Task ListFiles() {
   var c = Core.Storage(remote.Text);
   var o = await active.Shell("ls -1Ap " + Core.Shell(c));
   files.Items.Clear();
   // With -p, directories end in a slash, which picks the folder label. With -A, the . and ..
   // entries are left out. Tag keeps the raw name, slash included.
   foreach (var n in o.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) files.Items.Add(new ListViewItem(new[] { n, n.EndsWith("/") ? Localizer.Translate("文件夹") : Localizer.Translate("文件") }) { Tag = n });
   currentDirectory = c; remote.Text = c;
  }
  async void OpenSel(object sender, EventArgs e) { if (files.SelectedItems.Count == 1 && files.SelectedItems[0].Tag.ToString().EndsWith("/")) { remote.Text = currentDirectory + "/" + files.SelectedItems[0].Tag.ToString().TrimEnd('/'); await Work("打开目录", ListFiles, true, true); } }
  async Task Upload() { using (var dlg = new OpenFileDialog()) { dlg.Multiselect = true; if (dlg.ShowDialog() == DialogResult.OK) await Upload(dlg.FileNames); } }
  async Task Download() {
   if (files.SelectedItems.Count != 1) throw new IOException("请选择一个文件");
   var file = files.SelectedItems[0].Tag.ToString();
   if (file.EndsWith("/")) throw new IOException("请选择一个文件");
   using (var dlg = new SaveFileDialog()) {
    dlg.FileName = file; dlg.InitialDirectory = settings.SaveFolder;
    if (dlg.ShowDialog() != DialogResult.OK) return;
    // The pull goes to a uniquely named file beside the target, so the chosen file is only
    // overwritten once the pull returns. The finally block removes the temp file even when the
    // pull or copy fails.
    var temp = dlg.FileName + ".seltaro-" + Guid.NewGuid().ToString("N") + ".partial";
    try {
     await active.Adb("pull", currentDirectory + "/" + file, temp);
     File.Copy(temp, dlg.FileName, true);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
   }
  }
  async Task Upload(string[] paths) {
   var target = Core.Storage(remote.Text);
   if (!Confirm(Localizer.Translate("上传到") + " " + target + "\n" + string.Join("\n", paths.Select(Path.GetFileName)))) return;
   foreach (var path in paths) {
    if (!File.Exists(path)) throw new IOException("暂不支持上传整个文件夹");
    operation.Token.ThrowIfCancellationRequested();
    var dest = target + "/" + Path.GetFileName(path);
    // The trailing "|| true" keeps the exit status zero when the file is absent, so existence is
    // read from the output text.
    bool overwrite = (await active.Shell("test -e " + Core.Shell(dest) + " && echo exists || true")).Contains("exists");
    if (overwrite && !Confirm(Localizer.Translate("覆盖同名文件？") + "\n" + Path.GetFileName(path))) continue;
    var temp = target + "/.seltaro-upload-" + Guid.NewGuid().ToString("N");
    await Core.WithCleanup(async () => {
     await active.Adb("push", path, temp);
     await active.Shell("mv -f " + Core.Shell(temp) + " " + Core.Shell(dest));
    }, async () => {
     // The cleanup runs on a new connection with CancellationToken.None so the temp file can still
     // be removed after the operation token is cancelled. Cleanup errors are ignored.
     try { await new TvDevice(active.Address, CancellationToken.None).Shell("rm -f " + Core.Shell(temp)); } catch { }
    });
   }
   await ListFiles();
  }
  async Task SpeedTest() {
   if (!Confirm("开始互联网测速？约消耗 40 MiB 流量。")) return;
   // A network address change cancels the captured operation. ObjectDisposedException is swallowed
   // in case the source has already been disposed. The finally block unhooks the handler on every
   // exit path.
   var cancel = operation; NetworkAddressChangedEventHandler changed = (_, __) => { try { cancel.Cancel(); } catch (ObjectDisposedException) {} };
   NetworkChange.NetworkAddressChanged += changed;
   try {
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.None };
    using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(65) }) {
     var result = await new SpeedProbe(http, settings.SpeedEndpoint).Run(operation.Token, ShowSpeedResult);
     // Bytes are shown in MiB: 41943040 bytes / 1048576 gives 40.0.
     speedResult.Text = Localizer.Translate("下载") + " " + result.Down.ToString("F1") + " Mbps    " + Localizer.Translate("上传") + " " + result.Up.ToString("F1") + " Mbps\nHTTPS " + result.Latency.ToString("F0") + " ms · " + (result.Bytes/1048576.0).ToString("F1") + " MiB";
    }
   } catch (OperationCanceledException) { speedResult.Text = Localizer.Translate("测速已取消或网络已改变，未生成完整结果"); throw; }
   catch { speedResult.Text = Localizer.Translate("测速失败，未生成完整结果"); throw; }
   finally { NetworkChange.NetworkAddressChanged -= changed; }
  }
 }
}
