/*
 * Picks one of twelve UI languages and translates Chinese source strings into it. Language starts
 * from the system culture via Resolve, and the static constructor loads locales/<code>.json
 * catalogs from the application folder once. Translate returns text unchanged for Simplified
 * Chinese, otherwise uses exact or prefix-composed catalog entries, and for Traditional Chinese
 * falls back to Windows script conversion. Brand, font and RTL properties read Language on each
 * call, so changing it affects only later calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Seltaro
{
    internal static class Localizer
    {
        /// <summary>
        /// Codes and NativeNames are parallel arrays: index i of one names index i of the other.
        /// </summary>
        public static readonly string[] Codes = { "zh-CN", "zh-TW", "en", "pt-BR", "es", "id", "vi", "ru", "tr", "th", "ar", "hi" };

        public static readonly string[] NativeNames = { "简体中文", "繁體中文", "English", "Português (Brasil)", "Español", "Bahasa Indonesia", "Tiếng Việt", "Русский", "Türkçe", "ไทย", "العربية", "हिन्दी" };

        public static string Language = Resolve("system");
        public static bool IsRtl { get { return Language == "ar"; } }

        public static string Brand { get { return Language.StartsWith("zh-") ? "奈特助手 / SELTARO Assistant" : "SELTARO Assistant"; } }
        public static string BrandShort { get { return Language.StartsWith("zh-") ? "奈特助手" : "SELTARO"; } }

        public static string FontFamily
        {
            get
            {
                if (Language.StartsWith("zh-")) return "Microsoft YaHei UI";
                if (Language == "hi") return "Nirmala UI";
                if (Language == "th") return "Leelawadee UI";
                return "Segoe UI";
            }
        }

        public static string Resolve(string preference, System.Globalization.CultureInfo systemCulture = null)
        {
            // A supported code is kept as is; anything else, such as "system", falls through to
            // the culture.
            if (Array.IndexOf(Codes, preference) >= 0) return preference;
            var c = (systemCulture ?? System.Globalization.CultureInfo.CurrentUICulture).Name.ToLowerInvariant();
            if (c == "zh" || c.StartsWith("zh-"))
            {
                // Script tags win over regions: zh-Hant-MO is Traditional, zh-SG Simplified.
                var tags = c.Split('-');
                if (Array.IndexOf(tags, "hant") >= 0 || Array.IndexOf(tags, "cht") >= 0) return "zh-TW";
                if (Array.IndexOf(tags, "hans") >= 0 || Array.IndexOf(tags, "chs") >= 0) return "zh-CN";
                return Array.IndexOf(tags, "tw") >= 0 || Array.IndexOf(tags, "hk") >= 0 || Array.IndexOf(tags, "mo") >= 0 ? "zh-TW" : "zh-CN";
            }
            // Non-Chinese cultures match on their first subtag: "pt-pt" gives "pt-BR", and "fr-fr"
            // gives "en" because "fr" is not in Codes.
            var root = c.Split('-')[0];
            if (root == "pt") return "pt-BR";
            if (root == "in") return "id"; // Windows' legacy Indonesian code
            return Array.IndexOf(Codes, root) >= 0 ? root : "en";
        }

        static readonly Dictionary<string, Dictionary<string, string>> catalogs = new Dictionary<string, Dictionary<string, string>>();
        static Localizer()
        {
            foreach (var code in Codes)
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locales", code + ".json");
                // A missing file leaves no catalog for that code, so Translate falls back to
                // conversion or the original text; a malformed file throws inside the type
                // initializer.
                if (File.Exists(file)) catalogs[code] = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(file, Encoding.UTF8));
            }
        }

        public static string Translate(string text)
        {
            if (string.IsNullOrEmpty(text) || Language == "zh-CN") return text;
            Dictionary<string, string> catalog;
            if (catalogs.TryGetValue(Language, out catalog))
            {
                string translated;
                if (catalog.TryGetValue(text, out translated)) return translated;
                // Longer keys are tried first so the most specific prefix wins. A prefix only
                // counts at a boundary: the key ends in a full-width colon or space, or the rest
                // starts with a newline, " · " or a full-width colon. The rest is translated if it
                // is itself a key, otherwise kept verbatim; e.g. "状态：在线" becomes catalog["状态："]
                // plus catalog["在线"] or "在线".
                foreach (var key in catalog.Keys.OrderByDescending(s => s.Length))
                    if (text.StartsWith(key, StringComparison.Ordinal) && text.Length != key.Length)
                    {
                        var rest = text.Substring(key.Length);
                        if (key.EndsWith("：") || key.EndsWith(" ") || rest.StartsWith("\n") || rest.StartsWith(" · ") || rest.StartsWith("："))
                            return catalog[key] + (catalog.TryGetValue(rest, out translated) ? translated : rest);
                    }
            }
            if (Language == "zh-TW")
            {
                // Router and gateway terms, simplified or traditional, are rewritten to "路由器"
                // before script conversion.
                text = text.Replace("路由或网关设备", "路由器").Replace("路由或網關設備", "路由器").Replace("网关", "路由器").Replace("網關", "路由器");
                var output = new StringBuilder(text.Length * 2 + 8);
                // 0x04000000 is LCMAP_TRADITIONAL_CHINESE, and length -1 marks a null-terminated
                // source. The buffer is twice the text length plus 8, and a zero return keeps the
                // unconverted text.
                return LCMapStringEx("zh-TW", 0x04000000, text, -1, output, output.Capacity, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) > 0 ? output.ToString() : text;
            }
            return text;
        }
        public static string F(string format, params object[] args)
        {
            // The format string is translated before arguments are inserted, so catalog keys must
            // contain the same placeholders.
            return string.Format(Translate(format), args);
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int LCMapStringEx(string locale, uint flags, string source, int length, StringBuilder output, int capacity, IntPtr version, IntPtr reserved, IntPtr sort);

    }
}
