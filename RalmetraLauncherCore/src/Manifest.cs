using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralmetra.Launcher.Core
{
    /// <summary>The signed list of a published version: every file with its size and content hash.</summary>
    [DataContract]
    public sealed class Manifest
    {
        [DataMember(Name = "format", Order = 0)] public int Format { get; set; }
        [DataMember(Name = "version", Order = 1)] public string Version { get; set; }
        [DataMember(Name = "createdAt", Order = 2)] public string CreatedAt { get; set; }
        [DataMember(Name = "notes", Order = 3, EmitDefaultValue = false)] public List<UpdateNote> Notes { get; set; }
        [DataMember(Name = "files", Order = 4)] public List<ManifestFile> Files { get; set; }

        /// <summary>
        /// Only a new manifest is format 1; a read one without "format" stays 0 and is refused.
        /// </summary>
        public Manifest() { Defaults(default(StreamingContext)); Format = 1; }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Version = CreatedAt = "";
            Files = new List<ManifestFile>();
        }

        /// <summary>"ab12…" gives "blobs/ab/ab12…": 256 folders keep each one small.</summary>
        public static string BlobPath(string sha256) { return "blobs/" + sha256.Substring(0, 2) + "/" + sha256; }
    }

    [DataContract]
    public sealed class ManifestFile
    {
        [DataMember(Name = "path", Order = 0)] public string Path { get; set; }
        [DataMember(Name = "size", Order = 1)] public long Size { get; set; }
        [DataMember(Name = "sha256", Order = 2)] public string Sha256 { get; set; }
        /// <summary>Null, or "ifMissing" for a file the player may change (settings, for example).</summary>
        [DataMember(Name = "mode", Order = 3, EmitDefaultValue = false)] public string Mode { get; set; }
        [DataMember(Name = "launcher", Order = 4)] public bool Launcher { get; set; }

        public bool OnlyIfMissing => Mode == "ifMissing";
    }

    [DataContract]
    public sealed class UpdateNote
    {
        [DataMember(Name = "version", Order = 0)] public string Version { get; set; }
        [DataMember(Name = "date", Order = 1)] public string Date { get; set; }
        [DataMember(Name = "text", Order = 2)] public string Text { get; set; }

        public UpdateNote() { Defaults(default(StreamingContext)); }

        [OnDeserializing]
        private void Defaults(StreamingContext context) { Version = Date = Text = ""; }
    }

    public enum UpdatePhase { Checking, Downloading, Applying, Done }

    /// <summary>Patterns over '/'-separated paths relative to the client folder.</summary>
    public sealed class PublishRules
    {
        public List<string> Include { get; set; } = new List<string>();
        public List<string> IfMissing { get; set; } = new List<string>();
        public List<string> Exclude { get; set; } = new List<string>();

        /// <summary>
        /// "*" stays inside one segment and "**" crosses them: "data/*.pak" takes "data/a.pak" but not
        /// "data/x/a.pak"; "**/*.dll" takes both "a.dll" and "x/y/a.dll". Case is ignored.
        /// </summary>
        public static Regex Glob(string pattern)
        {
            var text = new StringBuilder("^");
            for (var i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
                {
                    var slash = i + 2 < pattern.Length && pattern[i + 2] == '/';
                    text.Append(slash ? "(.*/)?" : ".*");
                    i += slash ? 2 : 1;
                }
                else if (pattern[i] == '*') text.Append("[^/]*");
                else if (pattern[i] == '?') text.Append("[^/]");
                else text.Append(Regex.Escape(pattern[i].ToString()));
            }
            return new Regex(text.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }

    public sealed class PublishResult
    {
        public Manifest Manifest { get; } = new Manifest();
        public int NewBlobs { get; set; }
        public long NewBytes { get; set; }
        public long TotalBytes { get; set; }
    }
}
