/*
 * Drives an Android TV over adb for one device address: each instance prefixes commands with "-s"
 * and its endpoint and passes them to Core.Run with its token and progress callback. User and
 * Packages find the current user and its third-party packages. RequireApp gates app changes on
 * that list. ChangeApp, Install, EnsureReceiver and MediaControl run package-manager and broadcast
 * commands and turn unexpected output into IOException. Apps merges that package list with
 * metadata from a helper pushed to the TV, and static Pull reads a remote file into a bounded
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Seltaro{
internal class TvDevice{
public readonly string Address;
public CancellationToken Token;
public Action<string> Progress;
public TvDevice(string address,CancellationToken token){Address=Core.Endpoint(address);Token=token;}
/// <summary>
/// Push, pull and install get a 1,800,000 ms (30 minute) timeout; every other command gets 30,000
/// ms.
/// </summary>
public Task<string> Adb(params string[] args){return Core.Run(new[]{"-s",Address}.Concat(args).ToArray(),Token,Progress,null,new[]{"push","pull","install"}.Contains(args[0])?1800000:30000);}
public Task<string> Shell(string command){return Adb("shell",command);}
public Task<string> Shell(string command,CancellationToken token,int timeoutMs){return Core.Run(new[]{"-s",Address,"shell",command},token,Progress,null,timeoutMs);}
/// <summary>
/// The most bytes that Pull accepts; a larger file is refused rather than read.
/// </summary>
public static int ReceiveLimit=1024*1024;
/// <summary>
/// The MemoryStream wraps a fixed array of ReceiveLimit bytes and cannot grow, so output past the
/// limit raises NotSupportedException, which becomes IOException. Only the first Position bytes are
/// returned: a 10-byte file yields 10 bytes, not the whole array.
/// </summary>
public static async Task<byte[]> Pull(string address,string remotePath,CancellationToken token){var buffer=new MemoryStream(new byte[ReceiveLimit],true);try{await Core.Run(new[]{"-s",Core.Endpoint(address),"exec-out","cat "+Core.Shell(remotePath)},token,null,buffer,1800000);}catch(NotSupportedException){throw new IOException("文件超过接收上限："+remotePath);}return buffer.ToArray().Take((int)buffer.Position).ToArray();}
public static string AddressOf(string endpoint){return LanDevice.HostOf(Core.Endpoint(endpoint));}
/// <summary>
/// True while the TV's display is off, when overscan changes are left alone.
/// </summary>
public bool Blanked{get{return Regex.IsMatch(Core.Run(new[]{"-s",Address,"shell","dumpsys power"},Token).GetAwaiter().GetResult(),"Display Power: state=OFF");}}
public class TvProfile{public string Model;}
TvProfile profile;
/// <summary>
/// Read from the TV on first use.
/// </summary>
public TvProfile Profile{get{if(profile==null)profile=new TvProfile{Model=Shell("getprop ro.product.model").GetAwaiter().GetResult().Trim()};return profile;}}
/// <summary>
/// Accepts only one to five digits, so any other reply from the TV raises an error instead of being
/// parsed.
/// </summary>
public async Task<int> User(){var text=(await Shell("am get-current-user")).Trim();if(!Regex.IsMatch(text,"^\\d{1,5}$"))throw new IOException("无法识别电视当前用户");return int.Parse(text);}
/// <summary>
/// Keeps lines starting with "package:" and drops those eight characters, so "package:com.a.b"
/// gives "com.a.b".
/// </summary>
public async Task<List<string>> Packages(int user){return (await Shell("pm list packages -3 --user "+user)).Split('\n').Where(x=>x.StartsWith("package:")).Select(x=>Core.Package(x.Substring(8).Trim())).ToList();}
public async Task<int> RequireApp(string pkg){Core.Package(pkg);var user=await User();if((await Packages(user)).Contains(pkg))return user;throw new IOException("仅允许管理当前用户的第三方应用");}
/// <summary>
/// Any operation other than enable is refused while the package owns the default input method,
/// whose value starts with "pkg/". Uninstall succeeds only on a line reading exactly "Success".
/// Enable expects "enabled" in the output and every other operation expects "disabled-user".
/// </summary>
public async Task<string> ChangeApp(string pkg,string operation){var user=await RequireApp(pkg);if(operation!="enable"&&(await Shell("settings --user "+user+" get secure default_input_method")).Trim().StartsWith(pkg+"/"))throw new IOException("请先切换到其他输入法，再停用或卸载此应用");var result=await Shell("pm "+Core.Shell(operation)+" --user "+user+" "+Core.Shell(pkg));if(operation=="uninstall"&&!result.Split('\n').Any(x=>x.Trim()=="Success"))throw new IOException(result);if(operation!="uninstall"&&!result.Contains(operation=="enable"?"enabled":"disabled-user"))throw new IOException(result);return result;}
public async Task Install(string apk){var output=await Adb("install","-r",apk);if(!output.Split('\n').Any(x=>x.Trim()=="Success"))throw new IOException(output);}
/// <summary>
/// Installs the receiver when no versionCode is found or it is below 2.
/// </summary>
public async Task EnsureReceiver(){var dump=await Shell("dumpsys package com.seltaro.tvcast");var match=Regex.Match(dump,"versionCode=(\\d+)");if(!match.Success||int.Parse(match.Groups[1].Value)<2)await Install(Core.Tool("seltaro-cast-receiver.apk"));}
/// <summary>
/// The id and action are placed in the shell command unquoted, so only a hyphenated GUID and the
/// four listed actions get through.
/// </summary>
public async Task<string> MediaControl(string id,string action){Guid parsed;if(!Guid.TryParseExact(id,"D",out parsed)||!new[]{"play","pause","stop","status"}.Contains(action))throw new ArgumentException("Invalid media session");return await Shell("am broadcast --include-stopped-packages -n com.seltaro.tvcast/.ControlReceiver --es session "+id+" --es command "+action);}
/// <summary>
/// The helper APK uses a unique temp path. Cancellation is held back until cleanup runs with
/// CancellationToken.None, then rethrown with its stack trace. Other failures only report progress.
/// Packages without metadata fall back to their package name and show as enabled.
/// </summary>
public async Task<List<AppItem>> Apps(string language){var user=await User();var packages=await Packages(user);var items=new Dictionary<string,AppItem>();Exception metadataError=null;var apk="/data/local/tmp/seltaro-meta-"+Guid.NewGuid()+".apk";try{await Adb("push",Core.Tool("seltaro-metadata.apk"),apk);var raw=await Shell("chmod 444 "+Core.Shell(apk)+" && CLASSPATH="+Core.Shell(apk)+" app_process /system/bin com.seltaro.tvmeta.Main "+user+" "+Core.Shell(language));var serializer=new JavaScriptSerializer();foreach(var line in raw.Split('\n').Where(x=>x.StartsWith("SELTARO_META:"))){var row=serializer.Deserialize<Dictionary<string,object>>(line.Substring(13));var pkg=(string)row["package"];if(packages.Contains(pkg))items[pkg]=new AppItem{Package=pkg,Name=(string)row["label"],Enabled=(bool)row["enabled"],Version=row.ContainsKey("version")?Convert.ToString(row["version"]):"",Icon=row.ContainsKey("icon")?(string)row["icon"]:""};}}catch(OperationCanceledException error){metadataError=error;}catch{if(Progress!=null)Progress("应用详情读取失败，使用包名列表");}try{await new TvDevice(Address,CancellationToken.None).Shell("rm -f "+Core.Shell(apk));}catch{}if(metadataError!=null)ExceptionDispatchInfo.Capture(metadataError).Throw();foreach(var pkg in packages)if(!items.ContainsKey(pkg))items[pkg]=new AppItem{Package=pkg,Name=pkg,Enabled=true};return items.Values.OrderBy(x=>x.Name).ToList();}
}
}
