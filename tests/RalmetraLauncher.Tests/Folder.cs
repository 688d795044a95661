/*
 * Gives each test its own uniquely named temporary folder. It has helpers to write, read and check
 * text files by a path relative to that folder, and it deletes the folder with everything in it on
 * Dispose.
 */
using System;
using System.IO;

namespace Ralmetra.Launcher.Tests
{
    /// <summary>A fresh folder under the system temp folder, removed afterwards.</summary>
    internal sealed class Folder : IDisposable
    {
        public Folder()
        {
            // A GUID in N format (32 hex digits) keeps parallel and repeated runs from sharing a
            // folder.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralmetra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string Write(string relative, string text)
        {
            var full = System.IO.Path.Combine(Path, relative);
            // Creates any missing parent folders, so nested paths such as dxvk/x64/d3d9.dll can be
            // written in one call. Returns the full path of the file.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        public string Read(string relative) { return File.ReadAllText(System.IO.Path.Combine(Path, relative)); }

        public bool Has(string relative) { return File.Exists(System.IO.Path.Combine(Path, relative)); }

        public void Dispose()
        {
            // Errors during deletion, such as a file still held open by a process, are ignored.
            try { Directory.Delete(Path, true); } catch (Exception) { }
        }
    }
}
