/*
 * Publishes a game build and applies it on players' machines. Publisher filters the client and
 * launcher folders through glob rules and hashes every kept file. It copies new content into a
 * hash-addressed blob store, then writes a signed manifest listing every path. On the player side,
 * UpdateEngine is used in order: FetchManifestAsync checks the signature and entries, Plan hashes
 * local files against the manifest, and ApplyAsync downloads the differing blobs in parallel into
 * a work folder. ApplyAsync then swaps them in with rollback, recording old copies it could not
 * delete for CleanupLeftovers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace Ralmetra.Launcher.Core
{
    public static class Publisher
    {
        public static PublishResult Publish(string clientDirectory, PublishRules rules, string launcherDirectory,
            string output, SigningKey key, string version, Action<string> log, CancellationToken cancellation = default,
            List<UpdateNote> notes = null)
        {
            // Rules are checked with exclude first, then ifMissing, then include, so exclude wins
            // over both; a client file matching none of the three is left out of the manifest.
            var include = rules.Include.Select(PublishRules.Glob).ToList();
            var ifMissing = rules.IfMissing.Select(PublishRules.Glob).ToList();
            var exclude = rules.Exclude.Select(PublishRules.Glob).ToList();

            // caminho na instalação => (source absoluto, modo de aplicação, arquivo do launcher)
            var files = new SortedDictionary<string, (string Source, string Mode, bool Launcher)>(StringComparer.OrdinalIgnoreCase);
            // A pasta de trabalho do launcher dentro de uma instalação do jogo não é arquivo do jogo: fica de fora.
            foreach (var path in Directory.EnumerateFiles(clientDirectory, "*", SearchOption.AllDirectories))
            {
                var relative = Relative(clientDirectory, path);
                // The slash after the folder name limits the skip to files inside that folder, not
                // a top-level file that merely starts with the same name.
                if (relative.StartsWith(GamePaths.WorkFolder + "/", StringComparison.OrdinalIgnoreCase)) continue;
                if (exclude.Any(rule => rule.IsMatch(relative))) continue;
                if (ifMissing.Any(rule => rule.IsMatch(relative))) files[relative] = (path, "ifMissing", false);
                else if (include.Any(rule => rule.IsMatch(relative))) files[relative] = (path, null, false);
            }
            if (launcherDirectory != null)
                foreach (var path in Directory.EnumerateFiles(launcherDirectory, "*", SearchOption.AllDirectories))
                {
                    var relative = Relative(launcherDirectory, path);
                    // Debug symbols and documentation files are dropped from the launcher folder
                    // only; client files with these extensions still go through the rules.
                    if (relative.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)
                        || relative.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                    // The dictionary ignores case, so a launcher file whose path differs from a
                    // game file only in letter case also collides here.
                    if (files.ContainsKey(relative)) throw new InvalidOperationException(
                        "Arquivo do launcher com o mesmo nome de um arquivo do jogo: " + relative);
                    files[relative] = (path, null, true);
                }
            if (files.Count == 0) throw new InvalidOperationException("Nenhum arquivo do cliente casou com as regras de publicação.");

            var result = new PublishResult();
            result.Manifest.Version = version;
            result.Manifest.CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // Only the first ten notes are kept in the manifest.
            if (notes != null && notes.Count > 0)
                result.Manifest.Notes = notes.Take(10).ToList();
            // SortedDictionary yields paths in ordinal case-insensitive order, so the manifest's
            // file list comes out in the same order for the same input.
            foreach (var entry in files)
            {
                cancellation.ThrowIfCancellationRequested();
                // The resolved path is discarded; the call matters only for the exception it
                // throws on a path it refuses, the same check FetchManifestAsync makes on the
                // player side.
                GamePaths.Resolve(clientDirectory, entry.Key);
                var hash = FileHashCache.Sha256File(entry.Value.Source, null, cancellation);
                var size = new FileInfo(entry.Value.Source).Length;
                // Blobs are named by content hash, so identical content from several paths or
                // earlier publishes lands on one blob and is copied once.
                var blob = Path.Combine(output, Manifest.BlobPath(hash).Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(blob))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(blob));
                    // Copying to ".tmp" and then moving means an interrupted copy never leaves a
                    // partial file under the final name, which the File.Exists check above would
                    // later take as complete.
                    File.Copy(entry.Value.Source, blob + ".tmp", true);
                    File.Move(blob + ".tmp", blob);
                    result.NewBlobs++;
                    result.NewBytes += size;
                    log?.Invoke("novo: " + entry.Key);
                }
                // TotalBytes counts every listed file, including repeated content and blobs that
                // already existed, unlike NewBytes.
                result.TotalBytes += size;
                result.Manifest.Files.Add(new ManifestFile
                {
                    Path = entry.Key, Size = size, Sha256 = hash, Mode = entry.Value.Mode, Launcher = entry.Value.Launcher
                });
            }

            var bytes = Json.ToBytes(result.Manifest, true);
            var signature = ManifestSignature.Sign(bytes, key);
            // The fresh signature is checked against the key's public half before anything is
            // written, so a mismatched key fails the publish instead of producing a manifest
            // clients would reject.
            if (!ManifestSignature.Verify(bytes, signature, key.PublicKey))
                throw new InvalidOperationException("A assinatura gerada não confere com a chave.");
            // The manifest goes out only after all blobs are in place, and the bytes written are
            // exactly the bytes that were signed.
            File.WriteAllBytes(Path.Combine(output, "manifest.json"), bytes);
            File.WriteAllText(Path.Combine(output, "manifest.json.sig"), Convert.ToBase64String(signature));
            return result;
        }

        /// <summary>
        /// Assumes full lies under root. Example: root "C:\game\" trims to "C:\game" (7 chars);
        /// skipping 8 chars of "C:\game\data\a.pak" gives "data\a.pak", returned as "data/a.pak".
        /// </summary>
        private static string Relative(string root, string full) =>
            Path.GetFullPath(full).Substring(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length + 1)
                .Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>Falha da atualização, com texto pronto para o jogador.</summary>
    public sealed class UpdateException : Exception
    {
        public UpdateException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// One instance is reused and reported repeatedly, so a receiver holding it sees later changes;
    /// Done and Total are bytes.
    /// </summary>
    public sealed class UpdateProgress
    {
        public UpdatePhase Phase { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }
        public string File { get; set; }
        public int FileIndex { get; set; }
        public int FileCount { get; set; }
    }

    public sealed class UpdatePlan
    {
        public UpdatePlan(Manifest manifest, IReadOnlyList<ManifestFile> files)
        {
            Manifest = manifest;
            Files = files;
        }

        public Manifest Manifest { get; }
        /// <summary>Arquivos que precisam ser baixados ou corrigidos.</summary>
        public IReadOnlyList<ManifestFile> Files { get; }

        /// <summary>
        /// Each distinct hash is counted once: two 10 MB files with the same hash plus one 5 MB
        /// file give 15 MB.
        /// </summary>
        public long DownloadBytes => Files.GroupBy(file => file.Sha256, StringComparer.Ordinal)
            .Sum(group => group.First().Size);

        public bool UpToDate => Files.Count == 0;

        /// <summary>
        /// Uma atualização em que o próprio launcher está dentro dos arquivos não pode ser aplicada pelo
        /// processo que está usando esses arquivos.
        /// </summary>
        public bool TouchesLauncher => Files.Any(file => file.Launcher);
    }

    public sealed class UpdateEngine
    {
        /// <summary>
        /// Caps how many blobs ApplyAsync downloads at once through a semaphore.
        /// </summary>
        public const int ParallelDownloads = 4;

        private readonly string gameDirectory;
        private readonly IUpdateSource source;
        private readonly string publicKey;

        public UpdateEngine(string gameDirectory, IUpdateSource source, string publicKey)
        {
            this.gameDirectory = Path.GetFullPath(gameDirectory);
            this.source = source;
            this.publicKey = publicKey;
        }

        public async System.Threading.Tasks.Task<Manifest> FetchManifestAsync(CancellationToken cancellation = default)
        {
            byte[] data;
            byte[] signature;
            try
            {
                data = await source.ReadAllAsync(ManifestName, cancellation).ConfigureAwait(false);
                // The signature file holds Base64 text; Trim drops surrounding whitespace such as
                // a trailing newline.
                signature = Convert.FromBase64String(
                    System.Text.Encoding.ASCII.GetString(await source.ReadAllAsync("manifest.json.sig", cancellation).ConfigureAwait(false)).Trim());
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new UpdateException("Não foi possível falar com o servidor de atualização. Confira a internet e tente de novo.", exception);
            }
            // The signature is checked on the raw bytes before parsing, so unsigned content never
            // reaches the JSON parser.
            if (!ManifestSignature.Verify(data, signature, publicKey))
                throw new UpdateException(
                    "A lista de arquivos do servidor não tem uma assinatura válida. Por segurança nada foi baixado.");
            var manifest = Json.Parse<Manifest>(data);
            // Only format 1 is accepted; any other value, older or newer, is reported as an
            // outdated launcher.
            if (manifest.Format != 1)
                throw new UpdateException("Este launcher é antigo demais para a atualização publicada. Baixe o launcher de novo no site.");
            foreach (var file in manifest.Files)
            {
                // Um manifesto assinado, porém malfeito (caminho fora do jogo, tamanho negativo, hash que não
                // é hexadecimal minúsculo): falhar já na busca deixa o diagnóstico claro.
                GamePaths.Resolve(gameDirectory, file.Path);
                // The hash must be exactly 64 lowercase hex characters; it is later used as a
                // plain file name in the download folder and compared as a string against local
                // hashes.
                if (file.Size < 0 || file.Sha256.Length != 64 || file.Sha256.Any(c => !Uri.IsHexDigit(c) || char.IsUpper(c)))
                    throw new UpdateException("A lista de arquivos do servidor está inválida (" + file.Path + ").");
            }
            return manifest;
        }

        /// <summary>Calcula o que difere. O cache de hashes evita reler o que já foi conferido.</summary>
        public UpdatePlan Plan(Manifest manifest, bool repair, IProgress<UpdateProgress> progress, CancellationToken cancellation = default)
        {
            var cache = FileHashCache.Load(gameDirectory);
            // Repair empties the cache so every file is read and hashed again instead of trusting
            // remembered hashes.
            if (repair) cache.Clear();
            var report = new UpdateProgress
            {
                Phase = UpdatePhase.Checking,
                Total = manifest.Files.Sum(file => file.Size),
                FileCount = manifest.Files.Count
            };
            var wrong = new List<ManifestFile>();
            foreach (var file in manifest.Files)
            {
                report.FileIndex++;
                report.File = file.Path;
                progress?.Report(report);
                var path = GamePaths.Resolve(gameDirectory, file.Path);
                var before = report.Done;
                string actual;
                // Files marked only-if-missing are never hashed: if the file exists it counts as
                // correct, otherwise it is planned for download.
                if (!file.OnlyIfMissing)
                    actual = cache.Get(file.Path, path, read => report.Done += read, cancellation);
                else
                    actual = File.Exists(path) ? file.Sha256 : null;
                // Done is reset to its value before this file plus the declared size, so the bar
                // advances by exactly one file whether the cache read zero bytes or a file of
                // another length.
                report.Done = before + file.Size;
                if (actual != file.Sha256) wrong.Add(file);
            }
            // Saving keeps the hashes just computed so the next Plan can skip rereading unchanged
            // files.
            cache.Save();
            report.Phase = UpdatePhase.Done;
            progress?.Report(report);
            return new UpdatePlan(manifest, wrong);
        }

        /// <summary>
        /// Baixa em paralelo e depois troca os arquivos. Nada é baixado direto na pasta do jogo:
        /// um download que falha deixa os arquivos de antes.
        /// </summary>
        public async System.Threading.Tasks.Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress> progress,
            CancellationToken cancellation = default)
        {
            if (plan.UpToDate) return;

            // Downloads go inside the launcher's work folder, which Publisher never lists as game
            // content.
            var downloads = GamePaths.Work(gameDirectory, "download");
            Directory.CreateDirectory(downloads);
            // Arquivos iguais (um bloco do jogo repetido, por exemplo) são baixados uma vez só.
            var unique = plan.Files.GroupBy(file => file.Sha256, StringComparer.Ordinal).Select(group => group.First()).ToList();
            var driveInfo = new DriveInfo(Path.GetPathRoot(gameDirectory));
            // Example: A and B share hash h1 at 100 bytes each, C has h2 at 50 bytes already
            // downloaded. Unique missing blobs give 100; all files 250 minus DownloadBytes 150
            // adds 100 for the extra copy of h1; needed is 200.
            var needed = unique.Where(file => !File.Exists(Path.Combine(downloads, file.Sha256))).Sum(file => file.Size)
                         + plan.Files.Sum(file => file.Size) - plan.DownloadBytes;
            // 200L << 20 is a 200 MiB margin; when the drive reports not ready the space check is
            // skipped.
            if (driveInfo.IsReady && driveInfo.AvailableFreeSpace < needed + (200L << 20))
                throw new UpdateException(
                    "Falta espaço no disco " + driveInfo.Name + ": a atualização precisa de "
                    + Format(needed + (200L << 20)) + " livres.");

            var report = new UpdateProgress { Phase = UpdatePhase.Downloading, Total = plan.DownloadBytes, FileCount = unique.Count };
            // done is shared by every download task and changed only with Interlocked, so
            // concurrent callbacks don't lose bytes.
            long done = 0;
            var gate = new object();
            int started = 0;
            void Report(string path)
            {
                // The lock keeps tasks from changing the shared report object while another is
                // reporting it.
                lock (gate)
                {
                    report.Done = System.Threading.Interlocked.Read(ref done);
                    if (path != null) report.File = path;
                    // FileIndex shows how many downloads have started, not which one finished.
                    report.FileIndex = System.Threading.Volatile.Read(ref started);
                    progress?.Report(report);
                }
            }

            // At most ParallelDownloads lambdas pass WaitAsync at a time; the rest wait, and
            // cancellation can end the wait.
            using (var slots = new SemaphoreSlim(ParallelDownloads))
            await System.Threading.Tasks.Task.WhenAll(unique.Select(async file =>
            {
                await slots.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    System.Threading.Interlocked.Increment(ref started);
                    Report(file.Path);
                    // got tracks bytes reported for this file in the current attempt so a retry
                    // can take them back out of done.
                    long got = 0;
                    await DownloadAsync(file, downloads, read =>
                    {
                        got += read;
                        System.Threading.Interlocked.Add(ref done, read);
                        Report(null);
                    }, () =>
                    {
                        // Uma tentativa que falhou: o contador volta ao que estava antes dela.
                        System.Threading.Interlocked.Add(ref done, -got);
                        got = 0;
                    }, cancellation).ConfigureAwait(false);
                    // Tops up done to exactly the file's size. Example: the source reported 90 of
                    // 100 bytes, so 10 are added; a blob reused from disk reports the full size at
                    // once, so nothing is added.
                    System.Threading.Interlocked.Add(ref done, file.Size - got);
                    Report(null);
                }
                finally
                {
                    slots.Release();
                }
            })).ConfigureAwait(false);
            report.Done = report.Total;
            report.Phase = UpdatePhase.Applying;
            report.FileIndex = 0;
            // The apply phase counts every path in the plan, while downloading counted only unique
            // hashes.
            report.FileCount = plan.Files.Count;
            progress?.Report(report);

            Swap(plan, downloads);

            // The cache is reloaded and told the new hashes so the next Plan trusts the swapped
            // files without rereading them.
            var cache = FileHashCache.Load(gameDirectory);
            foreach (var file in plan.Files)
                cache.Remember(file.Path, GamePaths.Resolve(gameDirectory, file.Path), file.Sha256);
            cache.Save();
            report.Phase = UpdatePhase.Done;
            progress?.Report(report);
        }

        private const string ManifestName = "manifest.json";

        private async System.Threading.Tasks.Task DownloadAsync(ManifestFile file, string downloads,
            Action<long> progress, Action restart, CancellationToken cancellation)
        {
            // The downloaded blob is named by its hash, so a blob left by an earlier interrupted
            // update can be reused.
            var final = Path.Combine(downloads, file.Sha256);
            // A leftover blob is reused only when both size and hash match, and its full size is
            // reported as progress at once.
            if (File.Exists(final) && new FileInfo(final).Length == file.Size
                && FileHashCache.Sha256File(final, null, cancellation) == file.Sha256)
            {
                progress(file.Size);
                return;
            }
            var partial = final + ".part";
            // Attempts 1 and 2 that fail call restart and wait 2 then 4 seconds; a third failure
            // becomes an UpdateException. Cancellation is rethrown without a retry, and
            // cancellation during the wait leaves the loop directly.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // Baixa para um ".part": o nome final só existe depois que o conteúdo foi conferido.
                    using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        await source.CopyToAsync(Manifest.BlobPath(file.Sha256), output, progress, cancellation).ConfigureAwait(false);
                    // Confere o que baixou: nenhum conteúdo ruim pode chegar perto da pasta do jogo.
                    var info = new FileInfo(partial);
                    if (info.Length != file.Size || FileHashCache.Sha256File(partial, null, cancellation) != file.Sha256)
                        throw new InvalidDataException("conteúdo diferente do publicado");
                    // File.Move does not overwrite, so a stale final blob that failed the check
                    // above is removed first.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(partial, final);
                    return;
                }
                catch (Exception exception) when (exception is OperationCanceledException && cancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception) when (attempt < 3)
                {
                    restart();
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2 * attempt), cancellation).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    throw new UpdateException("Falha ao baixar " + file.Path + " depois de 3 tentativas. Confira a internet e tente de novo.", exception);
                }
            }
        }

        /// <summary>
        /// Troca os arquivos baixados pelos do jogo. Uma troca que falha no meio desfaz as anteriores,
        /// assim a instalação nunca fica com metade dos arquivos de uma versão e metade de outra.
        /// </summary>
        private void Swap(UpdatePlan plan, string downloads)
        {
            // Each target is recorded with the name its old file was moved to, in order, so a
            // failure can undo every change made so far.
            var done = new List<(string Target, string Previous)>();
            // Counts how many planned paths still need each hash, which decides below whether the
            // blob is copied or moved.
            var remaining = plan.Files.GroupBy(file => file.Sha256, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            try
            {
                foreach (var file in plan.Files)
                {
                    var target = GamePaths.Resolve(gameDirectory, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    string previous = null;
                    // Troca de nome primeiro: o arquivo antigo continua inteiro e a troca pode ser desfeita.
                    if (File.Exists(target))
                    {
                        previous = target + LeftoverSuffix;
                        // Example: if "game.exe.ralmetra-old" already exists, the next name tried
                        // is "game.exe.ralmetra-old1", then "...old2".
                        for (var n = 1; File.Exists(previous); n++) previous = target + LeftoverSuffix + n;
                        try
                        {
                            // Both catches throw from inside the outer try, so a file in use or
                            // without permission also rolls back earlier swaps.
                            File.Move(target, previous);
                        }
                        catch (IOException exception)
                        {
                            throw new UpdateException(file.Path + " está em uso. Feche o jogo e tente de novo.", exception);
                        }
                        catch (UnauthorizedAccessException exception)
                        {
                            throw new UpdateException("Sem permissão para trocar " + file.Path + ". Feche o jogo ou abra o launcher como administrador.", exception);
                        }
                    }
                    // Recorded before the new file is placed, so a failure while copying or moving
                    // still restores this target.
                    done.Add((target, previous));
                    var source = Path.Combine(downloads, file.Sha256);
                    // Um mesmo conteúdo usado por vários caminhos do jogo: os primeiros copiam, o último move.
                    if (remaining[file.Sha256] > 1) File.Copy(source, target); else File.Move(source, target);
                    remaining[file.Sha256]--;
                }
            }
            catch
            {
                // Undo runs in reverse: each target is deleted and its old file moved back, or
                // only deleted when there was none; errors are skipped so the rest can still be
                // restored.
                for (var i = done.Count - 1; i >= 0; i--)
                {
                    var (target, previous) = done[i];
                    try
                    {
                        if (File.Exists(target)) File.Delete(target);
                        if (previous != null) File.Move(previous, target);
                    }
                    catch (Exception)
                    {
                        // melhor esforço
                    }
                }
                // The original exception is rethrown after rollback, so the caller sees the real
                // cause.
                throw;
            }
            // O de antes que não puder ser apagado agora (o próprio launcher pode estar rodando o arquivo) fica anotado.
            var left = new List<string>();
            foreach (var (_, previous) in done)
                if (previous != null)
                {
                    try { File.Delete(previous); } catch (Exception) { left.Add(previous); }
                }
            if (left.Count > 0)
                File.AppendAllLines(GamePaths.Work(gameDirectory, "leftovers.txt"), left);
        }

        private const string LeftoverSuffix = ".ralmetra-old";

        /// <summary>Apaga o que ficou de trocas anteriores e não pôde ser apagado na hora.</summary>
        public static void CleanupLeftovers(string gameDirectory)
        {
            var path = GamePaths.Work(gameDirectory, "leftovers.txt");
            if (!File.Exists(path)) return;
            var left = new List<string>();
            foreach (var line in File.ReadAllLines(path))
                if (line.Contains(LeftoverSuffix))
                {
                    // Lines without the leftover suffix are dropped and never deleted; files that
                    // still can't be deleted are kept for the next call.
                    try { if (File.Exists(line)) File.Delete(line); } catch (Exception) { left.Add(line); }
                }
            // The list is rewritten with only the remaining names, or removed when everything was
            // deleted.
            if (left.Count > 0) File.WriteAllLines(path, left);
            else File.Delete(path);
        }

        /// <summary>
        /// Uses binary units with one decimal in the current culture: 1,572,864 bytes gives "1.5
        /// MB"; anything under 1 KiB, including 0, shows as "1 KB".
        /// </summary>
        public static string Format(long bytes)
        {
            if (bytes >= 1 << 30) return (bytes / 1073741824.0).ToString("0.0") + " GB";
            if (bytes >= 1 << 20) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return Math.Max(1, bytes / 1024) + " KB";
        }
    }
}
