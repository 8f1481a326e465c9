/*
 * Manages the device side of the main window. It connects, pairs and disconnects by running adb
 * commands through Core.Run, checks on a timer that the device is still online, and stops sessions
 * before the form is allowed to close. Sleep, wake, reboot, app listing and launching go through
 * the active object's Shell and Adb calls. Connect and Disconnect both clear the catalog, app
 * list, file list and device info, so data from an earlier device is not left showing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.Wave;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Seltaro {
 internal partial class MainWindow : Form {
  private async Task Connect(){
   string target=Core.Endpoint(endpoint.Text);
   // Switching devices is refused while a cast or mirror is running, or while pending media
   // belongs to a different endpoint.
   if(cast!=null || mirror!=null || (settings.PendingMedia.Length>0 && settings.PendingEndpoint!=target)) throw new IOException("请先结束投屏，再切换设备");
   string msg=await Core.Run(new[]{"connect",target},operation.Token);
   // The output of connect alone does not decide success; only get-state returning "device" does,
   // and otherwise the connect output is thrown.
   string state=await Core.Run(new[]{"-s",target,"get-state"},operation.Token);
   if(state.Trim()!="device") throw new IOException(msg);
   connected=target;
   catalog.Clear(); apps.Items.Clear(); files.Items.Clear(); deviceInfo.Clear();
   // Addresses are matched exactly, so each endpoint is stored once, and a new one starts with an
   // empty name.
   Device d=settings.Devices.FirstOrDefault(x=>x.Address==target);
   if(d==null) settings.Devices.Add(new Device{Address=target,Name=""});
   else d.Address=target;
   settings.Save(); RefreshDevices();
  }
  private async Task Disconnect(){Need();await StopSessions();await Core.Run(new[]{"disconnect",connected},operation.Token);connected="";apps.Items.Clear();files.Items.Clear();catalog.Clear();deviceInfo.Clear();}
  private async void TimerTick(object sender,EventArgs e){
   if(cast!=null) sessionLabel.Text=Localizer.Translate("电脑投屏")+" · "+cast.Frames+" "+Localizer.Translate("帧")+" · "+Localizer.Translate(cast.AudioStatus);
   else if(mirror!=null) sessionLabel.Text=Localizer.Translate("电视镜像")+" · "+(DateTime.Now-mirrorStarted).ToString("mm\\:ss")+(mirrorFile.Length>0?" · "+Localizer.Translate("正在录屏"):"");
   else if(settings.PendingMedia.Length>0) sessionLabel.Text=Localizer.Translate("照片视频投放中");
   else sessionLabel.Text="";
   // The probe runs only when idle and connected, and only on ticks whose seconds are divisible by
   // five, for example at :05 but not at :06.
   if(busy||connected.Length==0||DateTime.Now.Second%5!=0) return;
   string target=connected;
   try{
    string state=await Core.Run(new[]{"-s",target,"get-state"},CancellationToken.None,null,null,4000);
    if(state.Trim()!="device") throw new IOException();
   }catch{
    // A failure is acted on only if the connection is the same one the probe started with.
    if(connected==target){
     if(cast!=null) cast.Dispose();
     status.Text=Localizer.Translate("设备已离线，请检查网络并重新连接");
    }
   }
  }
  private async void WindowClosing(object sender,FormClosingEventArgs e){
   if(allowClose||smoke) return;
   // Closing is cancelled first; the later Close call goes through once allowClose is set.
   e.Cancel=true;
   if(closing) return;
   closing=true;
   if(mainRemote!=null) mainRemote.Stop();
   timer.Stop();
   if(operation!=null) operation.Cancel();
   if(running!=null){try{await running;}catch{}}
   try{await StopSessions();}
   catch(Exception ex){closing=false;timer.Start();MessageBox.Show(Localizer.Translate(ex.Message));return;}
   SystemEvents.SessionSwitch-=SessionChanged;
   SystemEvents.PowerModeChanged-=PowerChanged;
   allowClose=true;
   Close();
  }
  private async Task Pair(){
   string target=Core.Endpoint(pairing.Text);
   if(!Regex.IsMatch(pairCode.Text,@"^\d{6}$")) throw new IOException("请输入六位配对码");
   try{
    string msg=await Core.Run(new[]{"pair",target,pairCode.Text},operation.Token);
    // Success is detected by text in the adb output.
    if(!msg.Contains("Successfully paired")) throw new IOException(msg);
    endpoint.Text="";discoveryState.Text=Localizer.Translate("配对成功，请搜索或填写连接端口后连接");
   }finally{pairCode.Clear();}
  }
  private async Task ShowDeviceSummary(){deviceInfo.Text=await active.Shell("getprop ro.product.manufacturer; getprop ro.product.model; getprop ro.build.version.release; wm size; df -h /sdcard");}
  private async Task Sleep(){await active.Shell("input keyevent 223");}
  private async Task Wake(){await active.Shell("input keyevent 224");}
  private async Task PowerReboot(){if(Confirm("将重启当前电视，继续？"))await active.Adb("reboot");}
  private async Task ReloadApps(){
   catalog=await active.Apps(Localizer.Language);appIcons.Images.Clear();
   foreach(AppItem a in catalog){
    try{
     // Empty icons and those longer than 45000 base64 characters are skipped, as are decode
     // errors; only images up to 128 by 128 are added, keyed by package.
     if(a.Icon.Length>45000||a.Icon.Length==0) continue;
     using(MemoryStream ms=new MemoryStream(Convert.FromBase64String(a.Icon)))
     using(Image img=Image.FromStream(ms)){if(img.Width<=128&&img.Height<=128) appIcons.Images.Add(a.Package,new Bitmap(img));}
    }catch{}
   }
   FilterApps();
  }
  private async Task Launch(){
   AppItem a=SelectedApp();await active.RequireApp(a.Package);
   string r=await active.Shell("monkey -p "+Core.Shell(a.Package)+" -c android.intent.category.LAUNCHER 1");
   // monkey reports a failed launch in its output text, so that text is checked.
   if(r.Contains("No activities found")||r.Contains("aborted")) throw new IOException(r);
  }
 }
}
