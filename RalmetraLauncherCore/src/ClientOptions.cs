/*
 * Keeps the client's graphics and sound options and moves them to and from a text file of
 * "[SECTION]" headers and "KEY = value;" lines. Read parses the file into a map keyed
 * "SECTION/KEY" and lays the values found over the defaults. Write normalizes a copy, rewrites
 * matching lines in place, adds missing keys to their section or to a new one, and replaces the
 * file through a temporary file only when the text changed. Volumes are percentages in memory but
 * fractions from 0 to 1 in the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralmetra.Launcher.Core
{
    /// <summary>Launcher copy of the client's user/SystemEnv.txt options.</summary>
    [DataContract]
    public sealed class ClientOptions
    {
        /// <summary>
        /// ApplyPreset fills the detail fields for Low, Medium and High; PresetCustom matches no
        /// case there, so under it the individual fields are kept as they are.
        /// </summary>
        public const int PresetLow = 0;
        public const int PresetMedium = 1;
        public const int PresetHigh = 2;
        public const int PresetCustom = 3;

        [DataMember(Name = "width", Order = 0)] public int Width { get; set; }
        [DataMember(Name = "height", Order = 1)] public int Height { get; set; }
        [DataMember(Name = "windowed", Order = 2)] public bool Windowed { get; set; }
        [DataMember(Name = "preset", Order = 3)] public int Preset { get; set; }
        [DataMember(Name = "terrainRange", Order = 4)] public int TerrainRange { get; set; }
        [DataMember(Name = "objectRange", Order = 5)] public int ObjectRange { get; set; }
        [DataMember(Name = "terrainShadow", Order = 6)] public bool TerrainShadow { get; set; }
        [DataMember(Name = "waterEffect", Order = 7)] public bool WaterEffect { get; set; }
        [DataMember(Name = "characterShadow", Order = 8)] public bool CharacterShadow { get; set; }
        [DataMember(Name = "magicEffect", Order = 9)] public int MagicEffect { get; set; }
        [DataMember(Name = "weatherEffect", Order = 10)] public int WeatherEffect { get; set; }
        [DataMember(Name = "textureLevel", Order = 11)] public int TextureLevel { get; set; }
        [DataMember(Name = "hdr", Order = 12)] public bool Hdr { get; set; }
        [DataMember(Name = "characterEdge", Order = 13)] public bool CharacterEdge { get; set; }
        [DataMember(Name = "showFps", Order = 14)] public bool ShowFps { get; set; }
        [DataMember(Name = "fps", Order = 15)] public int Fps { get; set; }
        [DataMember(Name = "antiAliasing", Order = 16)] public int AntiAliasing { get; set; }
        [DataMember(Name = "mainVolume", Order = 17)] public int MainVolume { get; set; }
        [DataMember(Name = "musicVolume", Order = 18)] public int MusicVolume { get; set; }
        [DataMember(Name = "effectVolume", Order = 19)] public int EffectVolume { get; set; }
        [DataMember(Name = "ambientVolume", Order = 20)] public int AmbientVolume { get; set; }

        /// <summary>
        /// The constructor runs the same Defaults method that is marked OnDeserializing. A
        /// serializer that honors that attribute therefore starts from the same values before
        /// filling the members it finds.
        /// </summary>
        public ClientOptions() { Defaults(default(StreamingContext)); }

        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            Width = 1280;
            Height = 1024;
            Windowed = false;
            Preset = PresetHigh;
            // Sets the ten detail fields to the High values, so the preset and the fields agree
            // from the start.
            ApplyPreset(PresetHigh);
            ShowFps = true;
            Fps = 60;
            AntiAliasing = 1;
            MainVolume = 100;
            MusicVolume = 50;
            EffectVolume = 100;
            AmbientVolume = 100;
        }

        /// <summary>
        /// Overwrites only the ten detail fields and never Preset itself; any value other than Low,
        /// Medium or High, PresetCustom included, changes nothing.
        /// </summary>
        public void ApplyPreset(int preset)
        {
            // The parameter order puts weather before texture, which differs from the property
            // order, so keep that in mind when editing the rows below.
            void Set(int terrain, int objects, bool terrainShadow, bool water, bool characterShadow, int magic, bool hdr, bool edge, int weather, int texture)
            {
                TerrainRange = terrain; ObjectRange = objects; TerrainShadow = terrainShadow;
                WaterEffect = water; CharacterShadow = characterShadow; MagicEffect = magic;
                Hdr = hdr; CharacterEdge = edge; WeatherEffect = weather; TextureLevel = texture;
            }
            switch (preset)
            {
                case PresetLow:
                    Set(0, 0, false, false, false, 1, false, false, 0, 0);
                    break;
                case PresetMedium:
                    Set(2, 2, true, false, true, 2, false, true, 0, 1);
                    break;
                case PresetHigh:
                    Set(3, 3, true, true, true, 3, true, true, 1, 2);
                    break;
            }
        }

        /// <summary>
        /// Mutates this instance and returns it, so callers that need the original must copy first,
        /// as Write does. Preset is clamped and applied before the detail fields are clamped, so
        /// preset values also pass through the limits. For example, Preset 7 becomes 3 (Custom) and
        /// the fields are kept, while Preset -2 becomes 0 (Low) and the fields are overwritten.
        /// </summary>
        public ClientOptions Normalized()
        {
            Width = Clamp(Width, 640, 7680);
            Height = Clamp(Height, 480, 4320);
            Preset = Clamp(Preset, PresetLow, PresetCustom);
            if (Preset != PresetCustom) ApplyPreset(Preset);
            TerrainRange = Clamp(TerrainRange, 0, 4);
            ObjectRange = Clamp(ObjectRange, 0, 4);
            MagicEffect = Clamp(MagicEffect, 0, 3);
            WeatherEffect = Clamp(WeatherEffect, 0, 1);
            TextureLevel = Clamp(TextureLevel, 0, 2);
            // Zero or less stays 0; any other value is held to 30..240, so 10 becomes 30 and 500
            // becomes 240.
            Fps = Fps <= 0 ? 0 : Clamp(Fps, 30, 240);
            AntiAliasing = Clamp(AntiAliasing, 1, 6);
            MainVolume = Clamp(MainVolume, 0, 100);
            MusicVolume = Clamp(MusicVolume, 0, 100);
            EffectVolume = Clamp(EffectVolume, 0, 100);
            AmbientVolume = Clamp(AmbientVolume, 0, 100);
            return this;
        }

        /// <summary>
        /// Assumes min is not greater than max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }

    public static class ClientOptionsFile
    {
        public const string RelativePath = "user/SystemEnv.txt";
        private const string Graphic = "GRAPHIC";
        private const string Sound = "SOUND";
        /// <summary>
        /// Matches a header alone on its line; only letters, digits and underscores are accepted in
        /// the name.
        /// </summary>
        private static readonly Regex SectionLine = new Regex(@"^\s*\[([A-Za-z0-9_]+)\]\s*$");
        /// <summary>
        /// The groups are indentation, key, the "=" with its spacing, the value (no ';', and lazy
        /// so trailing spaces fall into the last group) and the ';' with the rest of the line. "
        /// FPS = 60; x" splits into "  ", "FPS", " = ", "60", "; x". A line without ';' does not
        /// match, so it is neither read nor rewritten.
        /// </summary>
        private static readonly Regex ValueLine = new Regex(@"^(\s*)([A-Za-z0-9_]+)(\s*=\s*)([^;]*?)(\s*;.*)$");

        public static string PathIn(string gameDirectory)
        {
            return GamePaths.Resolve(gameDirectory, RelativePath);
        }

        /// <summary>
        /// A missing file yields the defaults. Any exception is swallowed and the object is
        /// returned with whatever fields were set before the failure.
        /// </summary>
        public static ClientOptions Read(string gameDirectory)
        {
            var options = new ClientOptions();
            try
            {
                string path = PathIn(gameDirectory);
                if (!File.Exists(path)) return options;
                var values = Parse(File.ReadAllLines(path, Encoding.UTF8));
                options.Width = Int(values, Graphic, "VIDEO_WIDTH", options.Width);
                options.Height = Int(values, Graphic, "VIDEO_HEIGHT", options.Height);
                options.Windowed = Bool(values, Graphic, "WINDOW_MODE", options.Windowed);
                options.Preset = Int(values, Graphic, "PRESET", options.Preset);
                options.TerrainRange = Int(values, Graphic, "TERRAIN_RANGE", options.TerrainRange);
                options.ObjectRange = Int(values, Graphic, "OBJECT_RANGE", options.ObjectRange);
                options.TerrainShadow = Bool(values, Graphic, "TERRAIN_SHADOW", options.TerrainShadow);
                options.WaterEffect = Bool(values, Graphic, "WATER_EFFECT", options.WaterEffect);
                options.CharacterShadow = Bool(values, Graphic, "CHARACTER_SHADOW", options.CharacterShadow);
                options.MagicEffect = Int(values, Graphic, "MAGIC_EFFECT", options.MagicEffect);
                options.WeatherEffect = Int(values, Graphic, "WEATHER_EFFECT", options.WeatherEffect);
                options.TextureLevel = Int(values, Graphic, "TEXTURE_LEVEL", options.TextureLevel);
                options.Hdr = Bool(values, Graphic, "HDR_SHADER", options.Hdr);
                options.CharacterEdge = Bool(values, Graphic, "CHARACTER_EDGE", options.CharacterEdge);
                options.ShowFps = Bool(values, Graphic, "SHOW_FPS", options.ShowFps);
                options.Fps = Int(values, Graphic, "FPS", options.Fps);
                options.AntiAliasing = Int(values, Graphic, "SSAA", options.AntiAliasing);
                options.MainVolume = Volume(values, "MAIN_VOLUME", options.MainVolume);
                options.MusicVolume = Volume(values, "BACK_VOLUME", options.MusicVolume);
                options.EffectVolume = Volume(values, "EFFECT_VOLUME", options.EffectVolume);
                options.AmbientVolume = Volume(values, "ENV_VOLUME", options.AmbientVolume);
                // Unlike Normalized, an out-of-range preset becomes Custom instead of being
                // clamped, so the detail values read from the file are kept. No other field is
                // range-checked here.
                options.Preset = options.Preset < ClientOptions.PresetLow ||
                                 options.Preset > ClientOptions.PresetCustom ? ClientOptions.PresetCustom : options.Preset;
            }
            catch (Exception) { }
            return options;
        }

        public static bool Write(string gameDirectory, ClientOptions options)
        {
            // Works on a copy, so Normalized does not change the caller's object.
            options = Clone(options).Normalized();
            var updates = new System.Collections.Generic.List<(string Section, string Key, string Value)>
            {
                (Graphic, "VIDEO_WIDTH", Text(options.Width)), (Graphic, "VIDEO_HEIGHT", Text(options.Height)),
                (Graphic, "WINDOW_MODE", Text(options.Windowed)), (Graphic, "PRESET", Text(options.Preset)),
                (Graphic, "TERRAIN_RANGE", Text(options.TerrainRange)), (Graphic, "OBJECT_RANGE", Text(options.ObjectRange)),
                (Graphic, "TERRAIN_SHADOW", Text(options.TerrainShadow)), (Graphic, "WATER_EFFECT", Text(options.WaterEffect)),
                (Graphic, "CHARACTER_SHADOW", Text(options.CharacterShadow)), (Graphic, "MAGIC_EFFECT", Text(options.MagicEffect)),
                (Graphic, "WEATHER_EFFECT", Text(options.WeatherEffect)), (Graphic, "TEXTURE_LEVEL", Text(options.TextureLevel)),
                (Graphic, "HDR_SHADER", Text(options.Hdr)), (Graphic, "CHARACTER_EDGE", Text(options.CharacterEdge)),
                (Graphic, "SHOW_FPS", Text(options.ShowFps)), (Graphic, "FPS", Text(options.Fps)), (Graphic, "SSAA", Text(options.AntiAliasing)),
                (Sound, "MAIN_VOLUME", VolumeText(options.MainVolume)), (Sound, "BACK_VOLUME", VolumeText(options.MusicVolume)),
                (Sound, "EFFECT_VOLUME", VolumeText(options.EffectVolume)), (Sound, "ENV_VOLUME", VolumeText(options.AmbientVolume))
            };
            string path = PathIn(gameDirectory);
            string content = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
            // If any CRLF appears, the whole output uses CRLF; otherwise, an empty file included,
            // it uses LF.
            string lineEnding = content.Contains("\r\n") ? "\r\n" : "\n";
            var lines = content.Length == 0 ? new System.Collections.Generic.List<string>() : content.Replace("\r\n", "\n").Split('\n').ToList();
            // Drops the empty element left by a trailing newline. Joining and adding one ending
            // then reproduces unchanged text exactly, which the comparison further down relies on.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            // Holds the "SECTION/KEY" pairs already rewritten in place, so they are not added
            // again.
            var done = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            string section = null;
            // Maps each section to the index of its last line seen, which is where its missing
            // keys are inserted. If a section name repeats, the later block wins.
            var sectionLines = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < lines.Count; i++)
            {
                var header = SectionLine.Match(lines[i]);
                if (header.Success)
                {
                    section = header.Groups[1].Value;
                    sectionLines[section] = i;
                    continue;
                }
                // Lines before the first header are kept but never updated.
                if (section == null) continue;
                // Recorded before matching, so blank or comment lines inside a section count as
                // its end.
                sectionLines[section] = i;
                var value = ValueLine.Match(lines[i]);
                if (!value.Success) continue;
                string key = value.Groups[2].Value;
                // With no match, FirstOrDefault returns the default tuple, whose Key is null.
                // Matching is case-sensitive, and if a key appears twice in a section, both lines
                // are rewritten.
                var update = updates.FirstOrDefault(entry => entry.Section == section && entry.Key == key);
                if (update.Key == null) continue;
                done.Add(section + "/" + key);
                // Only the value changes: "  FPS = 60 ; x" with 144 becomes "  FPS = 144 ; x".
                lines[i] = value.Groups[1].Value + key + value.Groups[3].Value + update.Value + value.Groups[5].Value;
            }

            // Groups the unwritten entries by section, GRAPHIC before SOUND, as in the list.
            foreach (var group in updates.Where(entry => !done.Contains(entry.Section + "/" + entry.Key)).GroupBy(entry => entry.Section))
            {
                var addition = group.Select(entry => entry.Key + " = " + entry.Value + ";").ToList();
                if (sectionLines.TryGetValue(group.Key, out int index))
                {
                    // After inserting, the recorded ends of sections further down are shifted by
                    // the count, so a later group still lands in the right place.
                    lines.InsertRange(index + 1, addition);
                    foreach (string key in sectionLines.Keys.ToList())
                        if (sectionLines[key] > index) sectionLines[key] += addition.Count;
                    // The section's own end is not shifted by the loop above, so it is moved to
                    // its last added line here.
                    sectionLines[group.Key] = index + addition.Count;
                }
                else
                {
                    // A section absent from the file is appended at the end with its header and
                    // all its entries.
                    lines.Add("[" + group.Key + "]");
                    lines.AddRange(addition);
                    sectionLines[group.Key] = lines.Count - 1;
                }
            }

            string next = string.Join(lineEnding, lines) + lineEnding;
            // Identical text means nothing is written and false is returned, as on a second Write
            // with the same options.
            if (next == content) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits beside the target, so Replace or Move stays within one
            // volume.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, next, new UTF8Encoding(false));
                // Exceptions from writing or replacing reach the caller; the finally block only
                // removes a leftover temporary file and ignores any error in doing so.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { } }
            return true;
        }

        /// <summary>
        /// Copies through a JSON round trip.
        /// </summary>
        private static ClientOptions Clone(ClientOptions options) { return Json.Parse<ClientOptions>(Json.ToBytes(options, false)); }

        /// <summary>
        /// Later duplicates overwrite earlier ones, and lines before the first header are ignored.
        /// A byte-order mark is stripped from the start of each line, and values are trimmed.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Parse(System.Collections.Generic.IEnumerable<string> lines)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            string section = null;
            foreach (string record in lines)
            {
                string line = record.TrimStart('\uFEFF');
                var header = SectionLine.Match(line); if (header.Success) { section = header.Groups[1].Value; continue; }
                var value = ValueLine.Match(line); if (section != null && value.Success) values[section + "/" + value.Groups[2].Value] = value.Groups[4].Value.Trim();
            }
            return values;
        }

        private static int Int(System.Collections.Generic.Dictionary<string, string> values, string section, string key, int fallback)
        {
            if (!values.TryGetValue(section + "/" + key, out string raw)) return fallback;
            // Takes the leading integer, so "60fps" gives 60. A key that is present but not
            // numeric, or that overflows int, gives 0 rather than the fallback.
            var match = Regex.Match(raw, @"^\s*-?\d+");
            return match.Success && int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        private static bool Bool(System.Collections.Generic.Dictionary<string, string> values, string section, string key, bool fallback)
        {
            // Only the exact lowercase "true" counts as true; "TRUE" or "1" read as false.
            return values.TryGetValue(section + "/" + key, out string raw) ? raw == "true" : fallback;
        }

        private static int Volume(System.Collections.Generic.Dictionary<string, string> values, string key, int fallback)
        {
            if (!values.TryGetValue(Sound + "/" + key, out string raw)) return fallback;
            // The fraction is clamped to 0..1 and scaled: "0.5" gives 50 and "1.7" gives 100.
            // Math.Round rounds halves to even, so "0.125" gives 12. Text that is present but not
            // numeric gives 0.
            var match = Regex.Match(raw, @"^\s*-?\d*\.?\d+");
            return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? (int)Math.Round(Math.Max(0, Math.Min(1, value)) * 100) : 0;
        }

        private static string Text(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        private static string Text(bool value) { return value ? "true" : "false"; }
        /// <summary>
        /// Divides by 100 with up to two decimals: 50 gives "0.5", 100 gives "1" and 0 gives "0".
        /// Volume reads these back to the same percentage.
        /// </summary>
        private static string VolumeText(int percent) { return (percent / 100.0).ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
