// STAND-IN for the WebView2 control and its Edge runtime, which run only on Windows. It shows
// nothing: it is the page's stand-in on the terminal. Every message posted to the page is written
// as one line on standard output, and every line typed on standard input is raised as a
// WebMessageReceived on the UI thread, so the launcher can be driven by typing the page's JSON.
// Only the members that the launcher's window calls are here.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2
    {
        public void NavigateToString(string html) { }

        public void PostWebMessageAsJson(string json)
        {
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }

        public string TryGetWebMessageAsString() { return message; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Starts reading standard input; each line reaches the UI thread as a page message.</summary>
        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            CoreWebView2 = new CoreWebView2();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var text = line.Trim();
                    if (text.Length > 0)
                        BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(text))));
                }
            }) { IsBackground = true };
            reader.Start();
            return Task.CompletedTask;
        }
    }
}
