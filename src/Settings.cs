/*
 * Settings are kept in settings.json in Core.Root and written with JavaScriptSerializer. Load
 * gives a new instance with the defaults when that file is missing, and Save rewrites the whole
 * file from every public field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Seltaro
{
    /// <summary>
    /// The saved settings, kept as settings.json in Core.Root; a new instance holds the defaults.
    /// </summary>
    internal class Settings
    {
        public List<Device> Devices = new List<Device>();
        public string Language = "system";
        public string SaveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Seltaro");
        public string PendingMedia = "", PendingEndpoint = "";
        public string SpeedEndpoint = "https://speed.cloudflare.com";

        /// <summary>
        /// Inside this class the name File means this property, so the file calls below must spell
        /// out System.IO.File.
        /// </summary>
        static string File { get { return Path.Combine(Core.Root, "settings.json"); } }

        public static Settings Load()
        {
            // The serializer builds the object first and then sets only the members found in the
            // JSON, so a field missing from an older file keeps its default. Malformed JSON
            // throws.
            return System.IO.File.Exists(File) ? new JavaScriptSerializer().Deserialize<Settings>(System.IO.File.ReadAllText(File, Encoding.UTF8)) : new Settings();
        }

        public void Save()
        {
            System.IO.File.WriteAllText(File, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }

    internal class Device
    {
        public string Name = "", Address = "";
        /// <summary>
        /// A device with an empty Name shows as its bare Address.
        /// </summary>
        public override string ToString() { return Name.Length > 0 ? Name + " · " + Address : Address; }
    }
}
