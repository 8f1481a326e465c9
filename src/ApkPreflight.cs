/*
 * Checks an APK file before it is installed on a TV. Read opens the file as a zip and collects ABI
 * folder names from native library entries. It then runs aapt "dump badging" and passes the text
 * to Parse, which extracts the package, version, SDK levels and label. Validate compares the
 * resulting ApkInfo with the TV's comma-separated ABI list and API level, and throws an
 * IOException carrying an install-failure code on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using NAudio.Wave;

namespace Seltaro {
internal class ApkInfo {
    public string Package, Version, Label;
    /// <summary>
    /// These defaults of 1 remain when the aapt output has no sdkVersion line.
    /// </summary>
    public int Minimum = 1, Target = 1;
    public HashSet<string> Abis = new HashSet<string>();
}

internal static class ApkPreflight {
    public static ApkInfo Parse(string text) {
        // A package line carrying a split attribute marks a split APK, which is rejected outright.
        if (Regex.IsMatch(text, @"(?m)^package:[^\r\n]*\bsplit='")) throw new IOException("不支持分包 APK，请选择完整的单 APK 安装包。");
        var pk = Regex.Match(text, @"(?m)^package: name='([^']+)'[^\r\n]*versionName='([^']*)'");
        if (!pk.Success) throw new IOException("无法读取 APK 清单，请选择完整的单 APK 安装包。");
        var info = new ApkInfo { Package = Core.Package(pk.Groups[1].Value), Version = pk.Groups[2].Value };
        var min = Regex.Match(text, @"(?m)^sdkVersion:'(\d+)'");
        var tar = Regex.Match(text, @"(?m)^targetSdkVersion:'(\d+)'");
        // The check is case-sensitive, so targetSdkVersion lines don't trigger it. Only a
        // sdkVersion value that isn't all digits fails.
        if (text.Contains("sdkVersion:") && !min.Success) throw new IOException("不支持预览版 Android SDK 安装包");
        if (min.Success) info.Minimum = int.Parse(min.Groups[1].Value);
        // With no target line, Target copies Minimum, e.g. sdkVersion:'21' alone gives Target 21.
        info.Target = tar.Success ? int.Parse(tar.Groups[1].Value) : info.Minimum;
        var label = Regex.Match(text, @"(?m)^application-label:'([^']*)'");
        info.Label = label.Success ? label.Groups[1].Value : info.Package;
        return info;
    }
    public static async Task<ApkInfo> Read(string file, CancellationToken token) {
        if (!File.Exists(file) || !file.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)) throw new IOException("请选择 APK 文件");
        var abis = new HashSet<string>();
        using (var z = ZipFile.OpenRead(file)) {
            if (z.Entries.Count > 100000 || z.GetEntry("AndroidManifest.xml") == null) throw new IOException("不是完整 APK 安装包");
            foreach (var e in z.Entries) {
                // Only .so files directly under lib/<abi>/ count, e.g. lib/arm64-v8a/libx.so adds
                // "arm64-v8a".
                var m = Regex.Match(e.FullName, @"^lib/([^/]+)/[^/]+\.so$");
                if (m.Success) abis.Add(m.Groups[1].Value);
            }
        }
        string text = await Core.Execute(Core.Tool("aapt.exe"), new[] { "dump", "badging", file }, token, null, null, 30000);
        var info = Parse(text);
        info.Abis = abis;
        return info;
    }
    public static void Validate(ApkInfo info, string abis, int sdk) {
        // The ABI check is skipped when the APK has no native libraries or the TV list is blank.
        // One trimmed match is enough to pass.
        if (info.Abis.Count > 0 && !string.IsNullOrWhiteSpace(abis) && !abis.Split(',').Any(x => info.Abis.Contains(x.Trim()))) throw new IOException("INSTALL_FAILED_NO_MATCHING_ABIS\nAPK: " + string.Join(", ", info.Abis) + "\nTV: " + abis);
        if (info.Minimum > sdk) throw new IOException("INSTALL_FAILED_OLDER_SDK\nAPK min API: " + info.Minimum + "\nTV API: " + sdk);
        // For example, API 35 rejects target 23, while API 34 rejects target 22 but accepts 23.
        if ((sdk >= 35 && info.Target < 24) || (sdk == 34 && info.Target < 23)) throw new IOException("INSTALL_FAILED_DEPRECATED_SDK_VERSION\nAPK target API: " + info.Target + "\nTV API: " + sdk);
    }
}

}
