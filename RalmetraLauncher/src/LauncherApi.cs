/*
 * Talks to the launcher's HTTP API and keeps the local state tied to it. AccountClient holds one
 * shared HttpClient, and every account, reward and status call goes through Send. Send adds an
 * optional bearer token and a hand-built JSON body, turns transport failures and non-success
 * replies into AccountException, and otherwise parses the reply into one of the DataContract reply
 * types. SessionStore keeps remembered username/token pairs in a file protected for the current
 * Windows user. CrashReporter judges from a GameExit whether the game crashed, builds a
 * CrashReport from the exit data and log files, posts it, and on failure queues it as a JSON file
 * for SendPendingAsync to retry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using Ralmetra.Launcher.Core;

namespace Ralmetra.Launcher
{
    /// <summary>Server-side account, reward and server status API.</summary>
    internal sealed class AccountClient : IDisposable
    {
        /// <summary>
        /// Shared for the client's lifetime and released only by Dispose; every endpoint method
        /// resolves its relative path against this client's BaseAddress.
        /// </summary>
        private readonly System.Net.Http.HttpClient http;
        /// <summary>
        /// Caches icon data URIs by request path; a null value records a fetch that returned no
        /// usable image. It is locked on each access because IconDataAsync can run concurrently.
        /// </summary>
        private readonly Dictionary<string, string> icons = new Dictionary<string, string>();
        public AccountClient(string apiUrl)
        {
            http = new System.Net.Http.HttpClient { BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TorneRaLauncher/1.0");
        }
        /// <summary>
        /// Gives the parsed body of a success reply. A null token sends no Authorization header,
        /// and a null body sends no content.
        /// </summary>
        private async Task<T> Send<T>(System.Net.Http.HttpMethod method, string path, string token, Dictionary<string, string> body = null)
        {
            using (var request = new System.Net.Http.HttpRequestMessage(method, path))
            {
                if (token != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                if (body != null)
                {
                    request.Content = new System.Net.Http.StringContent(JsonBody(body), Encoding.UTF8, "application/json");
                }
                System.Net.Http.HttpResponseMessage response;
                try
                {
                    // Any send failure, including the client's 20-second timeout, is caught below
                    // and reported as status 0 with no code.
                    response = await http.SendAsync(request).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    throw new AccountException("Não foi possível falar com o servidor de contas. Confira a internet e tente de novo.", null, 0);
                }
                using (response)
                {
                    var raw = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // Error bodies that cannot be parsed as ErrorReply are ignored, so the
                        // message falls back to the numeric status, e.g. "O servidor de contas
                        // respondeu 503."
                        ErrorReply error = null;
                        try { error = Json.Parse<ErrorReply>(raw); }
                        catch (Exception) { }
                        throw new AccountException(error?.Error ?? string.Format("O servidor de contas respondeu {0}.", (int)response.StatusCode), error?.Code, (int)response.StatusCode);
                    }
                    return Json.Parse<T>(raw);
                }
            }
        }
        private static string JsonBody(Dictionary<string, string> body)
        {
            var text = new StringBuilder("{");
            foreach (var pair in body)
            {
                // Length 1 means only "{" is written so far, so every pair after the first gets a
                // leading comma.
                if (text.Length > 1)
                {
                    text.Append(',');
                }
                text.Append('"').Append(pair.Key).Append("\":");
                if (pair.Value == null)
                {
                    text.Append("null");
                    continue;
                }
                text.Append('"');
                foreach (var character in pair.Value)
                {
                    if (character == '"' || character == '\\')
                    {
                        text.Append('\\').Append(character);
                    }
                    else if (character < ' ')
                    {
                        text.Append("\\u").Append(((int)character).ToString("x4"));
                    }
                    else
                    {
                        text.Append(character);
                    }
                }
                text.Append('"');
            }
            return text.Append('}').ToString();
        }
        /// <summary>
        /// Pairs arguments as key, value, key, value. A trailing odd argument is ignored, and a
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> Body(params string[] pairs)
        {
            var body = new Dictionary<string, string>();
            for (var index = 0; index + 1 < pairs.Length; index += 2)
            {
                body[pairs[index]] = pairs[index + 1];
            }
            return body;
        }
        /// <summary>
        /// Login and the other account endpoints below send their arguments as JSON string fields.
        /// The token-taking ones add the bearer header, and errors surface as AccountException from
        /// Send.
        /// </summary>
        public Task<LoginReply> LoginAsync(string username, string password)
            => Send<LoginReply>(System.Net.Http.HttpMethod.Post, "v1/login", null, Body("username", username, "password", password));
        public Task<Dictionary<string, string>> LogoutAsync(string token)
            => Send<Dictionary<string, string>>(System.Net.Http.HttpMethod.Post, "v1/logout", token);
        public Task<MessageReply> RegisterAsync(string username, string password, string email)
            => Send<MessageReply>(System.Net.Http.HttpMethod.Post, "v1/register", null, Body("username", username, "password", password, "email", email));
        public Task<MessageReply> ForgotAsync(string login) => Send<MessageReply>(System.Net.Http.HttpMethod.Post, "v1/forgot", null, Body("login", login));
        public Task<MessageReply> ResendAsync(string username) => Send<MessageReply>(System.Net.Http.HttpMethod.Post, "v1/resend", null, Body("username", username));
        public Task<AccountInfo> MeAsync(string token) => Send<AccountInfo>(System.Net.Http.HttpMethod.Get, "v1/me", token);
        public Task<List<CharacterInfo>> CharactersAsync(string token) => Send<List<CharacterInfo>>(System.Net.Http.HttpMethod.Get, "v1/characters", token);
        public Task<MessageReply> ChangePasswordAsync(string token, string current, string password)
            => Send<MessageReply>(System.Net.Http.HttpMethod.Post, "v1/password", token, Body("current", current, "password", password));
        public Task<MessageReply> ChangeEmailAsync(string token, string password, string email)
            => Send<MessageReply>(System.Net.Http.HttpMethod.Post, "v1/email", token, Body("password", password, "email", email));
        public Task<TicketReply> TicketAsync(string token) => Send<TicketReply>(System.Net.Http.HttpMethod.Post, "v1/ticket", token);
        public Task<ServerStatus> StatusAsync() => Send<ServerStatus>(System.Net.Http.HttpMethod.Get, "v1/status", null);
        public Task<RewardStateInfo> RewardsAsync(string token) => Send<RewardStateInfo>(System.Net.Http.HttpMethod.Get, "v1/rewards", token);
        public Task<RewardReply> OpenCapsuleAsync(string token) => Send<RewardReply>(System.Net.Http.HttpMethod.Post, "v1/rewards/capsule", token);
        public Task<RewardReply> SummonShenlongAsync(string token) => Send<RewardReply>(System.Net.Http.HttpMethod.Post, "v1/rewards/shenlong", token);
        /// <summary>
        /// Returns an image as a data URI, or null. The path must be a relative path under the
        /// rewards icon prefix and free of "..", so requests stay beneath that prefix on the API
        /// base address.
        /// </summary>
        public async Task<string> IconDataAsync(string path)
        {
            if (string.IsNullOrEmpty(path)
                || !path.StartsWith("v1/rewards/icons/", StringComparison.Ordinal)
                || path.Contains(".."))
            {
                return null;
            }
            lock (icons)
            {
                string data;
                // A cached null is returned as-is, so a path that once gave a non-image or a
                // failed status is not fetched again.
                if (icons.TryGetValue(path, out data))
                    return data;
            }
            string contents = null;
            try
            {
                // Uses the shared client but not Send. Failures here return null rather than
                // throwing, and such exceptions are not cached.
                using (var response = await http.GetAsync(path).ConfigureAwait(false))
                {
                    var raw = response.IsSuccessStatusCode
                        ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)
                        : new byte[0];
                    // The first four bytes must match the fixed signature the code treats as PNG.
                    var png = raw.Length > 8
                        && raw[0] == 0x89 && raw[1] == 0x50 && raw[2] == 0x4E && raw[3] == 0x47;
                    // WebP is recognised by the ASCII tags "RIFF" at offset 0 and "WEBP" at offset
                    // 8, which requires more than 12 bytes.
                    var webp = raw.Length > 12
                        && Encoding.ASCII.GetString(raw, 0, 4) == "RIFF"
                        && Encoding.ASCII.GetString(raw, 8, 4) == "WEBP";
                    // Only accepted images of at most 262144 bytes (256 KiB) become a data URI;
                    // anything else leaves contents null and is cached as null.
                    if ((png || webp) && raw.Length <= 262144)
                        contents = (png ? "data:image/png;base64," : "data:image/webp;base64,")
                            + Convert.ToBase64String(raw);
                }
            }
            catch (Exception) { return null; }
            lock (icons) { icons[path] = contents; }
            return contents;
        }
        public void Dispose() { http.Dispose(); }
    }

    [DataContract]
    internal sealed class ServerStatus
    {
        [DataMember(Name = "online")] public bool Online { get; set; }
        /// <summary>
        /// Nullable, so a status reply without a player count stays null instead of reading as
        /// zero.
        /// </summary>
        [DataMember(Name = "players")] public int? Players { get; set; }
    }

    [DataContract]
    internal sealed class RewardHistoryInfo
    {
        [DataMember(Name = "source", Order = 0)] public string Source { get; set; }
        [DataMember(Name = "label", Order = 1)] public string Label { get; set; }
        [DataMember(Name = "status", Order = 2)] public string Status { get; set; }
        [DataMember(Name = "createdAt", Order = 3)] public string CreatedAt { get; set; }
    }

    [DataContract]
    internal sealed class RewardStateInfo
    {
        /// <summary>
        /// Reward state as returned by the rewards endpoints; the date fields stay strings exactly
        /// as the server sends them.
        /// </summary>
        [DataMember(Name = "capsuleReady", Order = 0)] public bool CapsuleReady { get; set; }
        [DataMember(Name = "nextCapsuleAt", Order = 1)] public string NextCapsuleAt { get; set; }
        [DataMember(Name = "balls", Order = 2)] public int Balls { get; set; }
        [DataMember(Name = "canSummon", Order = 3)] public bool CanSummon { get; set; }
        [DataMember(Name = "capsulePrizes", Order = 4)] public List<PrizeInfo> CapsulePrizes { get; set; }
        [DataMember(Name = "shenlongPrizes", Order = 5)] public List<PrizeInfo> ShenlongPrizes { get; set; }
        [DataMember(Name = "history", Order = 6)] public List<RewardHistoryInfo> History { get; set; }
    }
    [DataContract]
    internal sealed class PrizeInfo
    {
        [DataMember(Name = "label", Order = 0)] public string Label { get; set; }
        [DataMember(Name = "cash", Order = 1)] public long Cash { get; set; }
        [DataMember(Name = "item", Order = 2)] public long Item { get; set; }
        /// <summary>
        /// Left out of serialized output when null, because EmitDefaultValue is false.
        /// </summary>
        [DataMember(Name = "icon", Order = 3, EmitDefaultValue = false)] public string Icon { get; set; }
    }
    [DataContract]
    internal sealed class RewardReply
    {
        /// <summary>
        /// Returned by the capsule and summon calls: the prize won plus the refreshed reward state.
        /// </summary>
        [DataMember(Name = "prize")] public PrizeInfo Prize { get; set; }
        [DataMember(Name = "state")] public RewardStateInfo State { get; set; }
    }
    [DataContract]
    internal sealed class LoginReply
    {
        /// <summary>
        /// Defaults apply to newly constructed instances; what a parsed reply holds for a missing
        /// field depends on Json.Parse.
        /// </summary>
        [DataMember(Name = "token")] public string Token { get; set; } = "";
        [DataMember(Name = "account")] public AccountInfo Account { get; set; } = new AccountInfo();
    }
    [DataContract]
    internal sealed class TicketReply
    {
        [DataMember(Name = "username")] public string Username { get; set; } = "";
        [DataMember(Name = "ticket")] public string Ticket { get; set; } = "";
    }
    [DataContract]
    internal sealed class MessageReply
    {
        [DataMember(Name = "message")] public string Message { get; set; } = "";
    }
    [DataContract]
    internal sealed class ErrorReply { [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; } }

    /// <summary>Remembers logins, protected with DPAPI per Windows account.</summary>
    internal static class SessionStore
    {
        /// <summary>
        /// Stored under the per-user local application data folder, together with the current-user
        /// protection scope.
        /// </summary>
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALMETRA", "Launcher", "sessions.dat");
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; data protected with different
        /// entropy cannot be unprotected.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dbo Beyound launcher sessions");
        [DataContract]
        public sealed class Saved
        {
            [DataMember(Name = "username", Order = 0)] public string Username { get; set; } = "";
            [DataMember(Name = "token", Order = 1)] public string Token { get; set; } = "";
        }
        /// <summary>
        /// Returns the remembered sessions, or an empty list when the file is missing or cannot be
        /// read, unprotected (for example under another Windows user) or parsed.
        /// </summary>
        public static List<Saved> Load()
        {
            try
            {
                // Entries whose token is not exactly 64 characters are dropped on load.
                return File.Exists(FilePath) ? Json.Parse<List<Saved>>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser)).Where(saved => saved.Token.Length == 64).ToList() : new List<Saved>();
            }
            catch (Exception) { return new List<Saved>(); }
        }
        /// <summary>
        /// Replaces the whole file with the given sessions; an empty sequence deletes the file.
        /// Write failures are swallowed, so a failed save leaves no error.
        /// </summary>
        public static void Save(IEnumerable<Saved> sessions)
        {
            try
            {
                var list = sessions.ToList();
                if (list.Count == 0) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(Json.ToBytes(list), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { }
        }
    }

    [DataContract]
    internal sealed class CrashReport
    {
        /// <summary>
        /// Fields are filled by CrashReporter.Collect and sent as the JSON body of a crash report.
        /// </summary>
        [DataMember(Name = "occurredAt", Order = 0)] public string OccurredAt { get; set; } = "";
        [DataMember(Name = "launcherVersion", Order = 1)] public string LauncherVersion { get; set; } = "";
        [DataMember(Name = "gameVersion", Order = 2)] public string GameVersion { get; set; } = "";
        [DataMember(Name = "architecture", Order = 3)] public string Architecture { get; set; } = "";
        [DataMember(Name = "graphics", Order = 4)] public string Graphics { get; set; } = "";
        [DataMember(Name = "windows", Order = 5)] public string Windows { get; set; } = "";
        [DataMember(Name = "exitCode", Order = 6)] public string ExitCode { get; set; } = "";
        [DataMember(Name = "playSeconds", Order = 7)] public long PlaySeconds { get; set; }
        [DataMember(Name = "report", Order = 8)] public string Report { get; set; } = "";
        [DataMember(Name = "log", Order = 9)] public string Log { get; set; } = "";
        [DataMember(Name = "dxLog", Order = 10)] public string DxLog { get; set; } = "";
        [DataMember(Name = "username", Order = 11)] public string Username { get; set; } = "";
    }

    [DataContract]
    internal sealed class CrashReply { [DataMember(Name = "id")] public long Id { get; set; } }

    /// <summary>Gathers a crash report when the game process dies, sends it to the API, and keeps it if the API is unreachable.</summary>
    internal sealed class CrashReporter
    {
        /// <summary>
        /// Byte caps for the crash report file, the game log tail and the DirectX log head.
        /// </summary>
        private const int ReportLimit = 64 * 1024;
        private const int LogLimit = 32 * 1024;
        private const int DxLimit = 16 * 1024;
        private static readonly TimeSpan PendingAge = TimeSpan.FromDays(14);
        private const int MaxPending = 20;
        /// <summary>
        /// Exit codes listed here are never treated as crashes, even though they fall in the range
        /// IsCrash otherwise accepts.
        /// </summary>
        private static readonly HashSet<uint> NotCrashes = new HashSet<uint>
        {
            0xC000013A
        };
        private readonly string gameDirectory;
        private readonly string apiUrl;
        private readonly string pendingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorneRa", "crash-reports");

        public CrashReporter(string gameDirectory, string apiUrl)
        {
            this.gameDirectory = gameDirectory;
            this.apiUrl = apiUrl;
        }

        /// <summary>
        /// Without an API URL, SendPendingAsync does nothing.
        /// </summary>
        public bool Enabled { get { return !string.IsNullOrWhiteSpace(apiUrl); } }

        /// <summary>
        /// Decides in three steps. Listed non-crash codes give false, and codes at or above
        /// 0xC0000000 give true. Anything else counts as a crash only if a .RPT file beside the
        /// executable was written no earlier than two seconds before the game started, so a report
        /// left by an earlier run is ignored.
        /// </summary>
        public static bool IsCrash(GameExit exit)
        {
            // The cast reinterprets negative exit codes as unsigned, so -1 becomes 0xFFFFFFFF and
            // falls in the crash range.
            var code = (uint)exit.ExitCode;
            if (NotCrashes.Contains(code))
            {
                return false;
            }
            if (code >= 0xC0000000)
            {
                return true;
            }
            var report = ReportPath(exit.Plan.Executable);
            return File.Exists(report) && File.GetLastWriteTimeUtc(report) >= exit.StartedUtc.AddSeconds(-2);
        }

        private static string ReportPath(string executable)
        {
            return Path.ChangeExtension(executable, ".RPT");
        }

        /// <summary>
        /// Snapshots one crash. Paths come from the exit plan's executable, falling back to
        /// gameDirectory when it has no directory part. Each file read returns "" when the file is
        /// missing or unreadable, so collection does not throw for missing logs.
        /// </summary>
        public CrashReport Collect(GameExit exit, string gameVersion, string username)
        {
            var report = ReportPath(exit.Plan.Executable);
            var executableDirectory = Path.GetDirectoryName(exit.Plan.Executable) ?? gameDirectory;
            // The architecture is x32 only when the executable's folder name ends in "x32". The
            // graphics value is "vulkan" when d3d9.dll sits beside the executable and "directx"
            // otherwise.
            return new CrashReport
            {
                OccurredAt = exit.EndedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                LauncherVersion = Application.ProductVersion,
                GameVersion = gameVersion,
                Architecture = executableDirectory.TrimEnd('\\', '/').EndsWith("x32", StringComparison.OrdinalIgnoreCase) ? "x32" : "x64",
                Graphics = File.Exists(Path.Combine(executableDirectory, "d3d9.dll")) ? "vulkan" : "directx",
                Windows = Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64 bits" : " 32 bits"),
                ExitCode = ((uint)exit.ExitCode).ToString("X8"),
                PlaySeconds = (long)(exit.EndedUtc - exit.StartedUtc).TotalSeconds,
                Report = File.Exists(report) && File.GetLastWriteTimeUtc(report) >= exit.StartedUtc.AddSeconds(-2) ? Head(report, ReportLimit) : "",
                Log = Tail(Path.Combine(gameDirectory, "dbolog.txt"), LogLimit),
                DxLog = Head(Path.Combine(gameDirectory, "DxLog.txt"), DxLimit),
                Username = username
            };
        }

        /// <summary>
        /// Builds a short label for the user. If the report text has "Exception code:" followed by
        /// eight hex digits and a name, the name wins: "Exception code: 00000001 SOMENAME" with
        /// ExitCode "00000001" gives "SOMENAME (00000001)". Otherwise it gives "código " plus the
        /// exit code.
        /// </summary>
        public static string Describe(CrashReport report)
        {
            var match = Regex.Match(report.Report, @"Exception code:\s*([0-9A-Fa-f]{8})\s*(\S*)");
            var exception = match.Success && match.Groups[2].Value.Length > 0 ? match.Groups[2].Value : "";
            return exception.Length > 0 ? exception + " (" + report.ExitCode + ")" : "código " + report.ExitCode;
        }

        /// <summary>
        /// Returns the server-assigned id. On any failure, including a 4xx refusal, it queues the
        /// report on disk and returns null.
        /// </summary>
        public async Task<long?> SendAsync(CrashReport report, string token)
        {
            try
            {
                return await PostAsync(report, token);
            }
            catch (Exception)
            {
                Save(report);
                return null;
            }
        }

        /// <summary>
        /// Retries queued reports oldest first. Names begin with a UTC timestamp, so ordinal name
        /// order is chronological. Queued reports are posted without a token.
        /// </summary>
        public async Task SendPendingAsync()
        {
            if (!Enabled || !Directory.Exists(pendingFolder))
            {
                return;
            }
            foreach (var path in Directory.GetFiles(pendingFolder, "*.json").OrderBy(path => path, StringComparer.Ordinal))
            {
                try
                {
                    // Reports last written more than 14 days ago are discarded unsent.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > PendingAge)
                    {
                        File.Delete(path);
                        continue;
                    }
                    await PostAsync(Json.ReadFile<CrashReport>(path), null);
                    File.Delete(path);
                }
                catch (Exception exception) when (exception is System.Net.Http.HttpRequestException || exception is TaskCanceledException)
                {
                    // A network failure, timeout, 5xx or 429 stops the pass and leaves this file and
                    // later ones for the next call.
                    return;
                }
                catch (Exception)
                {
                    // Any other failure, such as an unreadable file or a 4xx refusal
                    // (InvalidDataException), drops the file so it is not retried forever.
                    try { File.Delete(path); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Creates its own short-lived HttpClient with a 30-second timeout rather than sharing
        /// AccountClient's. The status mapping is what lets SendPendingAsync tell retryable
        /// failures from permanent ones.
        /// </summary>
        private async Task<long> PostAsync(CrashReport report, string token)
        {
            using (var http = new System.Net.Http.HttpClient { BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) })
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "v1/crash-reports"))
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("TorneRaLauncher/1.0");
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                request.Content = new System.Net.Http.ByteArrayContent(Json.ToBytes(report));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                using (var response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    var raw = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // 5xx and 429 are thrown as HttpRequestException, which marks them retryable
                    // for SendPendingAsync.
                    if ((int)response.StatusCode >= 500 || (int)response.StatusCode == 429)
                    {
                        throw new System.Net.Http.HttpRequestException("API respondeu " + (int)response.StatusCode);
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidDataException("API recusou o relatório: " + (int)response.StatusCode);
                    }
                    return Json.Parse<CrashReply>(raw).Id;
                }
            }
        }

        /// <summary>
        /// Queues a report, keeping at most MaxPending files including the new one. With 20
        /// existing files, Take(20 - 20 + 1) deletes the oldest one before writing, leaving 20;
        /// with 5 files, Max(0, -14) deletes none.
        /// </summary>
        private void Save(CrashReport report)
        {
            try
            {
                Directory.CreateDirectory(pendingFolder);
                var existing = Directory.GetFiles(pendingFolder, "*.json").OrderBy(path => path, StringComparer.Ordinal).ToList();
                foreach (var old in existing.Take(Math.Max(0, existing.Count - MaxPending + 1)))
                {
                    File.Delete(old);
                }
                // The UTC timestamp prefix gives chronological ordering, and the eight GUID hex
                // characters keep two saves within the same second from colliding.
                var name = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
                Json.WriteFile(Path.Combine(pendingFolder, name), report);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns up to limit bytes from the start of the file, or "" on any error. Shared
        /// read/write/delete access lets it open a log the game may still hold open.
        /// </summary>
        private static string Head(string path, int limit)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var buffer = new byte[(int)Math.Min(limit, stream.Length)];
                    // A single Read may return fewer bytes than requested, so only the count
                    // actually read is decoded.
                    var read = stream.Read(buffer, 0, buffer.Length);
                    return Encoding.Default.GetString(buffer, 0, read);
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Returns roughly the last limit bytes of the file, or "" on any error. For a 40000-byte
        /// log with a limit of 32768, reading starts at byte 7232.
        /// </summary>
        private static string Tail(string path, int limit)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var start = Math.Max(0, stream.Length - limit);
                    stream.Seek(start, SeekOrigin.Begin);
                    var buffer = new byte[stream.Length - start];
                    var read = stream.Read(buffer, 0, buffer.Length);
                    var text = Encoding.Default.GetString(buffer, 0, read);
                    // When reading started mid-file, text up to and including the first newline is
                    // dropped so the result begins on a whole line; a chunk without a newline is
                    // returned whole.
                    var cut = start > 0 ? text.IndexOf('\n') : -1;
                    return cut >= 0 ? text.Substring(cut + 1) : text;
                }
            }
            catch (Exception) { return ""; }
        }
    }
}
