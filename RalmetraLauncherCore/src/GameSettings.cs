/*
 * Keeps the launcher's own choices of graphics back end, language and architecture, plus a HUD
 * flag, in a JSON file under the game's work directory. Load falls back to a fresh default
 * instance when the file is missing or on any exception. Load and Save both pass through
 * Normalized, so unknown values become "auto".
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Ralmetra.Launcher.Core
{
    /// <summary>Launcher-owned settings, separate from the client's own options file.</summary>
    [DataContract]
    public sealed class GameSettings
    {
        [DataMember(Name = "graphics", Order = 0)] public string Graphics { get; set; } = "auto";
        [DataMember(Name = "language", Order = 1)] public string Language { get; set; } = "auto";
        [DataMember(Name = "architecture", Order = 2)] public string Architecture { get; set; } = "auto";
        [DataMember(Name = "dxvkHud", Order = 3)] public bool DxvkHud { get; set; }

        /// <summary>
        /// Runs before deserialization, so members missing from the JSON end up as "auto" or false.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Language = Architecture = "auto";
            Graphics = "auto";
            DxvkHud = false;
        }

        public static string PathIn(string gameDirectory) { return GamePaths.Work(gameDirectory, "settings.json"); }

        public static GameSettings Load(string gameDirectory)
        {
            try
            {
                string path = PathIn(gameDirectory);
                return File.Exists(path) ? Json.ReadFile<GameSettings>(path).Normalized() : new GameSettings();
            }
            catch (Exception) { return new GameSettings(); }
        }

        /// <summary>
        /// Normalizes this instance in place before writing; errors from writing are not caught
        /// here.
        /// </summary>
        public void Save(string gameDirectory) { Json.WriteFile(PathIn(gameDirectory), Normalized()); }

        /// <summary>
        /// Mutates and returns this. Comparisons are case-sensitive, so "Vulkan" becomes "auto". A
        /// blank language becomes "auto", and any other language is only trimmed.
        /// </summary>
        public GameSettings Normalized()
        {
            Graphics = Graphics == "vulkan" || Graphics == "directx" ? Graphics : "auto";
            Architecture = Architecture == "x64" || Architecture == "x32" ? Architecture : "auto";
            Language = string.IsNullOrWhiteSpace(Language) ? "auto" : Language.Trim();
            return this;
        }
    }
}
