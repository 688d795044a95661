/*
 * Keeps SHA-256 hashes of game files in a JSON file under the launcher's work folder. Each hash is
 * keyed by the file's relative path and stamped with the size and last write time the file had
 * when it was hashed. Load reads the stored entries. Get returns a stored hash while both stamps
 * still match, and otherwise hashes the file again and replaces the entry. Nothing reaches disk
 * until Save writes every entry back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;

namespace Ralmetra.Launcher.Core
{
    /// <summary>
    /// Hashes of the game files, kept with the size and write time they had, so a file that did not
    /// change is not read again.
    /// </summary>
    public sealed class FileHashCache
    {
        /// <summary>
        /// One stored record. The write time is kept as UTC ticks, so it compares exactly as a
        /// whole number.
        /// </summary>
        [DataContract]
        private sealed class Entry
        {
            [DataMember(Name = "path", Order = 0)] public string Path { get; set; }
            [DataMember(Name = "size", Order = 1)] public long Size { get; set; }
            [DataMember(Name = "written", Order = 2)] public long Written { get; set; }
            [DataMember(Name = "sha256", Order = 3)] public string Sha256 { get; set; }
        }

        private readonly string file;
        /// <summary>
        /// Paths are matched without regard to case, so two spellings of one path share a single
        /// entry.
        /// </summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private FileHashCache(string file) { this.file = file; }

        /// <summary>A missing or unreadable cache starts empty.</summary>
        public static FileHashCache Load(string gameDirectory)
        {
            var cache = new FileHashCache(GamePaths.Work(gameDirectory, "hashes.json"));
            try
            {
                // An entry with a path already seen replaces the earlier one. Any failure while
                // reading, such as a missing file or bad JSON, is swallowed, and files are then
                // simply hashed again.
                foreach (var entry in Json.ReadFile<List<Entry>>(cache.file)) cache.entries[entry.Path] = entry;
            }
            catch (Exception) { }
            return cache;
        }

        public void Clear() { entries.Clear(); }

        public void Save() { Json.WriteFile(file, entries.Values.ToList()); }

        /// <summary>Null for a missing file.</summary>
        public string Get(string relative, string fullPath, Action<long> onRead, CancellationToken cancellation)
        {
            var info = new FileInfo(fullPath);
            if (!info.Exists) return null;
            // Example: a 1,048,576-byte file that was rewritten keeps its size but gets a new
            // write time, so the ticks differ and the file is hashed again.
            if (entries.TryGetValue(relative, out var entry) && entry.Size == info.Length && entry.Written == info.LastWriteTimeUtc.Ticks)
                return entry.Sha256;
            var hash = Sha256File(fullPath, onRead, cancellation);
            // The fresh hash replaces any stored entry for this path.
            Remember(relative, fullPath, hash);
            return hash;
        }

        /// <summary>
        /// Stores a hash computed elsewhere with the file's current size and write time, so a later
        /// Get reuses it. The file must exist, because FileInfo.Length throws otherwise.
        /// </summary>
        public void Remember(string relative, string fullPath, string sha256)
        {
            var info = new FileInfo(fullPath);
            entries[relative] = new Entry { Path = relative, Size = info.Length, Written = info.LastWriteTimeUtc.Ticks, Sha256 = sha256 };
        }

        /// <summary>Lowercase hex; progress gets the bytes of each read.</summary>
        public static string Sha256File(string path, Action<long> progress, CancellationToken cancellation)
        {
            // Reads in 80 KB blocks and feeds each block to the hash in turn. FileShare.Delete
            // lets other processes delete or rename the file while it is being read.
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked after each read, so at most one more block is read
                    // after a cancel.
                    cancellation.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    progress?.Invoke(read);
                }
                // An empty final block completes the hash. Each of its 32 bytes becomes two
                // lowercase hex digits, giving 64 characters.
                sha.TransformFinalBlock(buffer, 0, 0);
                return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
