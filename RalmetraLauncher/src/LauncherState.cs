/*
 * Messages sent to the launcher UI, each tagged by a Type member that is written first: "state",
 * "config", "notes" or "settings". Order attributes fix the member order in the output regardless
 * of declaration order. LauncherState is rebuilt by the controller on every change. NotesMessage
 * is sent when a fetched manifest carries notes, and SettingsMessage answers a settings request or
 * save.
 */
using System.Collections.Generic;
using Ralmetra.Launcher.Core;
using System.Runtime.Serialization;

namespace Ralmetra.Launcher
{
    [DataContract]
    internal sealed class LauncherState
    {
        /// <summary>
        /// The Order values 5 to 7 place the three flags after progress in the output, although
        /// they are declared first.
        /// </summary>
        [DataMember(Name = "canPlay", Order = 5)]
        public bool CanPlay { get; set; }

        [DataMember(Name = "canRepair", Order = 6)]
        public bool CanRepair { get; set; }

        [DataMember(Name = "canRetry", Order = 7)]
        public bool CanRetry { get; set; }

        [DataMember(Name = "type", Order = 0)]
        public string Type { get; set; } = "state";

        /// <summary>
        /// Defaults to "checking" with CanPlay false, so a newly built state allows no play until
        /// the controller publishes ready.
        /// </summary>
        [DataMember(Name = "phase", Order = 1)]
        public string Phase { get; set; } = "checking";

        [DataMember(Name = "title", Order = 2)]
        public string Title { get; set; } = "";

        [DataMember(Name = "detail", Order = 3)]
        public string Detail { get; set; } = "";

        /// <summary>
        /// Ranges from 0 to 1 when a total is known; -1 tells the UI to show indeterminate
        /// progress.
        /// </summary>
        [DataMember(Name = "progress", Order = 4)]
        public double Progress { get; set; } = -1.0;

        /// <summary>
        /// The version from the last fetched manifest; empty before any fetch.
        /// </summary>
        [DataMember(Name = "version", Order = 8)]
        public string Version { get; set; } = "";
    }

    /// <summary>
    /// Configuration message for the UI: display name, launcher version, links, news and update
    /// notes, with all lists starting empty rather than null.
    /// </summary>
    [DataContract]
    internal sealed class UiConfig
    {
        [DataMember(Name = "type", Order = 0)]
        public string Type { get; set; } = "config";

        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; } = "";

        [DataMember(Name = "launcherVersion", Order = 2)]
        public string LauncherVersion { get; set; } = "";

        [DataMember(Name = "links", Order = 3)]
        public List<string> Links { get; set; } = new List<string>();

        [DataMember(Name = "news", Order = 4)]
        public List<NewsItem> News { get; set; } = new List<NewsItem>();

        [DataMember(Name = "notes", Order = 5)]
        public List<UpdateNote> Notes { get; set; } = new List<UpdateNote>();
    }

    /// <summary>
    /// Title, date and text default to empty strings, also on deserialization; Url stays null when
    /// absent and is then left out of the output.
    /// </summary>
    [DataContract]
    internal sealed class NewsItem
    {
        public NewsItem()
        {
            Defaults(default);
        }

        [DataMember(Name = "title")]
        public string? Title { get; set; }

        [DataMember(Name = "date")]
        public string? Date { get; set; }

        [DataMember(Name = "text")]
        public string? Text { get; set; }

        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string? Url { get; set; }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Text = Date = Title = "";
        }
    }

    [DataContract]
    internal sealed class NotesMessage
    {
        [DataMember(Name = "type", Order = 0)]
        public string Type { get; set; } = "notes";

        [DataMember(Name = "items", Order = 1)]
        public List<UpdateNote> Items { get; set; } = new List<UpdateNote>();
    }

    /// <summary>
    /// The settings screen: what the player chose, what takes effect on this machine, and the
    /// client's own options. Message and Error answer a save.
    /// </summary>
    [DataContract]
    internal sealed class SettingsMessage
    {
        [DataMember(Name = "type", Order = 0)] public string Type { get; set; } = "settings";
        [DataMember(Name = "graphics", Order = 1)] public string Graphics { get; set; } = "";
        [DataMember(Name = "language", Order = 2)] public string Language { get; set; } = "";
        [DataMember(Name = "architecture", Order = 3)] public string Architecture { get; set; } = "";
        [DataMember(Name = "dxvkHud", Order = 4)] public bool DxvkHud { get; set; }
        [DataMember(Name = "effectiveGraphics", Order = 5)] public string EffectiveGraphics { get; set; } = "";
        [DataMember(Name = "effectiveLanguage", Order = 6)] public string EffectiveLanguage { get; set; } = "";
        [DataMember(Name = "effectiveArchitecture", Order = 7)] public string EffectiveArchitecture { get; set; } = "";
        /// <summary>Null until the Vulkan probe has finished.</summary>
        [DataMember(Name = "vulkan", Order = 8)] public VulkanInfo Vulkan { get; set; }
        [DataMember(Name = "dxvkVersion", Order = 9)] public string DxvkVersion { get; set; } = "";
        [DataMember(Name = "languages", Order = 10)] public List<LanguageOption> Languages { get; set; } = new List<LanguageOption>();
        [DataMember(Name = "os64", Order = 11)] public bool Os64 { get; set; }
        [DataMember(Name = "hasX64", Order = 12)] public bool HasX64 { get; set; }
        [DataMember(Name = "hasX32", Order = 13)] public bool HasX32 { get; set; }
        [DataMember(Name = "dxvkX64", Order = 14)] public bool DxvkX64 { get; set; }
        [DataMember(Name = "dxvkX32", Order = 15)] public bool DxvkX32 { get; set; }
        /// <summary>True while games of this folder are open, so saved settings wait for them.</summary>
        [DataMember(Name = "pending", Order = 16)] public bool Pending { get; set; }
        [DataMember(Name = "options", Order = 17)] public ClientOptions Options { get; set; }
        [DataMember(Name = "resolutions", Order = 18)] public List<Resolution> Resolutions { get; set; } = new List<Resolution>();
        [DataMember(Name = "desktop", Order = 19)] public Resolution Desktop { get; set; }
        /// <summary>
        /// Left out of the output while null, so only answers to a save carry a message; Error is
        /// always written.
        /// </summary>
        [DataMember(Name = "message", Order = 20, EmitDefaultValue = false)] public string Message { get; set; }
        [DataMember(Name = "error", Order = 21)] public bool Error { get; set; }
    }
}
