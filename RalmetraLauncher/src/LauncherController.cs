/*
 * Drives the launcher screen through update checks, game launches and crash reports, and publishes
 * every change as a fresh LauncherState snapshot. CheckAsync and PlayAsync guard each other
 * through the checking and launching flags and the openGames list. No check starts while a launch
 * is in progress or a session is counted open, and a launch is refused unless the last published
 * state allowed play. Update progress is throttled and turned into phase, detail and speed text.
 * When a session ends, the screen shows a crash report, returns to the playing screen, or returns
 * to ready and polls for a newer version.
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
    internal sealed class LauncherController
    {
        /// <summary>
        /// GameSetup is built before GameRunner because the runner takes it, and the crash reporter
        /// talks to config.ApiUrl; the callbacks are kept and called on every state change, notes
        /// message, post-launch window action and restart.
        /// </summary>
        public LauncherController(string gameDirectory, LauncherConfig config, Action<LauncherState> publish, Action<NotesMessage> publishNotes, Action<string> afterLaunch, Action restart)
        {
            this.gameDirectory = gameDirectory;
            this.config = config;
            this.publish = publish;
            this.publishNotes = publishNotes;
            this.afterLaunch = afterLaunch;
            this.restart = restart;
            Setup = new GameSetup(gameDirectory, config);
            runner = new GameRunner(gameDirectory, config, Setup);
            crashes = new CrashReporter(gameDirectory, config.ApiUrl);
        }

        /// <summary>
        /// Starts as a default LauncherState whose Phase is "checking" and whose CanPlay is false,
        /// so PlayAsync and CheckForNewVersionAsync do nothing until some Show call sets ready or
        /// play.
        /// </summary>
        public LauncherState State => state;
        public GameSetup Setup { get; }
        /// <summary>
        /// Counts sessions this controller opened as well as any client the runner reports running,
        /// which the openGames list alone would miss.
        /// </summary>
        public bool GamesOpen => openGames.Count > 0 || runner.IsGameRunning();

        /// <summary>
        /// Settings are saved first, in every case; then options, if given; then, when nothing
        /// blocks it, PrepareAsync(true) applies them at once. The result is always built by
        /// Setup.Describe, with the outcome written into Message and Error.
        /// </summary>
        public async Task<SettingsMessage> SaveSettingsAsync(GameSettings settings, ClientOptions? options)
        {
            Setup.Save(settings);
            bool gamesOpen = GamesOpen;
            bool error = false;
            string message;
            if (options != null)
            {
                try
                {
                    Setup.SaveOptions(options);
                }
                catch (Exception exception)
                {
                    // The early return skips applying, but the settings saved above stay saved
                    // even though the options failed.
                    SettingsMessage saved = Setup.Describe(gamesOpen);
                    saved.Message = "Não foi possível gravar as opções de vídeo e som (user\\SystemEnv.txt): " + exception.Message;
                    saved.Error = true;
                    return saved;
                }
            }
            // gamesOpen was read once before the options were saved, so the message and Describe
            // agree on the same answer.
            if (gamesOpen)
            {
                message = "Salvo. Vale quando todos os jogos desta pasta estiverem fechados.";
            }
            else
            {
                // PrepareAsync is not run while a check or launch is in progress; the saved
                // settings are left for the next Play, and the message says so.
                if (!checking && !launching)
                {
                    try
                    {
                        await Setup.PrepareAsync(true);
                        message = "Salvo e aplicado.";
                    }
                    catch (UpdateException exception)
                    {
                        message = exception.Message;
                        error = true;
                    }
                    catch (Exception exception)
                    {
                        message = "Não foi possível aplicar: " + exception.Message;
                        error = true;
                    }
                }
                else
                {
                    message = "Salvo. Vale ao clicar em Jogar.";
                }
            }
            SettingsMessage result = Setup.Describe(gamesOpen);
            result.Message = message;
            result.Error = error;
            return result;
        }

        /// <summary>
        /// Builds a whole new state object on every call rather than changing the old one, so each
        /// publish gets its own snapshot; Version always carries the last manifest version seen,
        /// and a progress of -1 means indeterminate.
        /// </summary>
        private void Show(string phase, string title, string detail = "", double progress = -1.0, bool canPlay = false, bool canRepair = false, bool canRetry = false)
        {
            state = new LauncherState
            {
                Phase = phase,
                Title = title,
                Detail = detail,
                Progress = progress,
                CanPlay = canPlay,
                CanRepair = canRepair,
                CanRetry = canRetry,
                Version = version
            };
            publish(state);
        }

        public async Task CheckAsync(bool repair)
        {
            // Busy calls return silently rather than queueing, so a second click while a check
            // runs has no effect.
            if (checking || launching || openGames.Count > 0)
            {
                return;
            }
            checking = true;
            try
            {
                await CheckCoreAsync(repair);
            }
            finally
            {
                // Reset in finally so a throw out of CheckCoreAsync cannot leave every later check
                // and launch blocked.
                checking = false;
            }
        }

        private async Task CheckCoreAsync(bool repair)
        {
            // Without updateUrl nothing is fetched; the screen goes straight to ready, with Play
            // enabled only if the client is present.
            if (string.IsNullOrWhiteSpace(config.UpdateUrl))
            {
                Show("ready", runner.ClientExists ? "Pronto para jogar" : "Jogo não encontrado", "Atualização automática ainda não configurada (updateUrl no launcher.json).", -1.0, runner.ClientExists, false, false);
                return;
            }
            if (string.IsNullOrWhiteSpace(config.PublicKey))
            {
                Show("error", "Launcher sem chave de verificação", "Falta publicKey no launcher.json: sem ela nada é baixado.", -1.0, runner.ClientExists, false, false);
                return;
            }
            Show("checking", repair ? "Reparando arquivos" : "Procurando atualização", "Conectando ao servidor de atualização...", -1.0, false, false, false);
            // Drops progress reports that come within 120 ms of the last shown one, except reports
            // of the Done phase; the Progress<T> handler runs on the synchronization context
            // captured here, even though Plan runs on the thread pool.
            var throttle = new Throttle(TimeSpan.FromMilliseconds(120.0));
            var speed = new SpeedMeter();
            var progress = new Progress<UpdateProgress>(report =>
            {
                if (!throttle.Ready() && report.Phase != UpdatePhase.Done)
                {
                    return;
                }
                // Example: Done 30 of Total 120 gives 0.25; a Total of 0 gives -1 (indeterminate);
                // Done beyond Total is clamped to 1.
                double progress = report.Total > 0 ? Math.Min(1.0, report.Done / (double)report.Total) : -1.0;
                switch (report.Phase)
                {
                    case UpdatePhase.Checking:
                        Show("checking", repair ? "Reparando arquivos" : "Conferindo arquivos", $"{report.FileIndex} de {report.FileCount}: {report.File}", progress, false, false, false);
                        break;
                    case UpdatePhase.Downloading:
                        Show("downloading", "Baixando atualização", $"{UpdateEngine.Format(report.Done)} de {UpdateEngine.Format(report.Total)}{speed.Describe(report.Done, report.Total)} · arquivo {report.FileIndex} de {report.FileCount}", progress, false, false, false);
                        break;
                    case UpdatePhase.Applying:
                        Show("applying", "Instalando atualização", "Trocando os arquivos...", 1.0, false, false, false);
                        break;
                }
            });
            try
            {
                using var source = UpdateSource.Create(config.UpdateUrl);
                var engine = new UpdateEngine(gameDirectory, source, config.PublicKey);
                Manifest manifest = await engine.FetchManifestAsync();
                // Set before planning, so every later state, error screens included, shows the
                // manifest's version.
                version = manifest.Version;
                if (manifest.Notes != null && manifest.Notes.Count > 0)
                {
                    publishNotes(new NotesMessage
                    {
                        Items = manifest.Notes
                    });
                }
                // Planning reports per-file Checking progress, so it runs on the thread pool via
                // Task.Run.
                UpdatePlan plan = await Task.Run(() => engine.Plan(manifest, repair, progress));
                if (!plan.UpToDate)
                {
                    // Only the runner's detection is checked here, because CheckAsync has already
                    // refused to start while openGames is non-empty.
                    if (runner.IsGameRunning())
                    {
                        throw new UpdateException("Há uma atualização, mas o jogo está aberto. Feche o jogo e clique em Tentar de novo.");
                    }
                    await engine.ApplyAsync(plan, progress);
                    // After files that touch the launcher itself are replaced, the short delay
                    // lets the restarting state reach the screen before restart() is called; the
                    // return skips the ready state.
                    if (plan.TouchesLauncher)
                    {
                        Show("restarting", "Atualizando o launcher", "Reiniciando...", -1.0, false, false, false);
                        await Task.Delay(600);
                        restart();
                        return;
                    }
                }
                Show("ready", "Pronto para jogar", repair ? "Arquivos conferidos." : "Jogo atualizado.", -1.0, true, true, false);
            }
            catch (UpdateException exception)
            {
                // This value is passed as CanPlay: Play stays on only when the error wraps an
                // inner exception that is not InvalidDataException and the client exists; Repair
                // and Retry are always offered.
                bool canRetry = exception.InnerException != null && !(exception.InnerException is InvalidDataException) && runner.ClientExists;
                Show("error", "Não foi possível atualizar", exception.Message, -1.0, canRetry, true, true);
            }
            catch (Exception exception)
            {
                Show("error", "Erro inesperado", exception.Message, -1.0, false, true, true);
            }
        }

        /// <summary>
        /// Quiet background poll. It needs both URL and key, and runs only when idle with the
        /// screen on ready. Any fetch error is swallowed. A full check runs only when the manifest
        /// version differs from the one last seen; since version starts empty, the first manifest
        /// fetched always differs.
        /// </summary>
        public async Task CheckForNewVersionAsync()
        {
            if (string.IsNullOrWhiteSpace(config.UpdateUrl) || string.IsNullOrWhiteSpace(config.PublicKey) || checking || launching || openGames.Count > 0 || state.Phase != "ready")
            {
                return;
            }
            try
            {
                using var source = UpdateSource.Create(config.UpdateUrl);
                Manifest manifest = await new UpdateEngine(gameDirectory, source, config.PublicKey).FetchManifestAsync();
                if (manifest.Version == version)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
            await CheckAsync(false);
        }

        /// <summary>
        /// Runs one session from preparation to exit. RunAsync reports status strings while the
        /// client starts and returns a GameExit after the client ends. who labels the session in
        /// openGames and on the playing screen.
        /// </summary>
        public async Task PlayAsync(string who, Func<Task<string?>> arguments, string? token = null)
        {
            if (checking || launching || !state.CanPlay)
            {
                return;
            }
            launching = true;
            bool opened = false;
            bool failed = false;
            GameExit? exit = null;
            try
            {
                Show("launching", "Abrindo o jogo", who);
                // Passes true only when no session of this controller and no detected client is
                // running.
                LaunchPlan plan = await Setup.PrepareAsync(openGames.Count == 0 && !runner.IsGameRunning());
                exit = await runner.RunAsync(plan, arguments, status =>
                {
                    // On "Jogo aberto" the launch ends here, not when RunAsync returns: launching
                    // is cleared so another Play is accepted, and the session joins openGames. In
                    // sshTunnel mode the window is always sent "minimize"; otherwise it gets the
                    // configured AfterLaunch action.
                    if (status == "Jogo aberto")
                    {
                        opened = true;
                        launching = false;
                        openGames.Add(who);
                        ShowPlaying();
                        afterLaunch(config.Connection.Mode == "sshTunnel" ? "minimize" : config.AfterLaunch);
                    }
                    else
                    {
                        Show("launching", "Abrindo o jogo", status);
                    }
                });
            }
            catch (UpdateException exception)
            {
                failed = true;
                ShowFailure("Não foi possível abrir o jogo", exception.Message, true);
            }
            catch (AccountException exception)
            {
                failed = true;
                ShowFailure("Não foi possível entrar", exception.Message, false);
            }
            catch (Exception exception)
            {
                failed = true;
                ShowFailure("Erro ao abrir o jogo", exception.Message, true);
            }
            finally
            {
                // Also covers failures before the client opened. A session counted as open is
                // removed once RunAsync returns; its launch ended when it opened, and another may
                // be under way now.
                if (opened)
                {
                    openGames.Remove(who);
                }
                else
                {
                    launching = false;
                }
            }
            // ShowFailure has already published the error screen, so no crash check or ready state
            // follows.
            if (failed)
            {
                return;
            }
            // A crash is reported even when other games remain open. Otherwise the screen goes
            // back to playing, or to ready, which then triggers the version poll, unless another
            // launch is under way and shows its own state.
            if (exit != null && CrashReporter.IsCrash(exit))
            {
                await ReportCrashAsync(exit, who, token);
            }
            else if (openGames.Count > 0)
            {
                ShowPlaying();
            }
            else if (!launching)
            {
                Show("ready", "Pronto para jogar", "O jogo foi fechado.", -1.0, true, true, false);
                await CheckForNewVersionAsync();
            }
        }

        /// <summary>
        /// Restores the window and adds the repair hint only when no other session is open. With
        /// reporting disabled, only the error code is shown. Otherwise a sending notice is shown,
        /// then the server's report number; if SendAsync returns no id, a message says the report
        /// goes on the next launcher start.
        /// </summary>
        private async Task ReportCrashAsync(GameExit exit, string who, string? token)
        {
            CrashReport report = crashes.Collect(exit, version, who);
            string error = CrashReporter.Describe(report);
            string hint = openGames.Count == 0 ? " Se continuar acontecendo, use Reparar arquivos." : "";
            if (openGames.Count == 0)
            {
                afterLaunch("restore");
            }
            if (!crashes.Enabled)
            {
                ShowFailure("O jogo fechou por um erro", "Erro " + error + "." + hint, false);
                return;
            }
            ShowFailure("O jogo fechou por um erro", "Erro " + error + ". Enviando o relatório para a equipe...", false);
            long? id = await crashes.SendAsync(report, token);
            ShowFailure("O jogo fechou por um erro", id.HasValue ? $"Erro {error}. A equipe recebeu o relatório nº {id}.{hint}" : "Erro " + error + ". Sem conexão agora: o relatório vai para a equipe na próxima vez que o launcher abrir." + hint, false);
        }

        public Task SendPendingCrashReportsAsync()
        {
            return crashes.SendPendingAsync();
        }

        /// <summary>
        /// Example: openGames ["", "A"] gives the title "2 jogos abertos" and the detail "A"; empty
        /// names count but are not listed. Play stays on so further sessions can start, and Repair
        /// is off.
        /// </summary>
        private void ShowPlaying()
        {
            Show("playing", openGames.Count == 1 ? "Jogando" : string.Format("{0} jogos abertos", openGames.Count), string.Join(", ", openGames.Where(name => name.Length > 0)), -1.0, true, false, false);
        }

        private void ShowFailure(string title, string message, bool retry)
        {
            // Repair, and Retry when asked for, are offered only when no session is open; Play
            // follows whether the client exists.
            Show("error", title, message, -1.0, runner.ClientExists, openGames.Count == 0, retry && openGames.Count == 0);
        }

        private readonly string gameDirectory;
        private readonly LauncherConfig config;
        private readonly GameRunner runner;
        private readonly Action<LauncherState> publish;
        private readonly Action<NotesMessage> publishNotes;
        private readonly Action<string> afterLaunch;
        private readonly Action restart;

        private bool checking;

        private readonly CrashReporter crashes;

        private bool launching;

        private LauncherState state = new LauncherState();

        /// <summary>
        /// Empty until a manifest is fetched; CheckForNewVersionAsync compares against it.
        /// </summary>
        private string version = "";

        /// <summary>
        /// One entry per open session, keyed by who; equal names may appear twice, and Remove drops
        /// one of them per exit.
        /// </summary>
        private readonly List<string> openGames = new List<string>();

        /// <summary>
        /// Keeps (timestamp, bytes) samples from about the last 8 seconds, but never fewer than
        /// two, and measures speed from the oldest sample. Nothing is shown until that sample is 2
        /// s old. Example: 10 MiB in 8 s is 1.25 MiB/s; with 50 MiB left that is 40 s, shown as
        /// "menos de 1 min".
        /// </summary>
        private sealed class SpeedMeter
        {
            public string Describe(long done, long total)
            {
                long now = Stopwatch.GetTimestamp();
                samples.Enqueue((now, done));
                while (samples.Count > 2 && now - samples.Peek().at > Window)
                {
                    samples.Dequeue();
                }
                (long oldest, long oldestBytes) = samples.Peek();
                double elapsed = (now - oldest) / (double)Stopwatch.Frequency;
                if (elapsed < 2.0)
                {
                    return "";
                }
                double perSecond = (done - oldestBytes) / elapsed;
                // A rate under 1 KiB/s shows a waiting notice instead of a huge time estimate.
                if (perSecond < 1024.0)
                {
                    return " · aguardando o servidor";
                }
                double left = (total - done) / perSecond;
                return " · " + UpdateEngine.Format((long)perSecond) + "/s · " + Remaining(left);
            }

            /// <summary>
            /// Minutes are rounded up. Example: 61 s gives "faltam 2 min"; 5400 s gives 1 h plus
            /// ceil(1800/60) = 30, so "faltam 1 h 30 min"; 7170 s rounds 59.5 up to 60 minutes,
            /// which carries over to "faltam 2 h".
            /// </summary>
            private static string Remaining(double seconds)
            {
                if (seconds < 60.0)
                {
                    return "menos de 1 min";
                }
                if (seconds < 3600.0)
                {
                    return string.Format("faltam {0:0} min", Math.Ceiling(seconds / 60.0));
                }
                int hours = (int)(seconds / 3600.0);
                int minutes = (int)Math.Ceiling((seconds - hours * 3600) / 60.0);
                if (minutes == 60)
                {
                    hours++;
                    minutes = 0;
                }
                if (minutes != 0)
                {
                    return string.Format("faltam {0} h {1} min", hours, minutes);
                }
                return string.Format("faltam {0} h", hours);
            }

            private readonly Queue<(long at, long bytes)> samples = new Queue<(long, long)>();
            /// <summary>
            /// Eight seconds, expressed in Stopwatch ticks so it compares directly with
            /// GetTimestamp differences.
            /// </summary>
            private static readonly long Window = 8L * Stopwatch.Frequency;
        }

        /// <summary>
        /// Time gate: Ready returns true at most once per interval and records the time of each
        /// accepted call. last starts at zero, so the first call passes whenever the timestamp
        /// already exceeds one interval.
        /// </summary>
        private sealed class Throttle
        {
            public Throttle(TimeSpan interval)
            {
                // Converts the interval to Stopwatch ticks; 120 ms at a frequency of 10,000,000
                // gives 1,200,000.
                this.interval = (long)(interval.TotalSeconds * Stopwatch.Frequency);
            }

            public bool Ready()
            {
                long now = Stopwatch.GetTimestamp();
                if (now - last < interval)
                {
                    return false;
                }
                last = now;
                return true;
            }

            private readonly long interval;
            private long last;
        }
    }
}
