/*
 * Tests AccountBridge against a local account service process, which the AccountService fixture
 * starts once for the whole class. Every bridge posts its outgoing messages as JSON text to the
 * posted list. The helpers parse the newest message of a given type back into a typed object, so
 * each test drives a bridge with BridgeMessages and then checks what it posted. The tests cover
 * remembered sign-ins across a new bridge, a session that ended on the server, rewards, server
 * status, and crash reports that are kept while the service is unreachable and sent later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ralmetra.Launcher.Core;
using Xunit;

namespace Ralmetra.Launcher.Tests
{
    /// <summary>The account service stand-in (stubs/AccountServer), started for these tests on a free port.</summary>
    public sealed class AccountService : IDisposable
    {
        private readonly Process process;

        public AccountService()
        {
            // Walks up from the test output folder until the solution file appears. The name of
            // the output folder's parent picks the matching server build; for example, an output
            // of bin/Debug/net10.0 selects Debug.
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            var root = output;
            while (!File.Exists(Path.Combine(root.FullName, "RalmetraLauncher.sln"))) root = root.Parent;
            var server = Path.Combine(root.FullName, "stubs", "AccountServer", "bin", output.Parent.Name, "net10.0", "AccountServer.dll");
            // Binding to port 0 lets the system choose a free port, which is read and then
            // released for the server to use.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server writes its first line of output, which these tests take as
            // the sign that it is listening.
            process.StandardOutput.ReadLine();
            Url = $"http://127.0.0.1:{port}/";
        }

        public string Url { get; }

        /// <summary>
        /// Kills the server process once the test class is finished.
        /// </summary>
        public void Dispose() { process.Kill(); }
    }

    public class AccountTests : IClassFixture<AccountService>
    {
        /// <summary>
        /// Port 1 on the loopback address refuses connections, so it serves as a service that is
        /// down.
        /// </summary>
        private const string Down = "http://127.0.0.1:1/";
        private readonly AccountService service;
        /// <summary>
        /// Every message posted by any bridge in the current test, in order. xUnit makes a new
        /// class instance for each test, so the list starts empty each time.
        /// </summary>
        private readonly List<string> posted = new List<string>();

        public AccountTests(AccountService service) { this.service = service; }

        /// <summary>
        /// Returns a bridge on the fixture's service by default, or on the given URL.
        /// </summary>
        private AccountBridge Bridge(string url = null) => new AccountBridge(new AccountClient(url ?? service.Url), posted.Add);

        /// <summary>
        /// Matches only messages whose text begins with the type property, and takes the newest of
        /// them.
        /// </summary>
        private T Last<T>(string type) =>
            Json.Parse<T>(Encoding.UTF8.GetBytes(posted.Last(text => text.StartsWith("{\"type\":\"" + type + "\""))));

        private async Task<AccountBridge> SignedInAsync(bool remember = false)
        {
            // The name is p followed by 8 random hex digits, so accounts do not clash across tests
            // or repeated runs against the same service.
            var username = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var bridge = Bridge();
            await bridge.HandleAsync(new BridgeMessage { Type = "auth:register", Username = username, Password = "secret1", Email = username + "@example.com" });
            await bridge.HandleAsync(new BridgeMessage { Type = "auth:login", Username = username, Password = "secret1", Remember = remember });
            Assert.True(Last<ReplyMessage>("reply").Ok);
            return bridge;
        }

        [Fact]
        public async Task RememberedSignInSurvivesARestartUntilSignOut()
        {
            // The first account signs in with remember set. The second is signed in on the same
            // bridge without it, so both appear in that bridge's account list.
            var bridge = await SignedInAsync(remember: true);
            var player = bridge.Active.Username;
            await bridge.HandleAsync(new BridgeMessage { Type = "auth:login", Username = "goku", Password = "kamehameha" });
            var account = Last<AccountMessage>("account");
            Assert.Equal(new[] { player, "goku" }, account.Accounts.Select(entry => entry.Username));
            Assert.Equal(1500, account.Accounts[1].Cash);
            Assert.Equal(2, account.Characters.Count);

            // A fresh bridge acts as a restart. StartAsync posts an account message that lists
            // only the remembered account.
            var restarted = Bridge();
            await restarted.StartAsync();
            Assert.Equal(new[] { player }, Last<AccountMessage>("account").Accounts.Select(entry => entry.Username));
            // Signing out forgets the remembered account, so the next fresh bridge starts with
            // none.
            await restarted.HandleAsync(new BridgeMessage { Type = "auth:logout", Username = player });
            Assert.Equal(player + " saiu.", Last<ReplyMessage>("reply").Message);

            await Bridge().StartAsync();
            Assert.Empty(Last<AccountMessage>("account").Accounts);
        }

        [Fact]
        public async Task AccountWhoseSessionEndedIsDroppedWithTheServiceMessage()
        {
            var bridge = await SignedInAsync();
            // Ending the session directly through AccountClient leaves the bridge holding a stale
            // token. Its next request gets the session code, and the account is dropped, with the
            // error text carried in the account message.
            await new AccountClient(service.Url).LogoutAsync(bridge.Active.Token);
            await bridge.HandleAsync(new BridgeMessage { Type = "account:email", Password = "secret1", Email = "new@example.com" });
            Assert.Equal("session", Last<ReplyMessage>("reply").Code);
            var account = Last<AccountMessage>("account");
            Assert.Empty(account.Accounts);
            Assert.Equal("Sessão expirada. Entre de novo.", account.Error);
        }

        [Fact]
        public async Task CapsuleGivesAPrizeWithItsIconOnceAndShenlongNeedsSevenBalls()
        {
            var bridge = await SignedInAsync();
            // The first capsule posts a prize with an inline PNG icon and raises the ball count to
            // one. A second capsule on the same account is refused, and a single ball is not
            // enough for shenlong.
            await bridge.HandleAsync(new BridgeMessage { Type = "rewards:capsule" });
            Assert.StartsWith("data:image/png;base64,", Last<PrizeMessage>("prize").Icon);
            Assert.Equal(1, Last<AccountMessage>("account").Rewards.Balls);
            await bridge.HandleAsync(new BridgeMessage { Type = "rewards:capsule" });
            Assert.False(Last<ReplyMessage>("reply").Ok);
            await bridge.HandleAsync(new BridgeMessage { Type = "rewards:shenlong" });
            Assert.Contains("7 esferas", Last<ReplyMessage>("reply").Message);
        }

        [Fact]
        public async Task ServerStatusIsOnlineOrUnreachable()
        {
            // StatusAsync posts a server message: online for the running service, and unreachable
            // but not online for the refused port.
            await Bridge().StatusAsync();
            Assert.True(Last<ServerMessage>("server").Online);
            await Bridge(Down).StatusAsync();
            var status = Last<ServerMessage>("server");
            Assert.True(status.Unreachable && !status.Online);
        }

        [Fact]
        public async Task CrashReportIsSentOrKeptAndSentAtTheNextStart()
        {
            using (var game = new Folder())
            {
                var report = new CrashReport { ExitCode = "C0000005", Report = "Exception code: C0000005 EXCEPTION_ACCESS_VIOLATION" };
                // A delivered report returns a positive value. Against the refused port, SendAsync
                // returns null and leaves a file in the pending folder under local application
                // data.
                Assert.True(await new CrashReporter(game.Path, service.Url).SendAsync(report, null) > 0);

                var pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorneRa", "crash-reports");
                Assert.Null(await new CrashReporter(game.Path, Down).SendAsync(report, null));
                Assert.NotEmpty(Directory.GetFiles(pending));
                // A service that never answers times out, and the report stays for the next start.
                var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                // The listener accepts connections into its backlog but never replies, so the
                // reporter's request waits until it times out.
                silent.Start();
                await new CrashReporter(game.Path, "http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port + "/").SendPendingAsync();
                silent.Stop();
                Assert.NotEmpty(Directory.GetFiles(pending));
                // Sending to the working service delivers and removes every kept report, so the
                // folder ends up empty.
                await new CrashReporter(game.Path, service.Url).SendPendingAsync();
                Assert.Empty(Directory.GetFiles(pending));
            }
        }
    }
}
