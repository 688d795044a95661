/*
 * Drives LauncherController against a copy of Client.exe placed in a temporary game folder. Every
 * LauncherState the controller reports is recorded, so tests can check the order of phases. The
 * constructor sets a local server address, an account API that cannot be reached and the expected
 * DXVK hash, then runs CheckAsync once before each test. The tests cover launching with DXVK,
 * passing arguments, crash reporting, saving settings while games run, the lifetime of the ssh
 * tunnel, and the rules for architecture, language and DXVK files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Ralmetra.Launcher.Core;
using Xunit;

// The game and crash tests share the crash-report folder and the stand-in processes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralmetra.Launcher.Tests
{
    public class GameTests : IDisposable
    {
        private readonly Folder game = new Folder();
        private readonly LauncherConfig config = new LauncherConfig();
        private readonly List<LauncherState> states = new List<LauncherState>();
        private readonly LauncherController controller;

        public GameTests()
        {
            // Sets STANDIN_SECONDS for this process, so every client the launcher starts inherits
            // it.
            Environment.SetEnvironmentVariable("STANDIN_SECONDS", "1");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Client.exe"), Path.Combine(game.Path, "Client.exe"));
            config.Server.Host = "127.0.0.1";
            config.Server.Port = 20300;
            // Port 1 refuses connections, so the account API counts as down in every test here.
            config.ApiUrl = "http://127.0.0.1:1/";
            // The expected x64 DXVK hash is taken from the file the test writes itself, so
            // installing from dxvk/x64 passes the hash check.
            config.Dxvk.Sha256X64 = FileHashCache.Sha256File(game.Write("dxvk/x64/d3d9.dll", "dxvk build"), null, default);
            // States may arrive from other threads, so each one is added under a lock.
            controller = new LauncherController(game.Path, config, state => { lock (states) states.Add(state); }, notes => { }, after => { }, () => { });
            // Runs the first check to completion before the test body starts.
            controller.CheckAsync(false).Wait();
        }

        public void Dispose() { game.Dispose(); }

        private LauncherState Last => states.Last();

        [Fact]
        public async Task PlayPointsTheServerInstallsDxvkAndReturnsToReady()
        {
            game.Write("ConfigOptions.xml", "<ConfigOptions>\n  <Sound Volume=\"3\" />\n</ConfigOptions>");
            // Saving vulkan graphics means d3d9.dll is expected in the game folder once the client
            // has run.
            controller.Setup.Save(new GameSettings { Graphics = "vulkan" });
            await controller.PlayAsync("", null);

            // Consecutive repeats of a phase are collapsed, so the check covers the order of
            // distinct phases: ready, launching, playing and ready again.
            Assert.Equal(new[] { "ready", "launching", "playing", "ready" }, states.Select(state => state.Phase).Where((phase, i) => i == 0 || states[i - 1].Phase != phase));
            Assert.True(game.Has("d3d9.dll"));
            // The client runs with the game folder as its working directory, and the test expects
            // its dbolog.txt there to record the server and the DXVK log variable it received.
            var log = game.Read("dbolog.txt");
            Assert.Contains("server: 127.0.0.1:20300", log);
            Assert.Contains("DXVK_LOG_PATH=" + GamePaths.Work(game.Path, "logs"), log);
            // The existing sound setting must survive the launcher's changes to ConfigOptions.xml.
            Assert.Contains("<Sound Volume=\"3\" />", game.Read("ConfigOptions.xml"));
        }

        [Fact]
        public async Task PlayPassesTheArgumentsToTheClient()
        {
            // The first game keeps running while the loop polls every 20 ms until the playing
            // phase is reported.
            var first = controller.PlayAsync("goku", () => Task.FromResult<string?>("--id=goku --ticket=abc"));
            while (Last.Phase != "playing") await Task.Delay(20);
            // A second launch still waiting for its ticket when the first game closes stays launching.
            var ticket = new TaskCompletionSource<string?>();
            var second = controller.PlayAsync("vegeta", () => ticket.Task);
            await first;
            // The second launch is still waiting for its ticket, so the phase stays launching
            // after the first game closes. Completing the ticket lets it start and finish.
            Assert.Equal("launching", Last.Phase);
            ticket.SetResult("--id=vegeta");
            await second;
            Assert.Equal("ready", Last.Phase);
            Assert.Contains("args: --id=goku --ticket=abc", game.Read("dbolog.txt"));
            Assert.Contains("args: --id=vegeta", game.Read("dbolog.txt"));
        }

        [Fact]
        public async Task CrashShowsTheExceptionAndKeepsTheReportWhenTheApiIsDown()
        {
            var pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorneRa", "crash-reports");
            // Counts the kept reports first, because the folder is shared and may already hold
            // some.
            var before = Directory.Exists(pending) ? Directory.GetFiles(pending).Length : 0;
            // Writes Client.crash before playing. The test then expects an error phase naming
            // EXCEPTION_ACCESS_VIOLATION, the no-connection note, and one more kept report, since
            // the API is down.
            game.Write("Client.crash", "");
            await controller.PlayAsync("", null);

            Assert.Equal("error", Last.Phase);
            Assert.Equal("O jogo fechou por um erro", Last.Title);
            Assert.Contains("EXCEPTION_ACCESS_VIOLATION", Last.Detail);
            Assert.Contains("Sem conexão agora", Last.Detail);
            Assert.Equal(before + 1, Directory.GetFiles(pending).Length);
        }

        [Fact]
        public async Task SavedSettingsApplyNowOrWhenTheGamesClose()
        {
            // With no game running, settings apply at once: vulkan installs d3d9.dll and a later
            // directx removes it again.
            Assert.Equal("Salvo e aplicado.", (await controller.SaveSettingsAsync(new GameSettings { Graphics = "vulkan" }, null)).Message);
            Assert.True(game.Has("d3d9.dll"));
            // Client options are written as well; an FPS of 144 shows up in user/SystemEnv.txt.
            var saved = await controller.SaveSettingsAsync(new GameSettings { Graphics = "directx" }, new ClientOptions { Fps = 144 });
            Assert.False(saved.Error);
            Assert.False(game.Has("d3d9.dll"));
            Assert.Contains("\"directx\"", game.Read(".ralmetra-launcher/settings.json"));
            Assert.Contains("FPS = 144;", game.Read("user/SystemEnv.txt"));

            // While a game is open, saving only stores the settings and reports that they take
            // effect once every game of this folder has closed.
            var playing = controller.PlayAsync("", null);
            while (Last.Phase != "playing") await Task.Delay(20);
            Assert.Equal("Salvo. Vale quando todos os jogos desta pasta estiverem fechados.",
                (await controller.SaveSettingsAsync(new GameSettings(), null)).Message);
            await playing;
        }

        [Fact]
        public async Task SshTunnelForwardsWhileTheGameRunsAndClosesAfter()
        {
            // The port the tunnel forwards, and the one the script listens on.
            var port = FreePort();
            using (var bin = new Folder())
            {
                // Our ssh: records its arguments and answers on the forwarded port.
                var ssh = bin.Write("ssh", "#!/bin/sh\necho \"$@\" > \"" + bin.Path + "/args\"\nexec python3 -c 'import socket\ns=socket.socket()\n"
                    + "s.setsockopt(socket.SOL_SOCKET,socket.SO_REUSEADDR,1)\ns.bind((\"127.0.0.1\"," + port + "))\ns.listen()\nwhile True: s.accept()[0].close()'\n");
                // The script has to be executable to run as ssh. This test needs sh and python3 on
                // the machine.
                System.Diagnostics.Process.Start("chmod", "+x " + ssh).WaitForExit();
                var path = Environment.GetEnvironmentVariable("PATH");
                // Putting the folder first on PATH makes Process.Start find this script before any
                // installed ssh. The finally below restores PATH.
                Environment.SetEnvironmentVariable("PATH", bin.Path + Path.PathSeparator + path);
                config.Connection.Mode = "sshTunnel";
                // Ports = { port } uses a collection initializer, so it adds to the list SshConfig
                // already holds.
                config.Connection.Ssh = new SshConfig { Host = "game.example", User = "player", InternalHost = "db.internal", Ports = { port } };
                var answered = false;
                var tunnelled = new LauncherController(game.Path, config, state =>
                {
                    // The port is probed when the playing state is reported, which is while the
                    // client runs, and the result is kept for the assert after the game exits.
                    if (state.Phase == "playing") answered = Answers(port);
                }, notes => { }, after => { }, () => { });
                await tunnelled.CheckAsync(false);
                try { await tunnelled.PlayAsync("", null); }
                finally { Environment.SetEnvironmentVariable("PATH", path); }

                Assert.True(answered);
                // After the game closes, the ssh process is killed, so nothing answers on the port
                // any more.
                Assert.False(Answers(port));
                var args = File.ReadAllText(Path.Combine(bin.Path, "args"));
                Assert.Contains($"-L 127.0.0.1:{port}:db.internal:{port}", args);
                // With no KeyFile set, the test expects the key path to resolve to
                // connection/id_ed25519 under the game folder.
                Assert.Contains("-i " + Path.Combine(game.Path, "connection", "id_ed25519") + " ", args);
                Assert.EndsWith("player@game.example", args.Trim());
            }
        }

        /// <summary>
        /// Asks the system for a free loopback port and releases it at once.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Returns true when a TCP connect to the port succeeds; a refused connection surfaces as a
        /// SocketException.
        /// </summary>
        private static bool Answers(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void ArchitectureAndLanguageFallBackToWhatIsThere()
        {
            // Each case expects the requested architecture when it is usable, and otherwise the
            // one that is there. Auto picks X64 when both are usable and gives null when none
            // fits.
            Assert.Equal(ClientArchitecture.X32, ClientSetup.ResolveArchitecture("x64", false, true, true));
            Assert.Equal(ClientArchitecture.X64, ClientSetup.ResolveArchitecture("x32", true, true, false));
            Assert.Equal(ClientArchitecture.X64, ClientSetup.ResolveArchitecture("auto", true, true, true));
            Assert.Null(ClientSetup.ResolveArchitecture("auto", false, true, false));
            var installed = new List<string> { "en", "pt-BR" };
            Assert.Equal("en", ClientSetup.ResolveLanguage("en", installed, new CultureInfo("pt-BR")));
            Assert.Equal("pt-BR", ClientSetup.ResolveLanguage("auto", installed, new CultureInfo("pt-BR")));
            // es is not installed, so with a pt-PT culture the installed pt-BR is chosen. With
            // nothing installed, auto gives null.
            Assert.Equal("pt-BR", ClientSetup.ResolveLanguage("es", installed, new CultureInfo("pt-PT")));
            Assert.Null(ClientSetup.ResolveLanguage("auto", new List<string>(), new CultureInfo("pt-BR")));
        }

        [Fact]
        public void ForeignD3d9StaysAndAWrongDxvkSourceIsRefused()
        {
            var known = new List<string> { config.Dxvk.Sha256X64 };
            game.Write("d3d9.dll", "someone else's d3d9");
            // RemoveDxvk leaves a d3d9.dll whose hash is not in known untouched, and HasDxvk does
            // not count it as DXVK.
            ClientSetup.RemoveDxvk(game.Path, known);
            Assert.Equal("someone else's d3d9", game.Read("d3d9.dll"));
            Assert.False(ClientSetup.HasDxvk(game.Path, known));
            var wrong = game.Write("dxvk/x32/d3d9.dll", "tampered");
            // Installing from a file whose content does not match the expected hash throws
            // UpdateException.
            Assert.Throws<UpdateException>(() => ClientSetup.InstallDxvk(game.Path, wrong, config.Dxvk.Sha256X64, known));
        }
    }
}
