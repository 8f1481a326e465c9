/*
 * Runs LAN discovery, lays out the window header and wraps long TV operations so that only one
 * runs at a time. Work creates the cancellation source in operation and the TvDevice in active,
 * which SearchLan, Shell and StopWork then use. SearchLan runs repeated mDNS queries next to a
 * port scan and merges both into lanResults, one entry per host. Dropped files go through Work,
 * and the visible page decides whether they are uploaded or installed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Seltaro {
 partial class MainWindow : Form {
  /// <summary>
  /// Reads operation.Token, which only Work creates, so this must run inside Work. The machine's
  /// own addresses are removed and duplicates across ranges are dropped before the scan.
  /// </summary>
  async Task SearchLan(){lanResults.Clear();discovered.Items.Clear();var ranges=LanRange.Current();var ownAddresses=ranges.Select(x=>x.Local).ToList();var addresses=ranges.SelectMany(x=>x.Hosts()).Where(value=>!ownAddresses.Contains(value)).Distinct().ToList();int port=(int)discoveryPort.Value;discoveryState.Text=Localizer.Translate("正在搜索同一局域网")+" · "+addresses.Count+" IP · "+port;bool hasLimitedRange=ranges.Any(x=>x.Limited);if(hasLimitedRange)discoveryState.Text=discoveryState.Text+" · "+Localizer.Translate("大网段仅扫描本机所在 /24");
// accepting is cleared once the search ends or is cancelled, so late Progress callbacks queued on
// the UI thread add nothing afterwards. Each find is merged into its host's LanDevice, so a host
// found by both mDNS and the port scan is listed once.
var interfaces=NetworkInterface.GetAllNetworkInterfaces().Where(item=>item.OperationalStatus==OperationalStatus.Up);var gateways=new HashSet<string>(interfaces.SelectMany(item=>item.GetIPProperties().GatewayAddresses).Select(item=>item.Address.ToString()));bool accepting=true;Action<DiscoveryItem>onFound=item=>{if(!accepting)return;lock(lanResults){var host=LanDevice.HostOf(item.Address);LanDevice device;if(!lanResults.TryGetValue(host,out device))lanResults[host]=device=new LanDevice{Host=host,Gateway=gateways.Contains(host)};device.Merge(item);}RefreshDiscovery();};var found=new Progress<DiscoveryItem>(onFound);var count=new Progress<Tuple<int,int>>(value=>{progress.Style=ProgressBarStyle.Blocks;progress.Maximum=Math.Max(1,value.Item2);progress.Value=Math.Min(value.Item1,progress.Maximum);});
 // Task.Yield runs after the Progress reports already posted to the UI thread, so those finds are
 // still merged before accepting is cleared. The count reporter keeps Maximum at least 1 and
 // clamps Value; for example, done 260 with total 254 shows 254.
 var mdnsTask=SearchMdns(operation.Token,onFound);var scanTask=Discovery.ScanServices(addresses,port,operation.Token,item=>((IProgress<DiscoveryItem>)found).Report(item),(done,total)=>((IProgress<Tuple<int,int>>)count).Report(Tuple.Create(done,total)),null);try{await Task.WhenAll(mdnsTask,scanTask);await Task.Yield();}
catch(OperationCanceledException){accepting=false;discoveryState.Text=Localizer.Translate("搜索已取消，保留已发现结果");throw;}
// The no-ranges hint takes priority, so an empty scan list never also shows the router-isolation
// hint.
accepting=false;discoveryState.Text=Localizer.Translate("搜索完成")+" · "+Localizer.Translate("候选设备")+" "+lanResults.Count+(hasLimitedRange?" · "+Localizer.Translate("大网段仅扫描本机所在 /24"):"");if(addresses.Count==0)discoveryState.Text=discoveryState.Text+" · "+Localizer.Translate("未检测到可扫描的 Wi-Fi 或有线网段");else if(lanResults.Count==0)discoveryState.Text=discoveryState.Text+" · "+Localizer.Translate("请检查电视调试开关、端口和路由器隔离");}
  /// <summary>
  /// Makes three mDNS rounds with a one-second pause between them but none after the last. Any
  /// failure other than cancellation only updates the status text and moves on to the next round.
  /// Finds are passed straight to add, not through Progress.
  /// </summary>
  async Task SearchMdns(CancellationToken token,Action<DiscoveryItem>add){for(int index=0;index<3;index++){token.ThrowIfCancellationRequested();try{foreach(var item in Discovery.ParseMdns(await Core.Run(new[]{"mdns","services"},token,null,null,6000)))add(item);}catch(OperationCanceledException){throw;}catch{discoveryState.Text=Localizer.Translate("广播发现暂不可用，继续搜索常用端口");}if(index<2)await Task.Delay(1000,token);}}
  /// <summary>
  /// headerPending merges a burst of Layout events from head and brand into one posted update. That
  /// update runs after the layout pass, once the child bounds are final.
  /// </summary>
  void HookHeaderLayout(TableLayoutPanel layout,FlowLayoutPanel head,FlowLayoutPanel brand,FlowLayoutPanel nav){bool headerPending=false;
    // The header row takes the taller of head and brand, counting the last child's bottom margin,
    // padding and outer margin. It never drops below 108 scaled pixels.
    Action updateHeaderRow=()=>{headerPending=false;if(IsDisposed)return;int top=head.Controls.Cast<Control>().Max(c=>c.Bottom+c.Margin.Bottom)+head.Padding.Bottom+head.Margin.Vertical;int bottom=brand.Controls.Cast<Control>().Max(c=>c.Bottom+c.Margin.Bottom)+brand.Padding.Bottom+brand.Margin.Vertical;layout.RowStyles[0].Height=Math.Max(UiMetrics.Px(this, 108),Math.Max(top,bottom));};
    LayoutEventHandler scheduleHeader=(s,e)=>{if(headerPending||!head.IsHandleCreated||IsDisposed)return;headerPending=true;head.BeginInvoke(updateHeaderRow);};
    head.Layout+=scheduleHeader;brand.Layout+=scheduleHeader;
    head.Resize+=(s,e)=>{
        // The endpoint box grows with the header up to 285 scaled pixels, but never shrinks below
        // 100.
        endpoint.Width=Math.Min(UiMetrics.Px(this, 285),Math.Max(100,head.ClientSize.Width-head.Padding.Horizontal-12));
        status.MaximumSize=new Size(Math.Max(100,head.ClientSize.Width-head.Padding.Horizontal-12),0);
      };
    // The scroll bar width is always taken off, so buttons still fit when a vertical scroll bar
    // appears.
    nav.Resize+=(s,e)=>{foreach(Button button in navigation)button.Width=Math.Max(60,nav.ClientSize.Width-nav.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth-button.Margin.Horizontal);};
    // index copies i so that each handler opens its own page rather than the final value of the
    // loop.
    for(int i=0;i<navigation.Count;i++){int index=i;Click(navigation[i],()=>{ShowPage(index);return Task.FromResult(0);});}}
  /// <summary>
  /// Failures are shown in a dialog instead of leaving the async event handler, unless the form is
  /// already disposed.
  /// </summary>
  void Click(Button button,Func<Task>action){button.Click+=async(s,e)=>{try{await action();}catch(Exception error){if(!IsDisposed)ShowError("操作失败",error.Message);}};}
  /// <summary>
  /// A second call while busy returns at once and is not queued. When record is false, the pages
  /// stay enabled during the operation.
  /// </summary>
  async Task Work(string title,Func<Task>action,bool need=true,bool record=true){if(busy)return;if(need&&connected.Length==0){MessageBox.Show(Localizer.Translate("请先连接电视"));return;}if(mainRemote!=null)mainRemote.Stop();busy=true;operation=new CancellationTokenSource();active=connected.Length==0?null:new TvDevice(connected,operation.Token);if(active!=null)active.Progress=ProgressLine;if(record)pages.Enabled=false;cancelButton.Enabled=true;progress.Style=ProgressBarStyle.Marquee;detail.Text=Localizer.Translate(title)+"…";
    // running is kept so that StopWork can await the operation after cancelling it.
    try{try{running=action();await running;detail.Text=Localizer.Translate(title)+" · "+Localizer.Translate("完成");}catch(OperationCanceledException){detail.Text=Localizer.Translate("操作已取消");}catch(Exception error){detail.Text=Localizer.Translate("操作失败")+" · "+Localizer.Translate(error.Message);if(!closing)ShowError(title,error.Message);}}
    finally{running=null;busy=false;operation.Dispose();operation=null;if(!IsDisposed){pages.Enabled=true;cancelButton.Enabled=false;progress.Style=ProgressBarStyle.Blocks;progress.Value=0;UpdateStatus();}}}
  /// <summary>
  /// Any failure of the cancelled operation is ignored so that StopSessions always runs.
  /// </summary>
  async Task StopWork(){if(operation!=null)operation.Cancel();if(running!=null)try{await running;}catch{}await StopSessions();}
  void Status(string text){detail.Text=Localizer.Translate(text);Core.Log(text);}
  /// <summary>
  /// Runs one command on the active TV; the answer is trimmed unless trim is false.
  /// </summary>
  Task<string> Shell(string command){return Shell(command,true);}
  /// <summary>
  /// active is null when nothing is connected, so callers need a connection, as Work checks when
  /// need is true.
  /// </summary>
  async Task<string> Shell(string command,bool trim){var text=await active.Shell(command);return trim?text.Trim():text;}
  static string Arg(string text){return Core.Shell(text);}
  /// <summary>
  /// Runs action on the UI thread and completes when the task it returns completes.
  /// </summary>
  Task BeginInvokeActionAsync(Func<Task>action){var done=new TaskCompletionSource<bool>();BeginInvoke(new Action(async()=>{try{await action();done.SetResult(true);}catch(Exception error){done.SetException(error);}}));return done.Task;}
  /// <summary>
  /// Upload needs a connection, but APK installs pass need as false. A mixed drop outside the file
  /// page only shows a hint.
  /// </summary>
  async void DropFile(object sender,DragEventArgs e){string[] paths=(string[])e.Data.GetData(DataFormats.FileDrop);if(sections[3].Visible)await Work("上传文件",()=>Upload(paths),true,true);else if(paths.All(x=>x.EndsWith(".apk",StringComparison.OrdinalIgnoreCase)))await Work("安装 APK",()=>InstallFiles(paths),false,true);else MessageBox.Show(Localizer.Translate("请在文件页拖入文件，或拖入 APK 安装"));}
 }
}
