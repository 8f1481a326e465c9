using System;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.Wave;

namespace Seltaro {
internal partial class MainWindow : Form {
private const string MediaDir = "/sdcard/Android/data/com.seltaro.tvcast/files";
private readonly Dictionary<string,LanDevice> lanResults=new Dictionary<string,LanDevice>();
private Settings settings;
private bool smoke;
private bool busy;
private bool closing;
private bool allowClose;
private string connected="";
private TvDevice active;
private CancellationTokenSource operation;
private Task running;
private NumericUpDown discoveryPort=new NumericUpDown();
private Label discoveryState=new Label();
private string ChooseInstallTarget(){
using(Form dialog=new Form(){Text=Localizer.Translate("选择安装目标"),Size=new Size(540,180),StartPosition=FormStartPosition.CenterParent,Font=this.Font}){
UiMetrics.ApplyLanguage(dialog);
Label label=new Label(){Text=Localizer.Translate("电视地址:连接端口"),Dock=DockStyle.Top,Height=30};
ComboBox address=new ComboBox(){Dock=DockStyle.Top,RightToLeft=RightToLeft.No};
address.Items.AddRange(settings.Devices.Select(x=>x.Address).ToArray());
if(address.Items.Count>0)address.SelectedIndex=0;
Button ok=new Button{Text=Localizer.Translate("连接"),Dock=DockStyle.Bottom,Height=40};
ok.Click+=delegate{try{Core.Endpoint(address.Text);dialog.DialogResult=DialogResult.OK;}catch(Exception ex){ShowError("连接",ex.Message);}};
dialog.Controls.Add(address);dialog.Controls.Add(label);dialog.Controls.Add(ok);dialog.AcceptButton=ok;UiMetrics.ScaleForSystemDpi(dialog);dialog.Shown+=delegate{UiMetrics.FitWindow(dialog);};return dialog.ShowDialog(this)==DialogResult.OK?address.Text:null;
}
}
private async Task PickInstall(){if(busy)return;var dialog=new OpenFileDialog{Filter="APK|*.apk|"+Localizer.Translate("全部文件")+"|*.*"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;var target=ChooseInstallTarget();if(target==null)return;endpoint.Text=target;await InstallFiles(new[]{dialog.FileName});}
private void RefreshDiscovery(){var selected=discovered.SelectedItem as LanDevice;discovered.BeginUpdate();discovered.Items.Clear();
foreach(var device in lanResults.Values.OrderBy(x=>x.Host)){if(!LanDevice.IsSaved(device.Host,settings.Devices))discovered.Items.Add(device);}
if(selected!=null&&discovered.Items.Contains(selected))discovered.SelectedItem=selected;discovered.EndUpdate();}
private void UseDiscovery(){var device=discovered.SelectedItem as LanDevice;if(device==null)return;
if(device.AdbPorts.Count==0){if(device.PairPorts.Count>0){UsePairing();return;}MessageBox.Show(Localizer.Translate("请选择带 ADB 端口的设备，或手动填写连接端口"));return;}
int port=device.AdbPorts.First();endpoint.Text=device.Host+":"+port;discoveryState.Text=Localizer.Translate("地址已填入，点击顶部连接");}
private void UsePairing(){var device=discovered.SelectedItem as LanDevice;if(device==null||device.PairPorts.Count==0){MessageBox.Show(Localizer.Translate("此设备未发现配对服务，请手动填写电视显示的配对端口"));return;}
pairing.Text=device.Host+":"+device.PairPorts.First();pairCode.Focus();discoveryState.Text=Localizer.Translate("配对地址已填入，请输入电视显示的六位码");}
private Panel pages=new Panel();
private List<FlowLayoutPanel> sections=new List<FlowLayoutPanel>();
private List<Button> navigation=new List<Button>();
private ListView apps=new ListView();
private ListView files=new ListView();
private ImageList appIcons=new ImageList();
private List<AppItem> catalog=new List<AppItem>();
private ListBox discovered=new ListBox();
private ComboBox endpoint=new ComboBox();
private ComboBox devices=new ComboBox();
private TextBox deviceName=new TextBox();
private TextBox pairing=new TextBox();
private TextBox pairCode=new TextBox();
private TextBox remote=new TextBox();
private TextBox deviceInfo=new TextBox();
private DesktopCast cast;
private Process mirror;
private Task mirrorCompletion;
private TextBox filter=new TextBox();
private Label status=new Label();
private Label detail=new Label();
private Label sessionLabel=new Label();
private ProgressBar progress=new ProgressBar();
private string mirrorFile="";
private DateTime mirrorStarted;
private System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();
private Button cancelButton;
private readonly Color green=Color.FromArgb(8,127,117);
private readonly Color background=Color.FromArgb(245,247,242);
private ComboBox sources=new ComboBox();
private CheckBox castAudio=new CheckBox();
private CheckBox mirrorAudio=new CheckBox();
private ComboBox quality=new ComboBox();
private string currentDirectory="/sdcard/Download";
private RemotePad mainRemote;
private Label speedResult=new Label();
private ScreenWindow screenWindow;
public MainWindow(bool smoke=false,string language=null){
this.smoke=smoke;settings=smoke?new Settings():Settings.Load();
if(language!=null)settings.Language=language;
Localizer.Language=Localizer.Resolve(settings.Language);Text=Localizer.Brand+" · Windows 0.9.8";Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);Size=new Size(1180,830);MinimumSize=new Size(780,580);StartPosition=FormStartPosition.CenterScreen;UiMetrics.ApplyLanguage(this);Font=new Font(Localizer.FontFamily,10);
BackColor=background;AutoScaleMode=AutoScaleMode.None;
var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(18)};
layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,175));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,108));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,94));
Controls.Add(layout);
var brand=new FlowLayoutPanel{Dock=DockStyle.Fill};
brand.Controls.Add(new BrandMark{Size=new Size(48,48)});
brand.Controls.Add(new Label{Text=Localizer.BrandShort,Font=new Font(Font.FontFamily,16,FontStyle.Bold),ForeColor=green,AutoSize=true,Margin=new Padding(0,12,0,0)});
brand.Controls.Add(new Label{Text="SELTARO Assistant\nWindows · 0.9.8",ForeColor=Color.DimGray,AutoSize=true,Margin=new Padding(10,0,0,0)});
layout.Controls.Add(brand,0,0);
var head=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12,4,0,0)};
endpoint.RightToLeft=RightToLeft.No;
pairing.RightToLeft=RightToLeft.No;
pairCode.RightToLeft=RightToLeft.No;
remote.RightToLeft=RightToLeft.No;discovered.RightToLeft=RightToLeft.No;devices.RightToLeft=RightToLeft.No;
endpoint.Width=285;endpoint.Items.AddRange(settings.Devices.Select(x=>x.Address).ToArray());if(endpoint.Items.Count>0)endpoint.SelectedIndex=0;head.Controls.Add(endpoint);
Button(head,"连接",delegate{return Work("连接",Connect,false);});Button(head,"断开",delegate{return Work("断开",Disconnect,false);});
head.SetFlowBreak(head.Controls[head.Controls.Count-1],true);
status.Text=Localizer.Translate("未连接 · 请填写电视地址和端口");
status.AutoSize=true;status.ForeColor=green;status.Margin=new Padding(4,10,0,0);head.Controls.Add(status);
layout.Controls.Add(head,1,0);
head.MinimumSize=new Size(0,108);
var headerPending=false;
head.Layout+=delegate(object sender,LayoutEventArgs e){
if(headerPending||!IsHandleCreated)return;
headerPending=true;
BeginInvoke((MethodInvoker)delegate{headerPending=false;if(IsDisposed||!head.IsHandleCreated)return;
var rows=new List<List<Control>>();var row=new List<Control>();int y=-1;
foreach(Control item in head.Controls){if(!item.Visible)continue;
if(y>=0&&item.Top!=y){rows.Add(row);row=new List<Control>();}
row.Add(item);y=item.Top;}
if(row.Count>0)rows.Add(row);
int rowHeight=rows.Max(x=>x.Max(item=>item.Bottom)-x.Min(item=>item.Top));
int needed=16+rows.Count*rowHeight+(rows.Count<2?0:10);
head.MinimumSize=new Size(0,Math.Max(108,needed));
layout.RowStyles[0].Height=Math.Max(108,needed);
},null);
};
head.SizeChanged+=delegate{if(head.IsHandleCreated&&head.MinimumSize.Height>0)BeginInvoke((MethodInvoker)delegate{head.PerformLayout();});};
var nav=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(0,12,10,0)};
layout.Controls.Add(nav,0,1);
layout.Controls.Add(pages,1,1);
pages.Dock=DockStyle.Fill;
var names=new[]{"设备","遥控","应用","文件","工具","设置"};
for(int i=0;i<names.Length;i++){var name=names[i];int index=sections.Count;var page=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(18,5,10,18),BackColor=background};
sections.Add(page);pages.Controls.Add(page);var item=Button(nav,name,delegate{ShowPage(index);return Task.FromResult(0);});item.Width=155;item.Height=48;navigation.Add(item);}
BuildDevices(sections[0]);BuildRemote(sections[1]);BuildApps(sections[2]);BuildFiles(sections[3]);BuildTools(sections[4]);BuildSettings(sections[5]);
foreach(var section in sections)new ResponsivePage(section);
ShowPage(0);
// The command drawer is fixed independently from every page scroll position.
var dock=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(10,8,0,0)};
dock.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
dock.RowStyles.Add(new RowStyle(SizeType.Absolute,10));
dock.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
dock.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
dock.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,140));
detail.Dock=DockStyle.Fill;detail.Text=Localizer.Translate("准备就绪");detail.AutoEllipsis=true;
dock.Controls.Add(detail,0,0);
progress.Dock=DockStyle.Fill;progress.Height=8;dock.Controls.Add(progress,0,1);
sessionLabel.AutoSize=false;sessionLabel.Dock=DockStyle.Fill;sessionLabel.AutoEllipsis=true;
dock.Controls.Add(sessionLabel,0,2);
cancelButton=Button(dock,"取消操作",delegate{if(operation!=null)operation.Cancel();return Task.FromResult(0);});
dock.SetCellPosition(cancelButton,new TableLayoutPanelCellPosition(1,0));
cancelButton.Enabled=false;
var endSessionButton=Button(dock,"结束投屏",StopWork);
dock.SetCellPosition(endSessionButton,new TableLayoutPanelCellPosition(1,1));
dock.SetRowSpan(endSessionButton,2);
layout.Controls.Add(dock,1,2);
Native.Cue(endpoint.Handle,0x1703,Localizer.Translate("电视地址:连接端口"));Native.Cue(deviceName.Handle,0x1501,Localizer.Translate("设备名称"));Native.Cue(pairing.Handle,0x1501,Localizer.Translate("电视地址:配对端口"));Native.Cue(pairCode.Handle,0x1501,Localizer.Translate("六位配对码"));Native.Cue(filter.Handle,0x1501,Localizer.Translate("搜索应用名称或包名"));
RefreshDevices();RefreshSources();timer.Interval=1000;timer.Tick+=TimerTick;if(!smoke)timer.Start();FormClosing+=WindowClosing;
UiMetrics.ScaleForSystemDpi(this);Shown+=delegate{UiMetrics.FitWindow(this);};
if(!smoke){SystemEvents.SessionSwitch+=SessionChanged;SystemEvents.PowerModeChanged+=PowerChanged;}
AllowDrop=true;DragEnter+=delegate(object s,DragEventArgs e){if(!busy&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};
DragDrop+=DropFile;}
private Button Button(Control parent,string text,Func<Task> action){
var b=new Button{Text=Localizer.Translate(text),Tag=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(108,38),FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=green,Margin=new Padding(4)};
b.FlatAppearance.BorderColor=Color.FromArgb(208,223,217);parent.Controls.Add(b);
b.Click+=async delegate{b.Enabled=false;try{if(action!=null)await action();}catch(Exception e){ShowError(text,e.Message);}finally{if(!IsDisposed)b.Enabled=true;}};return b;}
private FlowLayoutPanel Row(FlowLayoutPanel p){var r=new FlowLayoutPanel{Width=800,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MaximumSize=new Size(800,0),WrapContents=true};p.Controls.Add(r);return r;}
private void Note(FlowLayoutPanel p,string text,bool title=false){p.Controls.Add(new Label{Text=Localizer.Translate(text),AutoSize=true,MaximumSize=new Size(790,0),ForeColor=title?green:Color.FromArgb(58,75,68),Font=title?new Font(Font.FontFamily,16,FontStyle.Bold):Font,Margin=new Padding(4,title?14:8,4,12)});}
private void ShowPage(int index){for(int i=0;i<sections.Count;i++){sections[i].Visible=i==index;navigation[i].BackColor=i==index?Color.FromArgb(220,236,225):Color.White;}sections[index].BringToFront();}
private void Need(){if(connected.Length==0)throw new IOException("请先连接电视");}
private bool Confirm(string text){return MessageBox.Show(this,Localizer.Translate(text),Localizer.Brand,MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.OK;}
private void ProgressLine(string line){if(IsDisposed||!IsHandleCreated)return;BeginInvoke((Action)delegate(){if(IsDisposed)return;
detail.Text=Localizer.Translate(line);
var m=Regex.Match(line,@"(\d{1,3})%");
if(m.Success){progress.Style=ProgressBarStyle.Blocks;progress.Value=Math.Min(100,int.Parse(m.Groups[1].Value));}});}
}
}
