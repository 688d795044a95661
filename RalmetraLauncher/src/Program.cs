/*
 * Starts the launcher and runs the page that serves as its interface. Main either shows the
 * install prompt, when the executable sits outside an installation, or prepares the folder and
 * runs MainWindow. MainWindow sits between the page and the launcher logic. Messages from the page
 * are parsed into BridgeMessage and dispatched by type in HandleAsync. LauncherController and the
 * optional AccountBridge handle them, and their answers are serialized and posted back through
 * PostText, which moves each post onto the UI thread. After the page reports ready, a timer also
 * polls for new versions and account status. The DataContract classes fix the JSON shape of each
 * outgoing message kind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ralmetra.Launcher.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Ralmetra.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// The game folder is the launcher's own folder. Started anywhere else, the launcher installs
        /// itself, starts the installed copy and ends.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Both calls must come before any form is created; SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var folder = Path.GetDirectoryName(Application.ExecutablePath);
            // The config is read before the installation check, so the install prompt can show the
            // name and suggest the configured install folder.
            var config = LauncherConfig.Load(folder);
            if (!Installer.IsInstallation(folder))
            {
                using (var prompt = new InstallPrompt(config))
                    if (prompt.ShowDialog() == DialogResult.OK) Installer.StartInstalled(prompt.Launcher);
                // Returns in both outcomes, so a copy outside an installation never opens
                // MainWindow; after Cancel nothing is started at all.
                return;
            }
            Installer.RetireOldName(folder, Application.ExecutablePath, config.Name);
            // Runs before the window exists, so the controller never starts while leftovers are
            // still being cleaned up.
            UpdateEngine.CleanupLeftovers(folder);
            // Blocks until MainWindow closes; Restart relies on this, because closing the main
            // form ends this process.
            Application.Run(new MainWindow(folder, config));
        }
    }

    /// <summary>Asks where to install until Installer.Problem has nothing against the folder.</summary>
    internal sealed class InstallPrompt : Form
    {
        private readonly TextBox folder = new TextBox { Left = 16, Top = 40, Width = 380 };
        /// <summary>
        /// Shows both the text from Installer.Problem and any exception message from Install, in
        /// red below the folder box.
        /// </summary>
        private readonly Label problem = new Label { Left = 16, Top = 72, Width = 470, Height = 48, ForeColor = Color.Firebrick };

        public InstallPrompt(LauncherConfig config)
        {
            Text = "Instalar " + config.Name;
            ClientSize = new Size(500, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            folder.Text = Installer.SuggestedFolder(config.InstallFolder);
            var choose = new Button { Text = "Escolher...", Left = 404, Top = 38, Width = 82 };
            var install = new Button { Text = "Instalar", Left = 310, Top = 130, Width = 86 };
            // A button with DialogResult Cancel closes the modal dialog by itself, so ShowDialog
            // returns Cancel without any handler.
            var cancel = new Button { Text = "Cancelar", Left = 404, Top = 130, Width = 82, DialogResult = DialogResult.Cancel };
            choose.Click += (sender, args) =>
            {
                // The browser opens at whatever path is currently typed, not the original
                // suggestion.
                using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            };
            install.Click += (sender, args) =>
            {
                // Problem returns null for an acceptable folder; the ?? "" turns that into an
                // empty label, which also clears an earlier message.
                problem.Text = Installer.Problem(folder.Text) ?? "";
                if (problem.Text.Length > 0) return;
                try
                {
                    // Launcher is assigned before DialogResult because setting DialogResult on a
                    // modal form closes it, and Main reads Launcher right after ShowDialog
                    // returns.
                    Launcher = Installer.Install(folder.Text, config.Name);
                    DialogResult = DialogResult.OK;
                }
                catch (Exception exception) { problem.Text = exception.Message; }
            };
            Controls.AddRange(new Control[] { new Label { Text = "Pasta da instalação:", Left = 16, Top = 16, Width = 470 }, folder, choose, problem, install, cancel });
            // Enter presses Instalar and Escape presses Cancelar.
            AcceptButton = install;
            CancelButton = cancel;
        }

        /// <summary>
        /// Null unless Install succeeded; Main reads it only after an OK result.
        /// </summary>
        public string Launcher { get; private set; }
    }

    /// <summary>
    /// The launcher window: the page in WebView2, behind LoadingSplash until the page says it is
    /// ready. Page messages go to the controller or the account bridge; their answers go back as JSON.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        private readonly string folder;
        private readonly LauncherConfig config;
        private readonly LauncherController controller;
        private readonly AccountBridge bridge;
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly LoadingSplash splash;
        /// <summary>
        /// 5 * 60 * 1000 ms is five minutes. This is the Windows Forms timer, so Tick runs on the
        /// UI thread. It is started only when the page sends "ready".
        /// </summary>
        private readonly Timer poll = new Timer { Interval = 5 * 60 * 1000 };

        public MainWindow(string folder, LauncherConfig config)
        {
            this.folder = folder;
            this.config = config;
            Text = config.Name;
            ClientSize = new Size(1100, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(12, 14, 22);
            splash = new LoadingSplash(config.Name, BackColor) { Dock = DockStyle.Fill };
            Controls.Add(web);
            Controls.Add(splash);
            // The splash is added after the WebView and brought to the front, so it covers the
            // page until HandleAsync hides it on "ready".
            splash.BringToFront();
            // At ready a client may have been installed or closed, so the settings form is sent again.
            controller = new LauncherController(folder, config, state =>
            {
                Post(state);
                if (state.Phase == "ready") Post(controller.Setup.Describe(controller.GamesOpen));
            }, Post, AfterLaunch, Restart);
            // Without an ApiUrl there is no bridge, and every later use checks for null.
            if (!string.IsNullOrWhiteSpace(config.ApiUrl)) bridge = new AccountBridge(new AccountClient(config.ApiUrl), PostText);
            // The message text is turned back into UTF-8 bytes for Json.Parse. The returned task
            // is discarded, so the event returns at once, and a new message can be handled while
            // an earlier one is still awaiting.
            web.WebMessageReceived += (sender, args) => _ = HandleAsync(Json.Parse<BridgeMessage>(Encoding.UTF8.GetBytes(args.TryGetWebMessageAsString())));
            poll.Tick += async (sender, args) =>
            {
                // The version check finishes before the account status is asked for; the two never
                // run at the same time within one tick.
                await controller.CheckForNewVersionAsync();
                if (bridge != null) await bridge.StatusAsync();
            };
            Load += async (sender, args) =>
            {
                // CoreWebView2 is null until this await completes, so navigation and PostText
                // depend on it.
                await web.EnsureCoreWebView2Async();
                // The page is the embedded resource named "index.html", loaded as one string
                // rather than from disk.
                using (var page = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("index.html")))
                    web.CoreWebView2.NavigateToString(page.ReadToEnd());
            };
        }

        private void Post<T>(T message) { PostText(Json.ToText(message)); }

        private void PostText(string json)
        {
            // BeginInvoke queues the post on the UI thread without waiting, because controller
            // callbacks can arrive from background threads and WebView2 must be used from the UI
            // thread.
            if (InvokeRequired) BeginInvoke(new Action(() => PostText(json)));
            else web.CoreWebView2.PostWebMessageAsJson(json);
        }

        private void AfterLaunch(string what)
        {
            // Only "minimize" and "restore" change the window; any other value is ignored.
            if (what == "minimize") WindowState = FormWindowState.Minimized;
            else if (what == "restore")
            {
                WindowState = FormWindowState.Normal;
                Activate();
            }
        }

        private void Restart()
        {
            // The new copy starts in the game folder; Close then ends this process, because this
            // is the form Application.Run is waiting on.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false, WorkingDirectory = folder });
            Close();
        }

        /// <summary>The page's types are listed at the top of ui/index.html.</summary>
        internal async Task HandleAsync(BridgeMessage message)
        {
            // A null Type matches no case and falls to default, so it goes to the bridge, or
            // nowhere without one.
            switch (message.Type)
            {
                case "ready":
                    splash.Hide();
                    // Only the link keys reach the page. "link" maps a key back to its URL, so
                    // only URLs from the config are ever opened.
                    Post(new UiConfig
                    {
                        Name = config.Name, LauncherVersion = Application.ProductVersion, Links = config.Links.Keys.ToList(),
                        News = await NewsAsync(), Notes = config.UpdateNotes
                    });
                    Post(controller.State);
                    // The settings form is posted at once with what is known now;
                    // DescribeAfterDetectionAsync posts it again after detection.
                    Post(controller.Setup.Describe(controller.GamesOpen));
                    _ = DescribeAfterDetectionAsync();
                    if (bridge != null) _ = bridge.StartAsync();
                    else Post(new AccountMessage { Enabled = false });
                    // Pending crash reports are sent before the poll starts and before the first
                    // update check.
                    await controller.SendPendingCrashReportsAsync();
                    poll.Start();
                    // false here and for "retry" runs an ordinary check; only "repair" passes
                    // true.
                    await controller.CheckAsync(false);
                    break;
                case "play":
                    await PlayAsync();
                    break;
                case "retry":
                    await controller.CheckAsync(false);
                    break;
                case "repair":
                    await controller.CheckAsync(true);
                    break;
                case "settings:save":
                    // The settings fields come from the same flat message; Options travels
                    // separately to SaveSettingsAsync.
                    var settings = new GameSettings { Graphics = message.Graphics, Language = message.Language, Architecture = message.Architecture, DxvkHud = message.DxvkHud };
                    Post(await controller.SaveSettingsAsync(settings, message.Options));
                    break;
                case "link":
                    // A missing or unknown key does nothing.
                    if (message.Key != null && config.Links.TryGetValue(message.Key, out var url)) Process.Start(url);
                    break;
                default:
                    // Every type not listed above, including account requests, goes to the bridge;
                    // without an account service it is dropped.
                    if (bridge != null) await bridge.HandleAsync(message);
                    break;
            }
        }

        private async Task DescribeAfterDetectionAsync()
        {
            // Detection can take a while, so the form posted at "ready" does not wait for it.
            await controller.Setup.DetectAsync();
            Post(controller.Setup.Describe(controller.GamesOpen));
        }

        /// <summary>From newsUrl when it is set and answers; otherwise the news in launcher.json.</summary>
        private async Task<List<NewsItem>> NewsAsync()
        {
            if (string.IsNullOrWhiteSpace(config.NewsUrl)) return config.News;
            try
            {
                // A 10-second timeout, a failed request or unreadable JSON all end in the catch
                // and fall back to config.News.
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    return Json.Parse<List<NewsItem>>(await http.GetByteArrayAsync(config.NewsUrl));
            }
            catch (Exception) { return config.News; }
        }

        /// <summary>With an account service, the active account plays with its ticket and is marked playing meanwhile.</summary>
        private async Task PlayAsync()
        {
            // Null both when there is no bridge and when no account is active.
            var account = bridge?.Active;
            if (account == null)
            {
                // Without an account the game starts with an empty username and no argument
                // source.
                await controller.PlayAsync("", null);
                return;
            }
            bridge.SetPlaying(account, true);
            // The arguments are passed as a delegate, so the bridge is asked for them only when
            // the controller calls it; finally clears Playing even if the launch throws.
            try { await controller.PlayAsync(account.Username, () => bridge.GameArgumentsAsync(account), account.Token); }
            finally { bridge.SetPlaying(account, false); }
        }
    }

    /// <summary>
    /// One inbound shape carries every request from the page. Fields that a given type does not use
    /// stay null or false.
    /// </summary>
    [DataContract]
    internal sealed class BridgeMessage
    {
        /// <summary>
        /// Read only for "link".
        /// </summary>
        [DataMember(Name = "key")]      public string Key { get; set; }
        /// <summary>
        /// DataContract deserialization skips initializers, so a message without "type" leaves this
        /// null rather than empty.
        /// </summary>
        [DataMember(Name = "type")]     public string Type { get; set; } = "";
        /// <summary>
        /// The fields from here through remember are not read in this file; they reach the bridge
        /// inside the whole message.
        /// </summary>
        [DataMember(Name = "id")]       public string Id { get; set; }
        [DataMember(Name = "username")] public string Username { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
        [DataMember(Name = "current")]  public string Current { get; set; }
        [DataMember(Name = "email")]    public string Email { get; set; }
        [DataMember(Name = "login")]    public string Login { get; set; }
        [DataMember(Name = "remember")] public bool Remember { get; set; }
        /// <summary>
        /// The fields from graphics through options are read only for "settings:save".
        /// </summary>
        [DataMember(Name = "graphics")]     public string Graphics { get; set; }
        [DataMember(Name = "language")]     public string Language { get; set; }
        [DataMember(Name = "architecture")] public string Architecture { get; set; }
        [DataMember(Name = "dxvkHud")]      public bool DxvkHud { get; set; }
        [DataMember(Name = "options")]      public Core.ClientOptions Options { get; set; }
    }

    /// <summary>
    /// One row of AccountMessage.Accounts; Order fixes the key order as in the other outgoing
    /// messages.
    /// </summary>
    [DataContract]
    internal sealed class AccountEntry
    {
        [DataMember(Name = "username", Order = 0)] public string Username { get; set; } = "";
        [DataMember(Name = "cash", Order = 1)]     public long Cash { get; set; }
        [DataMember(Name = "vip", Order = 2)]      public int Vip { get; set; }
        [DataMember(Name = "playing", Order = 3)]  public bool Playing { get; set; }
    }

    /// <summary>
    /// Order fixes the key order in the serialized JSON. Members with EmitDefaultValue false are
    /// left out while null instead of being sent as null.
    /// </summary>
    [DataContract]
    internal sealed class AccountMessage
    {
        /// <summary>
        /// Preset per class so the page can tell message kinds apart by "type".
        /// </summary>
        [DataMember(Name = "type", Order = 0)]      public string Type { get; set; } = "account";
        /// <summary>
        /// Sent as false, with everything else at its defaults, when there is no account service.
        /// </summary>
        [DataMember(Name = "enabled", Order = 1)]   public bool Enabled { get; set; }
        [DataMember(Name = "signedIn", Order = 2)]  public bool SignedIn { get; set; }
        [DataMember(Name = "active", Order = 3, EmitDefaultValue = false)] public string Active { get; set; }
        /// <summary>
        /// Starts as an empty list, so a message that never fills it still sends an empty array
        /// rather than null.
        /// </summary>
        [DataMember(Name = "accounts", Order = 4)]  public List<AccountEntry> Accounts { get; set; } = new List<AccountEntry>();
        [DataMember(Name = "account", Order = 5, EmitDefaultValue = false)]    public AccountInfo Account { get; set; }
        [DataMember(Name = "characters", Order = 6, EmitDefaultValue = false)] public List<CharacterInfo> Characters { get; set; }
        [DataMember(Name = "error", Order = 7, EmitDefaultValue = false)]      public string Error { get; set; }
        [DataMember(Name = "rewards", Order = 8, EmitDefaultValue = false)]    public RewardStateInfo Rewards { get; set; }
    }

    [DataContract]
    internal sealed class PrizeMessage
    {
        [DataMember(Name = "type", Order = 0)]   public string Type { get; set; } = "prize";
        [DataMember(Name = "source", Order = 1)] public string Source { get; set; } = "";
        [DataMember(Name = "label", Order = 2)]  public string Label { get; set; } = "";
        [DataMember(Name = "cash", Order = 3)]   public long Cash { get; set; }
        [DataMember(Name = "item", Order = 4)]   public long Item { get; set; }
        /// <summary>
        /// Omitted from the JSON while null.
        /// </summary>
        [DataMember(Name = "icon", Order = 5, EmitDefaultValue = false)] public string Icon { get; set; }
    }

    [DataContract]
    internal sealed class ReplyMessage
    {
        [DataMember(Name = "type", Order = 0)]         public string Type { get; set; } = "reply";
        [DataMember(Name = "id", Order = 1)]           public string Id { get; set; } = "";
        [DataMember(Name = "ok", Order = 2)]           public bool Ok { get; set; }
        [DataMember(Name = "message", Order = 3)]      public string Message { get; set; } = "";
        /// <summary>
        /// Omitted while null, so a reply without a code carries only type, id, ok and message.
        /// </summary>
        [DataMember(Name = "code", Order = 4, EmitDefaultValue = false)] public string Code { get; set; }
    }

    [DataContract]
    internal sealed class ServerMessage
    {
        [DataMember(Name = "type", Order = 0)]   public string Type { get; set; } = "server";
        [DataMember(Name = "online", Order = 1)] public bool Online { get; set; }
        /// <summary>
        /// Null omits "players" entirely, while 0 is still sent, because the default for int? is
        /// null and not 0.
        /// </summary>
        [DataMember(Name = "players", Order = 2, EmitDefaultValue = false)] public int? Players { get; set; }
        /// <summary>
        /// Reported separately from Online, so "offline" and "could not be reached" can be told
        /// apart.
        /// </summary>
        [DataMember(Name = "unreachable", Order = 3)] public bool Unreachable { get; set; }
    }

    /// <summary>
    /// Launcher-side record per signed-in account. It is never serialized itself.
    /// </summary>
    internal sealed class SignedInAccount
    {
        /// <summary>
        /// The token and remember flag are set here but can be replaced later; the username cannot.
        /// </summary>
        public SignedInAccount(string username, string token, bool remember)
        {
            Username = username;
            Token = token;
            Remember = remember;
        }

        /// <summary>
        /// Get-only: the username is fixed at construction, while the token and the other state can
        /// be replaced.
        /// </summary>
        public string Username { get; }
        public string Token { get; set; }
        public bool Remember { get; set; }
        public AccountInfo Info { get; set; }
        /// <summary>
        /// Starts empty rather than null. Info and Rewards stay null until assigned.
        /// </summary>
        public List<CharacterInfo> Characters { get; set; } = new List<CharacterInfo>();
        public RewardStateInfo Rewards { get; set; }
        /// <summary>
        /// PlayAsync sets this around a game run and clears it afterwards, including when the
        /// launch fails.
        /// </summary>
        public bool Playing { get; set; }
    }

    /// <summary>
    /// Width and height, serialized as "width" then "height".
    /// </summary>
    [DataContract]
    internal sealed class Resolution
    {
        [DataMember(Name = "width", Order = 0)] public int Width { get; set; }
        [DataMember(Name = "height", Order = 1)] public int Height { get; set; }
    }
}
