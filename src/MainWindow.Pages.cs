/*
 * Builds the main window's pages (devices, apps, files, settings, remote control, speed test) and
 * supplies the dialogs and handlers they share. Each Build method fills a FlowLayoutPanel with
 * notes, rows and buttons. Most button actions go through Work with a title, the action and two
 * flags. The pages share window state: the connected address, the saved settings, the app catalog
 * and the discovery list. LoadApps queries the television in parallel to fill the catalog, and
 * FilterApps redraws the list from it. Session lock and system suspend stop casting, the remote
 * pad and the screen window on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Seltaro
{
    internal partial class MainWindow : Form
    {
        /// <summary>
        /// Shows a modal, resizable error box whose text can be selected and copied. The title and
        /// message are translated here. A disposed window returns at once, since it can no longer
        /// own a dialog.
        /// </summary>
        private void ShowError(string title, string message)
        {
            if (IsDisposed) return;
            using (var dialog = new Form { Text = Localizer.Translate(title), Size = new Size(620, 350), StartPosition = FormStartPosition.CenterParent, Font = Font, MinimizeBox = false, MaximizeBox = false })
            {
                UiMetrics.ApplyLanguage(dialog);
                var text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, Text = Localizer.Translate(message), WordWrap = false };
                dialog.Controls.Add(text);
                // RightToLeft flow places the first button added, Close, at the far right, with
                // Copy to its left.
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
                dialog.Controls.Add(buttons);
                Button(buttons, "关闭", () => { dialog.Close(); return Task.FromResult(0); });
                Button(buttons, "复制错误", () => { Clipboard.SetText(text.Text); return Task.FromResult(0); });
                UiMetrics.ScaleForSystemDpi(dialog);
                // Fitting waits for Shown, when the dialog has a handle and has done its first
                // layout.
                dialog.Shown += (s, e) => UiMetrics.FitWindow(dialog);
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Acts on the discovery list, not the saved-device list. An empty WebUrl means no web
        /// management port was found for that entry.
        /// </summary>
        void OpenSelectedWeb()
        {
            var item = discovered.SelectedItem as LanDevice;
            if (item == null || item.WebUrl.Length == 0) { MessageBox.Show(Localizer.Translate("此设备没有已识别的网页管理端口")); return; }
            // UseShellExecute hands the URL to the default browser registered with Windows.
            Process.Start(new ProcessStartInfo(item.WebUrl) { UseShellExecute = true });
        }
        void UpdateStatus() { status.Text = connected.Length == 0 ? Localizer.Translate("未连接 · 请填写电视地址和端口") : Localizer.Translate("当前设备") + " · " + connected; }
        void RefreshDevices()
        {
            // The endpoint combo box is rebuilt below, so the typed text is kept and put back
            // afterwards.
            var value = endpoint.Text;
            devices.Items.Clear(); devices.Items.AddRange(settings.Devices.Cast<object>().ToArray());
            endpoint.Items.Clear(); endpoint.Items.AddRange(settings.Devices.Select(x => x.Address).ToArray());
            endpoint.Text = value;
            RefreshDiscovery();
        }
        /// <summary>
        /// SystemEvents raises this event on its own thread, so the shutdown is marshalled to the
        /// UI thread. BeginInvoke needs a window handle, which is why IsHandleCreated is checked
        /// first.
        /// </summary>
        void SessionChanged(object s, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            // Only a lock stops activity; unlock and other session switches are ignored.
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock && IsHandleCreated)
                BeginInvoke(new Action(() => { if (cast != null) cast.Dispose(); if (mainRemote != null) mainRemote.Stop(); if (screenWindow != null) screenWindow.RequestStop(); }));
        }
        void PowerChanged(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Only Suspend stops activity. Resume does not restart anything.
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend && IsHandleCreated)
                BeginInvoke(new Action(() => { if (cast != null) cast.Dispose(); if (mainRemote != null) mainRemote.Stop(); if (screenWindow != null) screenWindow.RequestStop(); }));
        }
        /// <summary>
        /// Writes verification images to a folder under Core.Root: an icon drawn from the brand
        /// mark, then one PNG per page, named by the current language and page index.
        /// </summary>
        public void Snapshot()
        {
            string folder = Path.Combine(Core.Root, "verification"); Directory.CreateDirectory(folder);
            using (var b = new BrandMark { Size = new Size(64, 64), BackColor = background })
            using (var image = new Bitmap(64, 64))
            {
                b.DrawToBitmap(image, new Rectangle(0, 0, 64, 64));
                // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not own. The
                // handle is released with DestroyIcon only after the icon has been saved.
                var handle = image.GetHicon();
                using (var icon = Icon.FromHandle(handle)) using (var stream = File.Create(Path.Combine(folder, "seltaro.ico"))) icon.Save(stream);
                Native.DestroyIcon(handle);
            }
            for (int i = 0; i < sections.Count; i++)
            {
                // Application.DoEvents lets the newly shown page lay out and paint before the
                // window is captured.
                ShowPage(i);
                Application.DoEvents();
                using (var image = new Bitmap(Width, Height))
                { DrawToBitmap(image, new Rectangle(Point.Empty, Size)); image.Save(Path.Combine(folder, "page-" + Localizer.Language + "-" + i + ".png")); }
            }
        }
        /// <summary>
        /// Lays out the device page: saved devices, LAN discovery, wireless-debugging pairing, and
        /// device info with power actions.
        /// </summary>
        void BuildDevices(FlowLayoutPanel p)
        {
            Note(p, "设备", true);
            Note(p, "电脑和电视连接同一路由器，在电视开启网络调试或无线调试，并允许本机授权。", false);
            var devicesRow = Row(p); devices.Width = 350; devicesRow.Controls.Add(devices);
            // Choosing a saved device copies its address into the connection box and its name into
            // the rename field.
            devices.SelectedIndexChanged += (s, e) => { var item = devices.SelectedItem as Device; if (item != null) { endpoint.Text = item.Address; deviceName.Text = item.Name; } };
            deviceName.Width = 165; devicesRow.Controls.Add(deviceName);
            Button(devicesRow, "保存名称", () => {
                var item = devices.SelectedItem as Device;
                // The name is trimmed and saved, and both lists are rebuilt so the new name shows
                // at once.
                if (item != null) { item.Name = deviceName.Text.Trim(); settings.Save(); RefreshDevices(); }
                return Task.FromResult(0);
            });
            Button(devicesRow, "移除记录", () => {
                var item = devices.SelectedItem as Device;
                if (item != null && Confirm("移除此设备记录？")) { settings.Devices.Remove(item); settings.Save(); RefreshDevices(); }
                return Task.FromResult(0);
            });
            var discoverRow = Row(p);
            Button(discoverRow, "搜索局域网设备", () => Work("搜索局域网设备", SearchLan, false, true));
            discoverRow.Controls.Add(new Label { Text = Localizer.Translate("扫描端口"), AutoSize = true, Margin = new Padding(8, 12, 0, 0) });
            // The port range is the full TCP range, 1 to 65535. It starts at 5555.
            discoveryPort.Minimum = 1; discoveryPort.Maximum = 65535; discoveryPort.Value = 5555; discoveryPort.Width = 90;
            discoverRow.Controls.Add(discoveryPort);
            Button(discoverRow, "使用所选设备", () => { UseDiscovery(); return Task.FromResult(0); });
            Button(discoverRow, "打开网页管理", () => { OpenSelectedWeb(); return Task.FromResult(0); });
            Button(discoverRow, "使用配对服务", () => { UsePairing(); return Task.FromResult(0); });
            discovered.Size = new Size(790, 145); discovered.HorizontalScrollbar = true; discovered.DoubleClick += (s, e) => UseDiscovery(); p.Controls.Add(discovered);
            discoveryState.Text = Localizer.Translate("搜索当前 Wi-Fi / 有线网段的调试、网页、投屏和存储服务；设备类型为推测");
            discoveryState.AutoSize = true; discoveryState.MaximumSize = new Size(790, 0); discoveryState.Margin = new Padding(4, 6, 4, 8); p.Controls.Add(discoveryState);
            Note(p, "无线调试配对", true);
            Note(p, "配对端口与连接端口不同。先输入电视显示的配对地址与六位码，配对成功后使用顶部的连接端口连接。", false);
            var pairRow = Row(p); pairing.Width = 275; pairRow.Controls.Add(pairing);
            // The pairing code is limited to six characters and masked as it is typed.
            pairCode.Width = 110; pairCode.MaxLength = 6; pairCode.UseSystemPasswordChar = true; pairRow.Controls.Add(pairCode);
            Button(pairRow, "六位码配对", () => Work("六位码配对", Pair, false, true));
            Note(p, "设备信息与控制", true);
            var tools = Row(p);
            Button(tools, "刷新信息", () => Work("刷新信息", async () =>
            {
                // The properties are read one after another over the same connection, each with
                // its own shell call.
                string brand = await Shell("getprop ro.product.brand"), model = await Shell("getprop ro.product.model");
                string android = await Shell("getprop ro.build.version.release"), sdk = await Shell("getprop ro.build.version.sdk");
                string abi = await Shell("getprop ro.product.cpu.abi"); var size = await Shell("wm size");
                string battery = await Shell("dumpsys battery");
                // In the format string, {3} is the line break and sdk and abi come last as {8} and
                // {9}. So brand "X", model "Y" and SDK 30 produce "设备 X Y", then the Android
                // version line, then "API 30", each on its own line.
                deviceInfo.Text = Localizer.F("设备 {0} {1}{3}Android {2}{3}API {8}{3}ABI {9}{3}{4}{3}IP {5}{3}已启用输入法：{7}{3}{6}",
                    brand, model, android, Environment.NewLine, size,
                    TvDevice.AddressOf(connected), TvInfo.BatteryText(battery), await TvRemote.Ime(Shell),
                    sdk, abi);
            }, true, true));
            Button(tools, "休眠", () => Work("休眠", Sleep, true, true));
            Button(tools, "在线唤醒", () => Work("在线唤醒", Wake, true, true));
            Button(tools, "重启", () => Work("重启", PowerReboot, true, true));
            deviceInfo.Multiline = true; deviceInfo.ReadOnly = true; deviceInfo.Size = new Size(790, 135); deviceInfo.ScrollBars = ScrollBars.Vertical; p.Controls.Add(deviceInfo);
        }
        /// <summary>
        /// Returns the text of the chosen item, or null if the dialog is closed any other way. OK
        /// sets the result only when an item is selected, so clicking it with nothing selected
        /// leaves the dialog open.
        /// </summary>
        string Choose(string title, string[] items)
        {
            using (var d = new Form { Text = Localizer.Translate(title), Size = new Size(560, 350), StartPosition = FormStartPosition.CenterParent, Font = Font })
            {
                UiMetrics.ApplyLanguage(d);
                var list = new ListBox { Dock = DockStyle.Fill }; list.Items.AddRange(items); d.Controls.Add(list);
                var ok = new Button { Text = Localizer.Translate("确定"), Dock = DockStyle.Bottom, Height = 44 }; ok.Click += (s,e)=> { if(list.SelectedItem!=null)d.DialogResult=DialogResult.OK; };
                d.Controls.Add(ok); UiMetrics.ScaleForSystemDpi(d); d.Shown += (s,e)=> UiMetrics.FitWindow(d); return d.ShowDialog(this)==DialogResult.OK?list.SelectedItem.ToString():null;
            }
        }
        void BuildApps(FlowLayoutPanel p)
        {
            Note(p, "应用", true);
            Note(p, "管理当前电视用户的第三方应用。拖入 APK 即可安装；系统应用不在管理范围。", false);
            var buttons = Row(p);
            // Filtering runs on every keystroke against the loaded catalog.
            Button(buttons, "安装 APK", InstallApk);
            Button(buttons, "刷新应用", () => Work("刷新应用", LoadApps, true, true));
            filter.Width = 780; filter.TextChanged += (s,e)=>FilterApps(); p.Controls.Add(filter);
            apps.Size = new Size(795, 295); apps.View = View.Details; apps.FullRowSelect = true; apps.MultiSelect = false;
            apps.Columns.Add(Localizer.Translate("应用名称"), 230); apps.Columns.Add(Localizer.Translate("包名"), 315); apps.Columns.Add(Localizer.Translate("版本"), 110); apps.Columns.Add(Localizer.Translate("状态"), 90);
            // Rows use the package name as their image key, so an icon added to the list later
            // appears on the row without rebuilding it.
            appIcons.ImageSize = new Size(40, 40); appIcons.ColorDepth = ColorDepth.Depth32Bit; apps.SmallImageList = appIcons; p.Controls.Add(apps);
            var control = Row(p);
            Button(control, "启动", () => Work("启动", Launch, true, true));
            // The three actions pass pm-style verbs to ChangeApp.
            Button(control, "停用", () => Work("停用", () => ChangeApp("disable-user"), true, true));
            Button(control, "恢复", () => Work("恢复", () => ChangeApp("enable"), true, true));
            Button(control, "卸载", () => Work("卸载", () => ChangeApp("uninstall"), true, true));
        }
        /// <summary>
        /// Lists third-party packages, then reads each one's dumpsys output for label, APK path,
        /// version and enabled state. At most four packages are processed at a time. The APK's icon
        /// is pulled in the same step. The catalog is replaced only after every task has finished.
        /// </summary>
        async Task LoadApps()
        {
            // Each line looks like "package:com.example.app". The 8-character prefix is cut off
            // and blank lines are dropped. Names are then deduplicated and sorted
            // case-insensitively, so the array index gives a stable display order.
            var items = (await Shell("pm list packages -3", false)).Split('\n').Select(x => x.Trim())
                .Where(x => x.StartsWith("package:", StringComparison.Ordinal)).Select(x => x.Substring(8))
                .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            var result = new AppItem[items.Length];
            // The semaphore caps concurrent dumpsys calls and APK pulls at four.
            using (var gate = new SemaphoreSlim(4))
            {
                var tasks = new Task[items.Length];
                for (int i = 0; i < items.Length; i++)
                {
                    var package = items[i];
                    tasks[i] = Task.Run(async () =>
                    {
                        await gate.WaitAsync();
                        try
                        {
                            string text = await Shell("dumpsys package " + Arg(package));
                            string label = Pattern.Match(text, "(?m)^\\s*application-label(?:-[^:]*)?:\\s*'([^']*)'");
                            string path = Pattern.Match(text, "(?m)^\\s*path:\\s*(package:)?([^\\s]+\\.apk)\\s*$");
                            string version = Pattern.Match(text, "versionName=([^\\s]+)");
                            // Android's enabled states 2, 3 and 4 are the disabled,
                            // disabled-by-user and disabled-until-used states. Any of them after
                            // "User 0:" marks the app as stopped. If no state appears, the app
                            // counts as enabled.
                            bool enabled = !Regex.IsMatch(text, "(?s)User 0:.*?enabled=[2-4]\\b");
                            // The names are distinct, so IndexOf finds this package's own slot.
                            // Filling slots by index keeps package order whatever order the tasks
                            // finish in.
                            result[Array.IndexOf(items, package)] = new AppItem
                            { Package = package, Name = label.Length == 0 ? package : label, Version = version, Enabled = enabled, Path = path };
                            await BeginInvokeActionAsync(() => { if (!IsDisposed) FilterApps(); return Task.FromResult(0); });
                            if (path.Length > 0)
                            {
                                try
                                {
                                    // The receive limit is raised to 4 MiB for the APK pull and
                                    // set back to 1 MiB afterwards.
                                    TvDevice.ReceiveLimit = 4 * 1024 * 1024;
                                    byte[] bytes = await TvDevice.Pull(connected, path, CancellationToken.None);
                                    TvDevice.ReceiveLimit = 1024 * 1024;
                                    var img = Imaging.FromApk(bytes);
                                    await BeginInvokeActionAsync(() => { if (!IsDisposed) appIcons.Images.Add(package, img); return Task.FromResult(0); });
                                }
                                catch (Exception iconEx) { Core.Log("应用图标提取失败: " + package + " " + iconEx.Message); }
                            }
                        }
                        finally { gate.Release(); }
                    });
                }
                await Task.WhenAll(tasks);
            }
            await BeginInvokeActionAsync(() =>
            {
                if (IsDisposed) return Task.FromResult(0);
                // Slots that were never filled stay null and are skipped, so the catalog keeps
                // package order.
                catalog = new System.Collections.Generic.List<AppItem>(); for(int i=0;i<items.Length;i++) if(result[i]!=null) catalog.Add(result[i]);
                FilterApps();
                return Task.FromResult(0);
            });
        }
        /// <summary>
        /// Matches the filter case-insensitively against "name package". An empty filter matches
        /// every app, because IndexOf of an empty string is 0.
        /// </summary>
        void FilterApps()
        {
            apps.Items.Clear();
            foreach (var item in catalog.Where(x => (x.Name + " " + x.Package).IndexOf(filter.Text, StringComparison.OrdinalIgnoreCase) >= 0))
            { var row = new ListViewItem(new[] { item.Name, item.Package, item.Version, Localizer.Translate(item.Enabled ? "已启用" : "已停用") }) { Tag = item, ImageKey = item.Package }; apps.Items.Add(row); }
        }
        /// <summary>
        /// Throws with a user-facing message unless exactly one row is selected. The list is
        /// single-select, so this also fires when nothing is selected.
        /// </summary>
        AppItem SelectedApp() { if (apps.SelectedItems.Count != 1) throw new IOException("请选择一个应用"); return (AppItem)apps.SelectedItems[0].Tag; }
        void BuildFiles(FlowLayoutPanel p)
        {
            Note(p, "文件", true);
            Note(p, "浏览电视共享存储，可拖入多个文件依次上传。下载文件先写入临时副本，成功后才替换目标文件。", false);
            // The path box starts at the current directory and is the path the listing buttons
            // read.
            remote.Text = currentDirectory; remote.Width = 780; p.Controls.Add(remote);
            var row = Row(p);
            Button(row, "打开目录", () => Work("打开目录", ListFiles, true, true));
            Button(row, "上一级", () => Work("上一级", GoUp, true, true));
            Button(row, "上传文件", () => Work("上传文件", async () =>
            {
                // Several files can be picked at once. They are all passed to Upload in a single
                // call.
                using (var d = new OpenFileDialog { Multiselect = true }) { if (d.ShowDialog() == DialogResult.OK) await Upload(d.FileNames); }
            }, true, true));
            Button(row, "下载文件", () => Work("下载文件", Download, true, true));
            files.Size = new Size(795, 320); files.View = View.Details; files.Columns.Add(Localizer.Translate("名称"), 610); files.Columns.Add(Localizer.Translate("类型"), 130); files.FullRowSelect = true; files.MultiSelect = false; p.Controls.Add(files);
            files.DoubleClick += OpenSel;
        }
        void BuildSettings(FlowLayoutPanel p)
        {
            Note(p, "设置", true);
            Note(p, Localizer.Brand, false);
            Note(p, "无账号、广告、订阅、统计或云端上传。连接身份由本机 ADB 保存。", false);
            // Entry 0 means follow the system, and later entries map by position to
            // Localizer.Codes. So choosing entry k=2 saves Codes[1]. The choice is only saved; it
            // takes effect when the client is reopened.
            var bar=Row(p); Button(bar,"语言 / Language",()=>{ var items=new System.Collections.Generic.List<string>{Localizer.Translate("跟随系统语言")}; items.AddRange(Localizer.NativeNames); string y=Choose("语言 / Language",items.ToArray()); if(y!=null){ int k=items.IndexOf(y); settings.Language=k==0?"system":Localizer.Codes[k-1]; settings.Save(); MessageBox.Show(Localizer.Translate("语言已保存，重新打开客户端后生效")); } return Task.FromResult(0); });
            Button(bar, "选择保存位置", () => { using (var d = new FolderBrowserDialog { SelectedPath = settings.SaveFolder }) if (d.ShowDialog() == DialogResult.OK) { settings.SaveFolder = d.SelectedPath; settings.Save(); } return Task.FromResult(0); });
            // The folder is created first so the shell always has an existing path to open.
            Button(bar, "打开保存位置", () => { Directory.CreateDirectory(settings.SaveFolder); Process.Start(new ProcessStartInfo(settings.SaveFolder) { UseShellExecute = true }); return Task.FromResult(0); });
            Note(p, "支持 12 种语言，默认跟随 Windows 显示语言；也可手动选择，更改后重新打开客户端生效。", false);
            Note(p, "电脑投屏仅在用户启动后采集，锁屏或休眠会停止。", false);
            Note(p, "Windows 0.9.8。首次使用请在电视允许调试授权。受保护的画面和声音可能无法共享。", false);
        }
        /// <summary>
        /// Runs one remote key for the pad. It throws OperationCanceledException while the window
        /// is closing or busy, so the pad can tell a refusal from a real failure.
        /// </summary>
        Task RemoteCommand(int code, CancellationToken token)
        {
            if (closing || busy) throw new OperationCanceledException();
            // 26 is the Android power key code. Power gets a separate message because the
            // television cannot be turned on over the network once it is offline.
            if (connected.Length == 0) throw new IOException(code == 26 ? "设备离线时无法通过网络开机；请使用电视遥控器电源键。" : "请先连接电视");
            var tv = new TvDevice(connected, token);
            // Each command opens a TvDevice bound to the pad's token. A code of -1 triggers the
            // voice action instead of a key.
            return code == -1 ? TvRemote.Voice(tv.Shell) : TvRemote.Send(tv.Shell, code);
        }
        void BuildRemote(FlowLayoutPanel p)
        {
            Note(p, "遥控", true);
            var row = Row(p);
            // Errors from the pad are shown in the copyable error dialog.
            mainRemote = new RemotePad(RemoteCommand, e => ShowError(Localizer.Translate("遥控"), e.Message));
            row.Controls.Add(mainRemote);
            var side = new FlowLayoutPanel { Width = 420, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(24, 10, 0, 0) };
            row.Controls.Add(side);
            Note(side, "与安卓一致的遥控布局", true);
            Note(side, "数字面板右侧切换为频道加减；METV 前台使用方向上下调台。语音打开电视助手，不传送电脑麦克风。", false);
            Note(side, "方向、音量和删除支持按住连发。可使用键盘方向键、Enter 和 Esc。", false);
            // Capping the width makes the side notes wrap beside the pad instead of widening the
            // row.
            foreach (Control c in side.Controls) c.MaximumSize = new Size(390, 0);
            // The pad is also stopped whenever the main window loses activation, as on lock and
            // suspend.
            Deactivate += (s, e) => mainRemote.Stop();
        }
        void BuildSpeed(FlowLayoutPanel p)
        {
            Note(p, "网络测速", true);
            Note(p, "测试本机互联网下载、上传和 HTTPS 响应，使用 Cloudflare 节点，约消耗 40 MiB 流量，不上传个人文件。结果不代表电视网速。", false);
            // The test runs through Work under the title "网络测速", and its result text goes to the
            // label below.
            Button(p, "开始测速", () => Work("网络测速", SpeedTest, false, true));
            speedResult.AutoSize = true; speedResult.MaximumSize = new Size(760, 0); speedResult.Text = Localizer.Translate("尚未测速"); p.Controls.Add(speedResult);
        }
    }
}
