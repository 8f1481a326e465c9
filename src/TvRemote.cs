using System;
using System.Linq;

namespace Seltaro {

class AppItem {
  public string Package, Name, Version = "", Icon = "", Path = ""; public bool Enabled;
}
static class Pattern {
  // The last group of the first match, or "" when nothing matches.
  public static string Match(string text, string pattern) {
    var m=System.Text.RegularExpressions.Regex.Match(text ?? "", pattern);
    return m.Success ? m.Groups[m.Groups.Count-1].Value : "";
  }
}
static class TvInfo {
  // Reads "level", "scale" and "status" of dumpsys battery; a TV without a battery says so.
  public static string BatteryText(string dump) {
    if(Pattern.Match(dump, @"(?m)^\s*present:\s*(\w+)")!="true") return Localizer.Translate("无电池（外接电源）");
    int level, scale;
    if(!int.TryParse(Pattern.Match(dump, @"(?m)^\s*level:\s*(\d+)"), out level)) return Localizer.Translate("电量未知");
    if(!int.TryParse(Pattern.Match(dump, @"(?m)^\s*scale:\s*(\d+)"), out scale) || scale<=0) scale=100;
    // Status 2 is charging and 5 is full, as BatteryManager numbers them.
    string status=Pattern.Match(dump, @"(?m)^\s*status:\s*(\d+)");
    return Localizer.Translate("电量")+" "+(level*100/scale)+"%"+(status=="2"?" · "+Localizer.Translate("充电中"):status=="5"?" · "+Localizer.Translate("已充满"):"");
  }
}
// When com.metv.tv is the resumed activity, the channel up/down keys are sent as D-pad up/down instead.
// Pure mapping, separated for testing. Returns the keycode to inject.
internal static class TvRemote {
  public static int ChannelCode(int code, string foreground) {
    // The regex needs whitespace before com.metv.tv and a class after the slash, so a package that
    // merely ends in metv.tv or a bare package name does not count. A null foreground is treated
    // as empty and leaves the code unchanged.
    return (code==166 || code==167) &&
           System.Text.RegularExpressions.Regex.IsMatch(foreground ?? "", @"(?:topResumedActivity|mResumedActivity)\s*[=:][^\r\n]*\scom\.metv\.tv/[A-Za-z0-9_.$]+")
             ? (code==166 ? 19 : 20) : code;
  }
  // Send a remote key; the settings key opens the system settings activity instead.
  // shell(command) runs one shell command on the TV.
  public static async System.Threading.Tasks.Task Send(Func<string, System.Threading.Tasks.Task<string>> shell, int code) {
    // The "|| true" keeps the command successful when grep finds nothing, so empty output falls
    // through to the unmapped key.
    if(code==166 || code==167) code=ChannelCode(code, await shell("dumpsys activity activities | grep -E 'topResumedActivity|mResumedActivity' || true"));
    if(code==176) { var ret=await shell("am start -W -a android.settings.SETTINGS"); if(ret.Contains("Error:")) throw new System.IO.IOException(ret); return; }
    await shell("input keyevent "+code);
  }
  // Returns the first package/class component line of the shell output, skipping android/ entries.
  public static string Component(string output) {
    foreach(var raw in (output ?? "").Split('\n')) {
      var item=raw.Trim();
      // Anchoring at both ends rejects lines with extra text around the component; android/
      // entries are skipped.
      if(System.Text.RegularExpressions.Regex.IsMatch(item, @"^[A-Za-z0-9_.$]+/[A-Za-z0-9_.$]+$") &&
         !item.StartsWith("android/")) return item;
    }
    return "";
  }
  // The enabled input methods, one component each, joined for display.
  public static async System.Threading.Tasks.Task<string> Ime(Func<string, System.Threading.Tasks.Task<string>> shell) {
    var list=(await shell("ime list -s")).Split('\n').Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray();
    return list.Length==0 ? Localizer.Translate("无") : string.Join(", ", list);
  }
  // Start the TV assistant without sending the computer microphone: try each assist action that resolves to an
  // activity, else press the assistant key when a voice interaction service is set.
  public static async System.Threading.Tasks.Task Voice(Func<string, System.Threading.Tasks.Task<string>> shell) {
    string[] actions={ "android.intent.action.VOICE_ASSIST", "android.speech.action.WEB_SEARCH", "android.intent.action.ASSIST" };
    foreach(var action in actions) {
      var component=Component(await shell("cmd package resolve-activity --brief --user current -a "+action));
      if(component.Length==0) continue;
      // Success needs both "Status: ok" and no "Error:" in the output; an IOException from the
      // shell only moves on to the next action, so one broken assist target does not stop the
      // rest.
      try { var ret=await shell("am start -W --user current -a "+action+" -n "+Core.Shell(component)); if(ret.Contains("Status: ok") && !ret.Contains("Error:")) return; }
      catch(System.IO.IOException){}
    }
    var assistant=Component(await shell("settings get secure voice_interaction_service"));
    // Keycode 231 is only sent when a service is set, otherwise the error below is thrown.
    if(assistant.Length>0) { await shell("input keyevent 231"); return; }
    throw new System.IO.IOException("电视没有可用的系统语音入口。此功能不传送电脑麦克风声音。");
  }
}
}
