/*
 * Reads files of a publish output, either over HTTP or from a local folder, behind one interface;
 * the location's prefix decides which. Both sources stream through CopyAsync, which passes each
 * chunk's byte count to an optional progress callback and honours cancellation on every read and
 * write. Callers dispose the source when done, which frees the HTTP client.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmetra.Launcher.Core
{
    public static class UpdateSource
    {
        /// <summary>
        /// Only an http or https prefix selects HTTP; any other location is read as a folder.
        /// </summary>
        public static IUpdateSource Create(string location) =>
            location.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? (IUpdateSource)new HttpUpdateSource(location)
                : new FolderUpdateSource(location);

        /// <summary>Copies in 80 KB reads, reporting each read.</summary>
        internal static async Task CopyAsync(Stream from, Stream to, Action<long> progress, CancellationToken cancellation)
        {
            // Progress is reported after each write with the bytes just written, so adding up the
            // calls gives the total copied.
            var buffer = new byte[81920];
            int read;
            while ((read = await from.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                progress?.Invoke(read);
            }
        }
    }

    /// <summary>Where a publish output is read from; paths are '/'-separated and relative to it.</summary>
    public interface IUpdateSource : IDisposable
    {
        Task<byte[]> ReadAllAsync(string path, CancellationToken cancellation);
        Task CopyToAsync(string path, Stream destination, Action<long> progress, CancellationToken cancellation);
    }

    public sealed class HttpUpdateSource : IUpdateSource
    {
        private readonly System.Net.Http.HttpClient http;

        public HttpUpdateSource(string baseUrl)
        {
            // The trailing slash keeps the last segment of the base path when relative paths resolve.
            http = new System.Net.Http.HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        }

        public async Task<byte[]> ReadAllAsync(string path, CancellationToken cancellation)
        {
            // A non-success status throws before the body is read.
            using (var response = await http.GetAsync(path, cancellation).ConfigureAwait(false))
                return await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        public async Task CopyToAsync(string path, Stream destination, Action<long> progress, CancellationToken cancellation)
        {
            // ResponseHeadersRead completes once the headers arrive, so large files stream to the
            // destination rather than being buffered in memory first.
            using (var response = await http.GetAsync(path, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
            using (var stream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync().ConfigureAwait(false))
                await UpdateSource.CopyAsync(stream, destination, progress, cancellation).ConfigureAwait(false);
        }

        public void Dispose() { http.Dispose(); }
    }

    public sealed class FolderUpdateSource : IUpdateSource
    {
        private readonly string folder;

        public FolderUpdateSource(string folder) { this.folder = folder; }

        /// <summary>
        /// Turns the '/' separators into the platform's own, so the same relative paths work on
        /// every system.
        /// </summary>
        private string Full(string path) { return Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar)); }

        public async Task<byte[]> ReadAllAsync(string path, CancellationToken cancellation)
        {
            using (var memory = new MemoryStream())
            {
                // Reuses CopyToAsync without a progress callback.
                await CopyToAsync(path, memory, null, cancellation).ConfigureAwait(false);
                return memory.ToArray();
            }
        }

        public async Task CopyToAsync(string path, Stream destination, Action<long> progress, CancellationToken cancellation)
        {
            // Opened for asynchronous reads with an 80 KB buffer, which matches CopyAsync's chunk
            // size.
            using (var stream = new FileStream(Full(path), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                await UpdateSource.CopyAsync(stream, destination, progress, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Dispose() { }
    }
}
