/*
 * Maps launcher.json onto properties by their DataContract names. Defaults are set before
 * deserialization, so keys absent from the JSON keep them. Load prefers a launcher.json file in
 * the given directory and otherwise reads the copy embedded in the assembly.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;
using Ralmetra.Launcher.Core;

namespace Ralmetra.Launcher
{
    // Contrato de launcher.json. Publicar outro arquivo é deploy; publicar outro programa é rebuild.
    [DataContract]
    internal sealed class LauncherConfig
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "updateUrl")] public string UpdateUrl { get; set; }
        [DataMember(Name = "publicKey")] public string PublicKey { get; set; }
        [DataMember(Name = "apiUrl")] public string ApiUrl { get; set; }
        [DataMember(Name = "newsUrl")] public string NewsUrl { get; set; }
        [DataMember(Name = "gameExecutable")] public string GameExecutable { get; set; }
        [DataMember(Name = "gameExecutable32")] public string GameExecutable32 { get; set; }
        [DataMember(Name = "languagesFolder")] public string LanguagesFolder { get; set; }
        [DataMember(Name = "languages")] public List<LanguageOption> Languages { get; set; }
        [DataMember(Name = "dxvk")] public DxvkConfig Dxvk { get; set; }
        [DataMember(Name = "installFolder")] public string InstallFolder { get; set; }
        [DataMember(Name = "afterLaunch")] public string AfterLaunch { get; set; }
        [DataMember(Name = "links")] public Dictionary<string, string> Links { get; set; }
        [DataMember(Name = "news")] public List<NewsItem> News { get; set; }
        [DataMember(Name = "updateNotes")] public List<UpdateNote> UpdateNotes { get; set; }
        [DataMember(Name = "connection")] public ConnectionConfig Connection { get; set; }
        [DataMember(Name = "server")] public ServerConfig Server { get; set; }

        /// <summary>
        /// DataContract deserialization does not run constructors, so OnDeserializing supplies the
        /// defaults there; this constructor reuses them for instances created in code.
        /// </summary>
        public LauncherConfig() { Defaults(new System.Runtime.Serialization.StreamingContext()); }

        [System.Runtime.Serialization.OnDeserializing]
        private void Defaults(System.Runtime.Serialization.StreamingContext context)
        {
            Name = "DBO New Era";
            // Unset URLs and the key default to empty strings rather than null.
            UpdateUrl = PublicKey = ApiUrl = NewsUrl = "";
            GameExecutable = "Client.exe";
            // Relative paths like this are resolved against the game folder by GamePaths.Resolve.
            GameExecutable32 = "x32/Client.exe";
            LanguagesFolder = "languages";
            Languages = new List<LanguageOption>();
            Dxvk = new DxvkConfig();
            InstallFolder = @"C:\DboNewEra";
            AfterLaunch = "minimize";
            Links = new Dictionary<string, string>();
            News = new List<NewsItem>();
            UpdateNotes = new List<UpdateNote>();
            Connection = new ConnectionConfig();
            Server = new ServerConfig();
        }

        public static LauncherConfig Load(string directory)
        {
            var external = Path.Combine(directory, "launcher.json");
            // An external file replaces the embedded one entirely; the two are not merged.
            if (File.Exists(external)) return Json.ReadFile<LauncherConfig>(external);
            // The embedded resource must be named exactly "launcher.json"; if it is missing,
            // FileNotFoundException is thrown.
            using (var stream = typeof(LauncherConfig).Assembly.GetManifestResourceStream("launcher.json") ??
                                throw new FileNotFoundException("launcher.json não está dentro do launcher."))
            using (var memory = new MemoryStream())
            {
                // The stream is copied into memory because Json.Parse takes a byte array.
                stream.CopyTo(memory);
                return Json.Parse<LauncherConfig>(memory.ToArray());
            }
        }
    }
}
