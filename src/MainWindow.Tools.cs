/*
 * Builds the tools page of the main window and runs its actions: casting the PC screen or a window
 * to the TV, sending a photo or video to a receiver app on the TV and controlling playback,
 * mirroring or recording the TV screen, taking TV screenshots and installing an APK. Buttons route
 * their actions through Work. The actions share the window's fields active, operation, cast,
 * mirror, screenWindow and settings.PendingMedia, which RequireNoSession and StartMirror check
 * before starting anything. StopSessions ends media, mirror and cast in that order. Mirror and
 * cast both set a bottom overscan of 80 on the TV unless it is blanked, and reset it when they
 * end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace Seltaro {
 partial class MainWindow : Form {
  /// <summary>
  /// Controls are added in order to the flow panel, so the page reads top to bottom as desktop
  /// cast, media sending, the BuildSpeed section, then TV screen tools.
  /// </summary>
  void BuildTools(FlowLayoutPanel p) {
   Note(p,"电脑投屏",true); Note(p,"把电脑屏幕或所选窗口实时显示到电视。首次使用会安装奈特投屏接收端。");
   sources.Width=780; sources.DropDownStyle=ComboBoxStyle.DropDownList; p.Controls.Add(sources);
   castAudio.Text=Localizer.Translate("包含系统播放声音（可能包含其他应用，不使用麦克风）"); castAudio.AutoSize=true; p.Controls.Add(castAudio);
   var row=Row(p); Button(row,"刷新屏幕与窗口", ()=> { RefreshSources(); return Task.FromResult(0); });
   Button(row,"开始电脑投屏",()=>Work("开始电脑投屏",StartCast,true,true));
   Note(p,"窗口投屏只采集所选窗口画面；开启声音后共享系统播放声音。请暂停其他音频。窗口关闭或最小化会停止；受保护窗口可能黑屏。");
 Note(p,"照片和视频投放",true); Note(p,"先传文件再在电视播放，单文件最多 2 GB。推荐 JPG、PNG 或 H.264/AAC MP4。");
   row=Row(p); Button(row,"选择照片或视频",()=>Work("选择照片或视频",SendMedia,true,true)); Button(row,"暂停播放",()=>Work("暂停播放",()=>MediaControl("pause"),true,true));
   Button(row,"继续播放",()=>Work("继续播放",()=>MediaControl("play"),true,true)); Button(row,"结束并清理",()=>Work("结束并清理",StopMedia,false,true));
   BuildSpeed(p);
   Note(p,"电视屏幕",true); Note(p,"把电视画面显示到电脑，或保存截图和录屏。画面、声音取决于电视系统及播放应用的采集策略。");
   // The items are widths as text; StartMirror parses quality.Text and falls back to 1280, so
   // index 0 makes 1280 the default.
   row=Row(p); quality.DropDownStyle=ComboBoxStyle.DropDownList; quality.Items.AddRange(new object[]{"1280","1920","720"}); quality.SelectedIndex=0; quality.Width=100; row.Controls.Add(quality);
   mirrorAudio.Text=Localizer.Translate("包含电视声音"); mirrorAudio.Checked=true; mirrorAudio.AutoSize=true; row.Controls.Add(mirrorAudio);
   // Plain mirroring passes null and saves nothing; recording passes a SaveFolder path stamped
   // with the local time as yyyyMMdd-HHmmss.
   row=Row(p)
 ; Button(row,"电视截图",()=>Work("电视截图",Screenshot,true,true)); Button(row,"打开电视镜像",()=>Work("打开电视镜像",()=>StartMirror(null),true,true)); Button(row,"镜像并录屏",()=>Work("镜像并录屏",async()=>await StartMirror(Path.Combine(settings.SaveFolder,"seltaro-mirror-audio-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".mp4")),true,true));
   Note(p,"镜像和录屏每次最多 3 分钟。点击右下角结束投屏，或关闭镜像窗口结束。文件写入完成后会提示保存位置。");
  }
  void RefreshSources() {
   // With no sources nothing stays selected, and StartCast then throws.
   sources.Items.Clear(); foreach(var s in CaptureSource.List()) sources.Items.Add(s);
   if(sources.Items.Count>0) sources.SelectedIndex=0;
  }
  /// <summary>
  /// A session counts as running while a cast or mirror is held or a media id is pending, so a
  /// pending media item blocks new sessions until StopMedia clears it.
  /// </summary>
  void RequireNoSession() { if(cast!=null||mirror!=null||settings.PendingMedia.Length>0) throw new IOException("请先结束现有投屏"); }
  async Task StartCast() {
   RequireNoSession();
   var src=sources.SelectedItem as CaptureSource; if(src==null) throw new IOException("请先选择一个屏幕或窗口");
   if(!active.Blanked) await active.Shell("wm overscan 0,0,0,80"); await active.Shell("dumpsys display | grep -iE 'dolbyVision|hdr10|supported' | head -20");
   var ffmpeg=await MirrorTools.FindFfmpeg(progress:ProgressLine,cancel:operation.Token);
   // Both callbacks are marshalled to the UI thread with BeginInvoke; the closed callback clears
   // cast and resets the overscan, so a cast ended from the TV side frees RequireNoSession again.
   cast=await DesktopCast.Start(active,settings,src,ffmpeg,castAudio.Checked,opened=>BeginInvoke(new Action(()=>Status(ErrorText.Connection(opened.engineError)))),closed=>{BeginInvoke(new Action(()=>{cast=null;Status(ErrorText.Connection(closed)); if(!active.Blanked) active.Shell("wm overscan 0,0,0,0");}));},operation.Token);
   Status(Localizer.Translate("电脑投屏已开始"));
  }
  string MediaFile(string id) {
   Guid parsed;
   // Only a hyphenated GUID ("D" format, hex digits and hyphens) is accepted, so the id cannot add
   // path segments or shell text to the path built next.
   if(!Guid.TryParseExact(id,"D",out parsed)) throw new IOException("无效投放记录");
   return MediaDir+"/seltaro-cast-"+id+".media";
  }
  async Task SendMedia() {
   RequireNoSession();
   using(var d=new OpenFileDialog()) { d.Filter="Media|*.jpg;*.jpeg;*.png;*.mp4";
    if(d.ShowDialog()!=DialogResult.OK) return; string file=d.FileName;
    // Models containing "66S" accept width 3840, others 1920; height is capped at 1080 and size at
    // 2 GiB.
    int maxWidth=active.Profile.Model.Contains("66S")?3840:1920;
    await Preflight.Payload(file,2L*1024*1024*1024,maxWidth,1080,2);
    // Keeps the local base name and extension and adds 10 hex chars of a new GUID, so
    // "holiday.mp4" becomes "holiday-" plus 10 hex chars plus ".mp4" under MediaDir.
    string remote=MediaDir+"/"+Path.GetFileNameWithoutExtension(file)+"-"+Guid.NewGuid().ToString("N").Substring(0, 10)+Path.GetExtension(file);
    await active.EnsureReceiver();
    var result=await Seltaro.Upload.Checked(active,file,remote,checkPlayback:false,checkPayload:false,progress:ProgressLine,cancel:operation.Token);
    string order=new JavaScriptSerializer().Serialize(new Dictionary<string,object> {{"id",result.Id},{"size",result.Size},{"mib",result.Mib},{"sha256",result.Sha256}});
    // The heredoc delimiter is quoted, so the shell writes the JSON record literally without
    // expanding it.
    await active.Shell("mkdir -p "+MediaDir+" && cat > "+Core.Shell(MediaFile(result.Id))+"<<'NATNTEOF'\n"+order+"\nNATNTEOF");
    // MIME comes from the lower-cased extension: .jpg or .jpeg gives image/jpeg, .png gives
    // image/png, anything else gives video/mp4.
    var launched=await LaunchMedia(result.Id,"play",Path.GetExtension(file).ToLowerInvariant()==".jpg"||Path.GetExtension(file).ToLowerInvariant()==".jpeg"?"image/jpeg":Path.GetExtension(file).ToLowerInvariant()==".png"?"image/png":"video/mp4");
    // The pending id and endpoint are saved only after upload and launch succeed; if either
    // throws, no media session is recorded.
    settings.PendingMedia=result.Id; settings.PendingEndpoint=connected; settings.Save(); Status(launched);
   }
  }
  Task<string> LaunchMedia(string id,string command,string mime) {
   // The -W flag makes am wait for the launch, and its output becomes the status text; id, mime
   // and language are quoted through Core.Shell, while command is passed as the fixed words
   // callers use.
   return active.Shell("am start -W -n com.seltaro.tvcast/.ReceiverActivity --es session "+Core.Shell(id)+" --es command "+command+" --es mime "+Core.Shell(mime)+" --es language "+Core.Shell(Localizer.Language));
  }
  /// <summary>
  /// Control commands reuse the launch path with an empty mime.
  /// </summary>
  async Task MediaControl(string command) { string id=settings.PendingMedia; if(id.Length==0) throw new IOException("没有可控制的照片或视频"); Status(await LaunchMedia(id,command,"")); }
  async Task StopMedia() {
   if(settings.PendingMedia.Length>0) {
    // Runs with CancellationToken.None and a 5000 timeout so the stop still goes out after the
    // user cancels; PendingMedia is cleared only if this call returns.
    await active.Shell("am start -n com.seltaro.tvcast/.ReceiverActivity --es command stop --es session "+settings.PendingMedia+" >/dev/null 2>&1; rm -f "+Core.Shell(MediaFile(settings.PendingMedia))+">/dev/null 2>&1", CancellationToken.None, 5000);
    settings.PendingMedia=""; settings.Save();
   }
   Status(Localizer.Translate("电视接收页已结束"));
  }
  async Task Screenshot() { ProgressLine(Localizer.Translate("正在截取电视画面")); var img=await TvScreenshot.Capture(active,operation.Token); Directory.CreateDirectory(settings.SaveFolder); img.Save(Path.Combine(settings.SaveFolder,"seltaro-cast-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".png")); Status(Localizer.Translate("截图已保存到")+" "+settings.SaveFolder); }
  async Task StartMirror(string file) {
   // && binds tighter than ||, so a plain mirror is refused while any screen window runs, and a
   // recording only while a mirror is held.
   if(mirror!=null||file==null&&ScreenWindow.IsRunning) throw new IOException("请先结束现有投屏");
   if(!active.Blanked) await active.Shell("wm overscan 0,0,0,80");
   await active.Shell("dumpsys display | grep -iE 'dolbyVision|hdr10|supported' | head -20");
   int m; if(!int.TryParse(quality.Text,out m)) m=1280;
   // Recording writes to file plus ".part"; ObserveMirror renames it once the process exits.
   string partial=file==null?null:file+".part";
   ProgressLine(Localizer.Translate("正在准备镜像工具"));
   string ffmpeg=await MirrorTools.FindFfmpeg(progress:ProgressLine,cancel:operation.Token);
   // Audio is always requested for a plain mirror, and for a recording only when the checkbox is
   // checked.
   mirror=await ScreenRecorder.Start(active,ffmpeg,partial,m,partial==null||mirrorAudio.Checked,phase=>ProgressLine(Localizer.Translate(phase)),operation.Token);
   mirrorStarted=DateTime.Now; mirrorFile=file??"";
   // own pins this process, so later checks refer to it rather than whatever mirror holds; the
   // window gets the last space-separated start argument, the mirror id and own.Kill.
   var own=mirror; var window=screenWindow=ScreenWindow.Show(own.StartInfo.Arguments.Split(' ').Last(),mirror.Id,own.Kill); Status(Localizer.Translate("电视镜像已打开"));
   // Not awaited: StartMirror returns once the window is shown, and the observer finishes in the
   // background.
   ObserveMirror(own,file,partial,window);
  }
  async Task ObserveMirror(Process own,string file,string partial,ScreenWindow window) {
   await Task.Run(()=>{ try{ own.WaitForExit(); } catch(InvalidOperationException){} });
   // Only a non-zero exit from a process that is not app_process counts as an ffmpeg failure. The
   // app_process path never reports it this way.
   // Nor does a stop that was asked for: ffmpeg exits non-zero when its window is closed or signalled.
   bool ffmpegFailed=!own.StartInfo.FileName.EndsWith("app_process",StringComparison.OrdinalIgnoreCase)&&own.HasExited&&own.ExitCode!=0&&!window.StopRequested;
   // Output of 4096 bytes or less is not kept; it is deleted below without a saved message.
   bool saved=file!=null&&own.HasExited&&!ffmpegFailed&&File.Exists(partial)&&new FileInfo(partial).Length>4096;
   if(file!=null&&!ffmpegFailed&&!File.Exists(partial)) window.ShowSaveFailure();
   // An existing target is deleted first; an IOException shows the save failure and withdraws the
   // saved message.
   if(saved) { try{ if(File.Exists(file))File.Delete(file); File.Move(partial,file); } catch(IOException) { window.ShowSaveFailure(); saved=false; } }
   // After a successful move the part file is gone and this delete has nothing to remove;
   // otherwise it discards the leftover.
   if(file!=null) { try{ File.Delete(partial); } catch(IOException){} }
   // mirror is cleared only if it still holds this process, so a newer mirror is left alone.
   BeginInvoke(new Action(()=>{ if(mirror==own) mirror=null; if(saved) MessageBox.Show(this,Localizer.Translate("录屏已保存到")+"\n"+file,"seltaro",MessageBoxButtons.OK,MessageBoxIcon.Information); if(ffmpegFailed) ShowError("电视镜像","当前 Windows 无法启动 ffmpeg，请改用 Windows 10/11 64 位系统。"); else Status(Localizer.Translate("电视镜像已关闭"));}));
   // The overscan set for the mirror is reset as a cast's is, unless the screen is off.
   if(!active.Blanked) await active.Shell("wm overscan 0,0,0,0");
  }
  async Task StopSessions() {
   if(settings.PendingMedia.Length>0) await StopMedia();
   var recorder=mirror;
   if(screenWindow!=null&&!screenWindow.IsDisposed) screenWindow.RequestStop();
   // mirror is cleared before waiting, so ObserveMirror's comparison leaves it unchanged; the
   // recorder gets 5 seconds to exit before Kill, and errors from either are ignored.
   mirror=null; if(recorder!=null) { try{ await Task.Run(()=>{ if(!recorder.WaitForExit(5000)) recorder.Kill(); }); } catch(Exception) {} }
   if(cast!=null) { await cast.Stop();cast=null; }
   Status(Localizer.Translate("电脑投屏已结束"));
  }
  static object DeviceAddress(Device x) { return x.Address; }
  Task ConnectClicked() { return Work("连接",Connect,false,true); }
  Task DisconnectClicked() { return Work("断开",Disconnect,false,true); }
  /// <summary>
  /// Cancel only signals the token; the running action has to observe it.
  /// </summary>
  Task CancelOperation() { if(operation!=null) operation.Cancel(); return Task.FromResult(0); }
  void OnResizeFitWindow(object s,EventArgs e) { UiMetrics.FitWindow(this); }
  /// <summary>
  /// The copy effect is set only when idle and files are dragged, so other drops keep the default
  /// refusing effect.
  /// </summary>
  void OnDragEnterFile(object s,DragEventArgs e) { if(!busy&&e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect=DragDropEffects.Copy; }
  void ShowSpeedResult(string name,long bytes,double rate) {
   // For example, 52428800 bytes at 94.37 shows "… · 94.4 Mbps · 50.0 MiB".
   speedResult.Text=Localizer.Translate(name)+" · "+rate.ToString("F1")+" Mbps · "+(bytes/1048576.0).ToString("F1")+" MiB";
  }
  void ShowScreenError(Exception e) { ShowError("电视屏幕",e.Message); }
  async Task InstallApk() {
   using(var d=new OpenFileDialog()) { d.Filter="Android APK|*.apk"; d.Multiselect=false;
    if(d.ShowDialog()!=DialogResult.OK) return;
    await Work("安装 APK",()=>InstallFiles(d.FileNames),false,true);
   }
  }
  async Task InstallFiles(string[] paths) {
   if(paths.Length!=1) throw new IOException("请选择一个完整 APK，不支持分包或多文件安装。");
   // Preflight and install read one temp copy, and the finally block deletes it on every path,
   // including cancel and a declined confirm.
   var temp=Path.Combine(Path.GetTempPath(),"seltaro-"+Guid.NewGuid().ToString("N")+".apk");
   try {
    using(var source=File.OpenRead(paths[0])) using(var target=File.Create(temp)) await source.CopyToAsync(target,81920,operation.Token);
    var info=await ApkPreflight.Read(temp,operation.Token);
    if(connected.Length==0) {
     // An empty endpoint box asks the user for a target; a null choice cancels the install.
     if(string.IsNullOrWhiteSpace(endpoint.Text)) { var selected=ChooseInstallTarget(); if(selected==null) throw new OperationCanceledException(); endpoint.Text=selected; }
     await Connect(); active=new TvDevice(connected,operation.Token); active.Progress=ProgressLine;
    }
    // Captures the endpoint before the confirm dialog, so a device change during the dialog is
    // caught before installing.
    string expected=connected;
    string sdk=await active.Shell("getprop ro.build.version.sdk");
    int api; if(!int.TryParse(sdk.Trim(),out api)) throw new IOException("无法读取电视系统版本");
    string abi=(await active.Shell("getprop ro.product.cpu.abilist")).Trim();
    // Falls back to the single-ABI property when the ABI list is empty.
    if(abi.Length==0) abi=(await active.Shell("getprop ro.product.cpu.abi")).Trim();
    ApkPreflight.Validate(info,abi,api);
    if(!Confirm(Localizer.Translate("安装到当前电视？")+"\n"+expected+"\n"+Path.GetFileName(paths[0])+"\n"+info.Label+" · "+info.Version+"\n"+info.Package)) return;
    if(connected!=expected) throw new IOException("设备已改变，请重新开始");
    await active.Install(temp); await LoadApps();
   } finally { if(File.Exists(temp))File.Delete(temp); }
  }
 }
}
