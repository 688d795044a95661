/*
 * Drives MainWindow with a single page message and captures everything it sends back through
 * Console.Out, then checks the JSON text produced. Route shows the window, pumps the message loop
 * until the handler finishes, and restores the console afterwards.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Ralmetra.Launcher.Core;
using Xunit;

namespace Ralmetra.Launcher.Tests
{
    /// <summary>Page messages through the window, with the WebView2 stand-in writing the answers to Console.Out.</summary>
    public class WindowTests
    {
        private static string Route(string apiUrl, BridgeMessage message)
        {
            using (var game = new Folder())
            using (var window = new MainWindow(game.Path, new LauncherConfig { ApiUrl = apiUrl }))
            {
                var output = new StringWriter();
                var console = Console.Out;
                // The finally block restores the previous writer even if handling throws.
                Console.SetOut(output);
                try
                {
                    window.Show();
                    var task = window.HandleAsync(message);
                    // WinForms messages are pumped while waiting, so continuations posted to the
                    // UI thread can still run instead of stalling behind a blocking wait.
                    while (!task.IsCompleted)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    // The task has finished; Wait rethrows any failure it ended with.
                    task.Wait();
                }
                finally { Console.SetOut(console); }
                return output.ToString();
            }
        }

        [Fact]
        public void RetryGoesToTheControllerAndReadySendsTheSettingsAgain()
        {
            // An empty ApiUrl and an empty game folder: the output must hold a ready state and,
            // after it, a settings message.
            var output = Route("", new BridgeMessage { Type = "retry" });
            var ready = output.IndexOf("{\"type\":\"state\",\"phase\":\"ready\",\"title\":\"Jogo não encontrado\"", StringComparison.Ordinal);
            Assert.True(ready >= 0, output);
            Assert.Contains("{\"type\":\"settings\"", output.Substring(ready));
        }

        [Fact]
        public void AccountMessagesGoToTheBridge()
        {
            // Nothing listens on port 1 of loopback, so the reply must carry ok false and the
            // account server error.
            var output = Route("http://127.0.0.1:1/", new BridgeMessage { Type = "auth:forgot", Login = "goku" });
            Assert.Contains("{\"type\":\"reply\",\"id\":\"auth:forgot\",\"ok\":false,\"message\":\"Não foi possível falar com o servidor de contas.", output);
        }
    }
}
