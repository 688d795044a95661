/*
 * Prepares the game client for launch and reports its setup state to the launcher UI. One instance
 * holds the game folder, the launcher config and the saved GameSettings. Describe turns these, the
 * Vulkan probe result, the files on disk and the display modes into a SettingsMessage.
 * PrepareAsync applies the same choices as file changes and returns a LaunchPlan. DetectAsync
 * starts the Vulkan probe once and shares it: Describe does not wait for it and sees no Vulkan
 * info until it completes, while PrepareAsync awaits it. Save replaces Settings, so later calls
 * use the new choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Ralmetra.Launcher.Core;
namespace Ralmetra.Launcher
{
    // Comunicação com o jogo: processos DBO New Era, DirectX, Vulkan, idioma, resolução e opções.
    // Corre a detecção de Vulkan uma única vez e responde quando já terminou.
    internal sealed class GameSetup
    {
        private readonly string gameDirectory;
        private readonly LauncherConfig config;
        /// <summary>
        /// Cached probe task. It stays null until DetectAsync is first called, and every later call
        /// reuses it.
        /// </summary>
        private Task<VulkanInfo> detection;

        public GameSetup(string gameDirectory, LauncherConfig config)
        {
            this.gameDirectory = gameDirectory;
            this.config = config;
            Settings = GameSettings.Load(gameDirectory);
        }

        public GameSettings Settings { get; private set; }

        public VulkanInfo Vulkan
        {
            // Returns null while the probe is still running, has faulted or was cancelled, or was
            // never started, so reading this never blocks.
            get { return detection != null && detection.Status == TaskStatus.RanToCompletion ? detection.Result : null; }
        }

        public string ExecutablePath(ClientArchitecture architecture)
        {
            // Only X64 picks GameExecutable; any other value resolves the 32-bit path from
            // GameExecutable32.
            return GamePaths.Resolve(gameDirectory, architecture == ClientArchitecture.X64 ? config.GameExecutable : config.GameExecutable32);
        }

        public IEnumerable<string> Executables()
        {
            yield return ExecutablePath(ClientArchitecture.X64);
            // The x64 path is yielded even when the file is absent; the 32-bit path is yielded
            // only when one is configured.
            if (!string.IsNullOrWhiteSpace(config.GameExecutable32)) yield return ExecutablePath(ClientArchitecture.X32);
        }

        private bool Exists(ClientArchitecture architecture)
        {
            // A blank 32-bit setting counts as absent without touching the disk; x64 is judged by
            // file existence alone.
            return (architecture != ClientArchitecture.X32 || !string.IsNullOrWhiteSpace(config.GameExecutable32))
                   && File.Exists(ExecutablePath(architecture));
        }

        public bool ClientExists
        {
            get { return Exists(ClientArchitecture.X64) || Exists(ClientArchitecture.X32); }
        }

        public Task<VulkanInfo> DetectAsync()
        {
            // The first call starts the probe and stores its task; later calls get the same task,
            // finished or not.
            return detection ?? (detection = VulkanProbe.DetectAsync());
        }

        private ClientArchitecture? Architecture()
        {
            // Combines the saved choice, the OS bitness and which executables exist. A null result
            // means no usable client, which PrepareAsync turns into an error.
            return ClientSetup.ResolveArchitecture(Settings.Architecture,
                                                   Environment.Is64BitOperatingSystem,
                                                   Exists(ClientArchitecture.X64),
                                                   Exists(ClientArchitecture.X32));
        }

        // O que está disponível é manifesto do cliente, não a tradução do SO.
        private string LanguagesFolder
        {
            get { return GamePaths.Resolve(gameDirectory, config.LanguagesFolder); }
        }

        private List<string> AvailableLanguages()
        {
            // A blank config folder means no languages are offered, so language resolution gets an
            // empty list.
            return string.IsNullOrWhiteSpace(config.LanguagesFolder)
                   ? new List<string>()
                   : ClientSetup.AvailableLanguages(LanguagesFolder);
        }

        private string DxvkSource(ClientArchitecture architecture)
        {
            // Example: with Folder "dxvk" and X64 this resolves "dxvk/x64/d3d9.dll" under the game
            // directory.
            return GamePaths.Resolve(gameDirectory, config.Dxvk.Folder + (architecture == ClientArchitecture.X64 ? "/x64/" : "/x32/") + "d3d9.dll");
        }

        private bool VulkanReady(ClientArchitecture architecture, VulkanInfo vulkan)
        {
            // A 32-bit client also needs the 32-bit Vulkan loader reported by the probe.
            return vulkan != null && vulkan.Ready && (architecture == ClientArchitecture.X64 || vulkan.Loader32);
        }

        private bool UseDxvk(ClientArchitecture architecture, VulkanInfo vulkan)
        {
            // ClientSetup makes the decision from the saved graphics preference, Vulkan readiness
            // and whether the DLL for this bitness is shipped.
            return ClientSetup.UseDxvk(Settings.Graphics, VulkanReady(architecture, vulkan), File.Exists(DxvkSource(architecture)));
        }

        public SettingsMessage Describe(bool pending)
        {
            var architecture = Architecture();
            var vulkan = Vulkan;
            var installed = AvailableLanguages();
            var message = new SettingsMessage
            {
                Graphics = Settings.Graphics,
                Language = Settings.Language,
                Architecture = Settings.Architecture,
                DxvkHud = Settings.DxvkHud
            };
            // Without a resolvable architecture the effective renderer is reported as directx.
            message.EffectiveGraphics = architecture.HasValue && UseDxvk(architecture.Value, vulkan) ? "vulkan" : "directx";
            // Empty string when no installed language can be resolved.
            message.EffectiveLanguage = ClientSetup.ResolveLanguage(Settings.Language, installed, CultureInfo.CurrentUICulture) ?? "";
            message.EffectiveArchitecture = architecture == ClientArchitecture.X64 ? "x64" : architecture == ClientArchitecture.X32 ? "x32" : "";
            message.Vulkan = vulkan;
            message.DxvkVersion = config.Dxvk.Version;
            message.Languages = installed.Select(id =>
            {
                // Names from launcher.json win, then the built-in table, then the raw id. An id
                // such as "xx" with neither is shown as "xx".
                var known = config.Languages.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
                return new LanguageOption
                {
                    Id = id,
                    Name = known?.Name ?? (DefaultNames.TryGetValue(id, out var name) ? name : id)
                };
            }).ToList();
            message.Os64 = Environment.Is64BitOperatingSystem;
            // Both flags are reported whatever architecture was chosen, so the UI can show each
            // option.
            message.HasX64 = Exists(ClientArchitecture.X64);
            message.HasX32 = Exists(ClientArchitecture.X32);
            message.DxvkX64 = File.Exists(DxvkSource(ClientArchitecture.X64));
            message.DxvkX32 = File.Exists(DxvkSource(ClientArchitecture.X32));
            message.Pending = pending;
            message.Options = ClientOptionsFile.Read(gameDirectory);
            message.Resolutions = DisplayModes.List();
            message.Desktop = DisplayModes.Desktop();
            return message;
        }

        public void Save(GameSettings settings)
        {
            // The write comes first, so a failed save leaves the previous Settings in memory.
            settings.Normalized().Save(gameDirectory);
            Settings = settings;
        }

        public bool SaveOptions(ClientOptions options)
        {
            return ClientOptionsFile.Write(gameDirectory, options);
        }

        // Aponta o servidor, instala ou remove o DXVK, sincroniza o idioma e monta o processo.
        public async Task<LaunchPlan> PrepareAsync(bool filesFree)
        {
            var architecture = Architecture();
            if (!architecture.HasValue)
            {
                // The message names the 64-bit executable setting even when neither client exists.
                throw new UpdateException(config.GameExecutable + " não foi encontrado na pasta do jogo.");
            }
            // Awaits the shared probe, so the launch waits for detection to finish.
            var vulkan = await DetectAsync();
            var plan = new LaunchPlan { Executable = ExecutablePath(architecture.Value) };
            var folder = Path.GetDirectoryName(plan.Executable);
            var known = config.Dxvk.AllKnown().ToList();
            // In sshTunnel mode, or with a blank host, ConfigOptions.xml is left untouched.
            if (config.Connection.Mode != "sshTunnel" && !string.IsNullOrWhiteSpace(config.Server.Host))
            {
                try
                {
                    ClientSetup.PointServer(Path.Combine(gameDirectory, "ConfigOptions.xml"),
                                            config.Server.Host.Trim(),
                                            config.Server.Port);
                }
                catch (Exception exception)
                {
                    // Any failure is wrapped so the caller sees a single UpdateException type,
                    // with the cause kept as inner exception.
                    throw new UpdateException("Não foi possível gravar o endereço do servidor no ConfigOptions.xml: " + exception.Message, exception);
                }
            }
            // DXVK and language files change only when filesFree is true; otherwise the plan is
            // built from whatever is already on disk.
            if (filesFree)
            {
                if (UseDxvk(architecture.Value, vulkan))
                {
                    // The expected SHA-256 is chosen by bitness; the known list lets install and
                    // removal recognise any known DXVK DLL.
                    ClientSetup.InstallDxvk(folder, DxvkSource(architecture.Value),
                                            config.Dxvk.Sha256(architecture.Value == ClientArchitecture.X64), known);
                }
                else ClientSetup.RemoveDxvk(folder, known);
                // Deixar uma DLL para trás num cliente irmão enganaria o outro executável do mesmo jogo.
                var other = architecture.Value == ClientArchitecture.X64 ? ClientArchitecture.X32 : ClientArchitecture.X64;
                if (Exists(other))
                {
                    var otherFolder = Path.GetDirectoryName(ExecutablePath(other));
                    // Skipped when both executables share one folder, because that folder was just
                    // set up for the chosen client.
                    if (!string.Equals(otherFolder, folder, StringComparison.OrdinalIgnoreCase)) ClientSetup.RemoveDxvk(otherFolder, known);
                }
                // Resolved the same way as in Describe, so the launch uses the language shown as
                // effective.
                var language = ClientSetup.ResolveLanguage(Settings.Language, AvailableLanguages(), CultureInfo.CurrentUICulture);
                if (language != null)
                {
                    // Synchronises the game's pack folder with the chosen language's folder.
                    ClientSetup.SyncLanguage(GamePaths.Resolve(gameDirectory, "pack"), Path.Combine(LanguagesFolder, language));
                }
            }
            // Checked on disk whatever filesFree is, so a DXVK DLL left from an earlier launch
            // still gets logging.
            if (ClientSetup.HasDxvk(folder, known))
            {
                var logs = GamePaths.Work(gameDirectory, "logs");
                Directory.CreateDirectory(logs);
                plan.Environment["DXVK_LOG_PATH"] = logs;
                // The HUD is only enabled when DXVK is present.
                if (Settings.DxvkHud) plan.Environment["DXVK_HUD"] = "devinfo,fps,frametimes,gpuload";
            }
            return plan;
        }

        // Nomes que não dependam de internet.
        private static readonly Dictionary<string, string> DefaultNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["pt-BR"] = "Português (Brasil)",
            ["en"] = "English",
            ["es"] = "Español",
            ["fr"] = "Français",
            ["pl"] = "Polski",
            ["ko"] = "한국어",
            ["zh-CN"] = "中文（简体）",
            ["zh-HK"] = "中文（香港）",
            ["zh-TW"] = "中文（台灣）"
        };
    }
}
