using System.Collections.Generic;
using Ralmetra.Launcher.Core;
using System.Runtime.Serialization;

namespace Ralmetra.Launcher
{
    /// <summary>
    /// Snapshot sent to the UI. Type tags the message as "state", distinct from "config" and
    /// "notes". Order fixes member order in the output.
    /// </summary>
    [DataContract]
    internal sealed class LauncherState
    {
        [DataMember(Name = "canPlay", Order = 5)]
        public bool CanPlay { get; set; }

        [DataMember(Name = "canRepair", Order = 6)]
        public bool CanRepair { get; set; }

        [DataMember(Name = "canRetry", Order = 7)]
        public bool CanRetry { get; set; }

        [DataMember(Name = "type", Order = 0)]
        public string Type { get; set; } = "state";

        /// <summary>
        /// The controller sets checking, downloading, applying, restarting, ready, launching,
        /// playing and error. The version poll runs only in ready.
        /// </summary>
        [DataMember(Name = "phase", Order = 1)]
        public string Phase { get; set; } = "checking";

        [DataMember(Name = "title", Order = 2)]
        public string Title { get; set; } = "";

        [DataMember(Name = "detail", Order = 3)]
        public string Detail { get; set; } = "";

        /// <summary>
        /// -1 when no fraction is known, otherwise 0 to 1.
        /// </summary>
        [DataMember(Name = "progress", Order = 4)]
        public double Progress { get; set; } = -1.0;

        [DataMember(Name = "version", Order = 8)]
        public string Version { get; set; } = "";
    }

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

        /// <summary>
        /// Omitted from output when null, so a news item without a link has no url member.
        /// </summary>
        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string? Url { get; set; }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            // Url gets no default, so it stays null unless given.
            Text = (Date = (Title = ""));
        }
    }

    /// <summary>
    /// Sent apart from state whenever a fetched update list carries notes.
    /// </summary>
    [DataContract]
    internal sealed class NotesMessage
    {
        [DataMember(Name = "type", Order = 0)]
        public string Type { get; set; } = "notes";

        [DataMember(Name = "items", Order = 1)]
        public List<UpdateNote> Items { get; set; } = new List<UpdateNote>();
    }
}
