/*
 * Starts a game client from the game folder with the variables of a LaunchPlan and the text an
 * argument callback returns, waits on a worker thread until it exits, and returns its exit code
 * with start and end times. When the connection mode is sshTunnel, RunAsync opens an ssh process
 * that forwards local ports before the client starts, and releases it in a finally block once the
 * client exits. tunnelUsers counts the games using the tunnel, so the tunnel stays up until the
 * last of them closes. The started list holds the launcher's own live clients and is shared by
 * RunAsync and IsGameRunning under a lock on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ralmetra.Launcher.Core;

namespace Ralmetra.Launcher
{
    /// <summary>What PrepareAsync decided: the client to start and the variables it gets.</summary>
    internal sealed class LaunchPlan
    {
        public string Executable { get; set; } = "";
        public Dictionary<string, string> Environment { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Result of one RunAsync: the plan that ran, the client's exit code, and UTC times taken just
    /// before Process.Start and just after the wait ended.
    /// </summary>
    internal sealed class GameExit
    {
        public LaunchPlan Plan { get; set; }
        public int ExitCode { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime EndedUtc { get; set; }
    }

    /// <summary>
    /// Starts clients of one game folder and waits for them. In sshTunnel mode one SSH tunnel serves
    /// every game that is open and closes with the last one.
    /// </summary>
    internal sealed class GameRunner
    {
        private readonly string gameDirectory;
        private readonly LauncherConfig config;
        private readonly GameSetup setup;
        /// <summary>
        /// Clients that RunAsync started and is still waiting on. Every access locks the list,
        /// because the removal after the wait may run on another thread than the one IsGameRunning
        /// is called from.
        /// </summary>
        private readonly List<Process> started = new List<Process>();
        /// <summary>
        /// The single ssh process shared by every running game; null while no tunnel is open.
        /// </summary>
        private Process tunnel;
        /// <summary>
        /// Games now using the tunnel. OpenTunnelAsync adds one per call, and CloseTunnel takes one
        /// away and stops the process when the count reaches zero.
        /// </summary>
        private int tunnelUsers;

        public GameRunner(string gameDirectory, LauncherConfig config, GameSetup setup)
        {
            this.gameDirectory = gameDirectory;
            this.config = config;
            this.setup = setup;
        }

        public bool ClientExists => setup.ClientExists;

        /// <summary>Also sees a client of this folder that was started outside the launcher.</summary>
        public bool IsGameRunning()
        {
            // A client this launcher started that has not exited answers at once, so the system's
            // processes are not scanned.
            lock (started) if (started.Any(process => !process.HasExited)) return true;
            // Otherwise each known executable is matched first by process name and then by full
            // path, so a client with the same name from another folder does not count. Reading
            // MainModule throws for processes that cannot be inspected or that have exited
            // meanwhile, and those are skipped.
            foreach (var executable in setup.Executables())
                foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
                    using (process)
                    {
                        try { if (string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase)) return true; }
                        catch (Exception) { }
                    }
            return false;
        }

        /// <summary>
        /// Reports "Jogo aberto" once the client runs and returns when it closes. An AccountException
        /// from arguments reaches the caller before anything starts.
        /// </summary>
        public async Task<GameExit> RunAsync(LaunchPlan plan, Func<Task<string?>> arguments, Action<string> status)
        {
            // The arguments are fetched before any tunnel or process exists, so an exception from
            // the callback leaves nothing to clean up. A null callback or a null result starts the
            // client with no arguments.
            var text = arguments == null ? null : await arguments();
            // Mode is compared exactly and with case, so any other value launches without a
            // tunnel.
            var ssh = config.Connection.Mode == "sshTunnel";
            if (ssh)
            {
                status("Abrindo a conexão com o servidor...");
                await OpenTunnelAsync();
            }
            // The try begins only after the tunnel is open, so its finally releases the share this
            // call took, and a failure to open the tunnel never reaches it.
            try
            {
                // O jogo lê e escreve os seus arquivos (pack, dbolog.txt) a partir da pasta do jogo.
                var info = new ProcessStartInfo(plan.Executable, text ?? "") { UseShellExecute = false, WorkingDirectory = gameDirectory };
                // The plan's variables are added to the environment the client inherits from the
                // launcher, and replace any variables of the same name.
                foreach (var variable in plan.Environment) info.EnvironmentVariables[variable.Key] = variable.Value;
                var startedUtc = DateTime.UtcNow;
                Process process;
                try { process = Process.Start(info); }
                catch (Exception exception)
                {
                    // A start failure becomes an UpdateException that names the file; the outer
                    // finally still releases the tunnel.
                    throw new UpdateException("Não foi possível abrir " + Path.GetFileName(plan.Executable) + ": " + exception.Message, exception);
                }
                using (process)
                {
                    // The process joins started only after it launched, and the finally removes it
                    // even if the wait throws, so IsGameRunning does not go on counting a client
                    // that is gone.
                    lock (started) started.Add(process);
                    status("Jogo aberto");
                    // WaitForExit blocks, so it runs on a thread pool thread and the caller's
                    // thread stays free.
                    try { await Task.Run(() => process.WaitForExit()); }
                    finally { lock (started) started.Remove(process); }
                    // ExitCode is read inside the using block, while the Process object is still
                    // undisposed.
                    return new GameExit { Plan = plan, ExitCode = process.ExitCode, StartedUtc = startedUtc, EndedUtc = DateTime.UtcNow };
                }
            }
            finally
            {
                if (ssh) CloseTunnel();
            }
        }

        /// <summary>Forwards each port from 127.0.0.1 to the internal host, and waits until all of them answer.</summary>
        private async Task OpenTunnelAsync()
        {
            // Only the first of several concurrent games starts ssh. Later calls reuse the running
            // tunnel and just add to the count.
            if (tunnel == null)
            {
                // A missing Ssh section falls back to a default SshConfig.
                var ssh = config.Connection.Ssh ?? new SshConfig();
                var forwards = string.Concat(ssh.Ports.Select(port => $" -L 127.0.0.1:{port}:{ssh.InternalHost}:{port}"));
                // -N runs no remote command and BatchMode stops ssh from prompting.
                // ExitOnForwardFailure makes ssh exit if a forward cannot bind, and
                // StrictHostKeyChecking refuses hosts that are missing from the known-hosts file.
                // The key path and the known-hosts path are resolved against the game folder.
                var info = new ProcessStartInfo("ssh",
                    "-N -o BatchMode=yes -o ExitOnForwardFailure=yes -o StrictHostKeyChecking=yes"
                    + $" -o UserKnownHostsFile=\"{GamePaths.Resolve(gameDirectory, ssh.KnownHostsFile)}\""
                    + $" -i \"{GamePaths.Resolve(gameDirectory, ssh.KeyFile)}\" -p {ssh.Port}{forwards} {ssh.User}@{ssh.Host}")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
                };
                try { tunnel = Process.Start(info); }
                catch (Exception exception)
                {
                    throw new UpdateException("Não foi possível iniciar o ssh para a conexão com o servidor: " + exception.Message, exception);
                }
                // Standard error is drained from the start, so ssh cannot stall on a full pipe,
                // and its text becomes the message if the tunnel fails.
                var error = tunnel.StandardError.ReadToEndAsync();
                // The tunnel gets 20 seconds to accept connections on every forwarded port,
                // checked every 200 ms.
                var until = DateTime.UtcNow.AddSeconds(20);
                while (!await AnswerAsync(ssh.Ports))
                {
                    if (tunnel.HasExited || DateTime.UtcNow > until)
                    {
                        // The count is set to one so that the CloseTunnel call below brings it to
                        // zero and actually kills and disposes the process.
                        tunnelUsers = 1;
                        CloseTunnel();
                        throw new UpdateException("Não foi possível abrir a conexão com o servidor (ssh): " + (await error).Trim());
                    }
                    await Task.Delay(200);
                }
            }
            tunnelUsers++;
        }

        private static async Task<bool> AnswerAsync(IEnumerable<int> ports)
        {
            foreach (var port in ports)
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    try { await client.ConnectAsync("127.0.0.1", port); }
                    catch (Exception) { return false; }
                }
            return true;
        }

        private void CloseTunnel()
        {
            // The pre-decrement releases this caller's share first, and the process is stopped
            // only when no game still uses it.
            if (--tunnelUsers > 0 || tunnel == null) return;
            // Kill can throw if ssh exits between the check and the call. The error is ignored,
            // and the process is disposed either way.
            try { if (!tunnel.HasExited) { tunnel.Kill(); tunnel.WaitForExit(); } }
            catch (Exception) { }
            tunnel.Dispose();
            tunnel = null;
        }
    }
}
