// STAND-IN for the game client (Client.exe), which is not part of this project. It appends what it
// was started with (command line, DXVK variables, the login server in ConfigOptions.xml) to
// dbolog.txt in its working folder, stays open for STANDIN_SECONDS seconds (3 when unset), and when
// a file named Client.crash is in that folder it removes it, writes Client.RPT beside itself and
// exits with an access violation.
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;

internal static class Client
{
    private static int Main(string[] args)
    {
        var server = File.Exists("ConfigOptions.xml") ? XDocument.Load("ConfigOptions.xml").Root.Element("LoginServer") : null;
        File.AppendAllText("dbolog.txt",
            "args: " + string.Join(" ", args) + Environment.NewLine
            + "DXVK_LOG_PATH=" + Environment.GetEnvironmentVariable("DXVK_LOG_PATH") + Environment.NewLine
            + "DXVK_HUD=" + Environment.GetEnvironmentVariable("DXVK_HUD") + Environment.NewLine
            + "server: " + (server == null ? "" : server.Attribute("Host")?.Value + ":" + server.Attribute("Port")?.Value) + Environment.NewLine);
        int seconds;
        Thread.Sleep(TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("STANDIN_SECONDS"), out seconds) ? seconds : 3));
        if (!File.Exists("Client.crash")) return 0;
        File.Delete("Client.crash");
        var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Client.RPT");
        File.WriteAllText(report, "Exception code: C0000005 EXCEPTION_ACCESS_VIOLATION" + Environment.NewLine);
        return unchecked((int)0xC0000005);
    }
}
