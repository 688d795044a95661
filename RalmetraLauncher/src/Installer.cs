/*
 * Installs the launcher into a folder that needs no administrator rights and migrates users from
 * the old DboBeyound name. Problem validates a candidate folder. Install calls it, then creates
 * the work folder, copies the running executable unless it already runs from the target, and
 * creates Desktop and Start Menu shortcuts. Finally, RetireOldName deletes the old executable and
 * swaps old shortcuts for new ones. Shortcut and cleanup errors are swallowed, so Install throws
 * only from validation or the folder and copy steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Ralmetra.Launcher.Core;

namespace Ralmetra.Launcher
{
    // Cópia dentro de uma pasta normal, sem administrador, e atalhos na Área de trabalho e no Menu Iniciar.
    internal static class Installer
    {
        // O jogo (WinAPI) só devolve 150 caracteres de diretório; não devolve erro.
        private const int MaxFolderLength = 150;
        private const string OldFolder = @"C:\DboBeyound";
        private const string OldExecutable = "DboBeyound.exe";
        private const string OldShortcut = "Dbo Beyound.lnk";

        // Quem veio do DBO Beyound instala onde o jogo já estava.
        public static string SuggestedFolder(string configured)
        {
            // Environment variables are expanded before the full path is built, so a value like
            // "%LOCALAPPDATA%\Game" works.
            var folder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));
            // Any error while probing either folder falls back to the configured folder.
            try { if (!IsInstallation(folder) && IsInstallation(OldFolder)) return OldFolder; }
            catch (Exception) { }
            return folder;
        }

        // Remove o executável e os atalhos do nome antigo; onde havia atalho antigo, cria um com o nome novo.
        public static void RetireOldName(string folder, string launcher, string name)
        {
            try
            {
                var old = Path.Combine(folder, OldExecutable);
                // The old executable is kept when it is the launcher now running.
                if (File.Exists(old) && !string.Equals(Path.GetFullPath(old), Path.GetFullPath(launcher), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(old);
                }
            }
            catch (Exception) { }
            foreach (var location in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                try
                {
                    var shortcut = Path.Combine(Environment.GetFolderPath(location), OldShortcut);
                    if (!File.Exists(shortcut)) continue;
                    File.Delete(shortcut);
                    // A new shortcut is created only where an old one existed; a failure in one
                    // location does not stop the other.
                    Shortcut(Path.Combine(Environment.GetFolderPath(location), name + ".lnk"), launcher, folder, name);
                }
                catch (Exception) { }
            }
        }

        public static bool IsInstallation(string folder)
        {
            // Either a Client.exe or the launcher's work folder marks an existing installation.
            return File.Exists(Path.Combine(folder, "Client.exe")) ||
                   Directory.Exists(GamePaths.Work(folder));
        }

        // Null se a pasta pode ser usada para a instalação.
        public static string Problem(string folder)
        {
            string full;
            try { full = Path.GetFullPath(folder); }
            catch (Exception) { return "Pasta inválida."; }
            // Measured on the full path, so a relative input that expands past 150 characters is
            // rejected.
            if (full.Length > MaxFolderLength)
            {
                return string.Format("Caminho longo demais: o jogo aceita pastas com até {0} caracteres.", MaxFolderLength);
            }
            var root = Path.GetPathRoot(full).TrimEnd('\\');
            // "C:\" trims to "C:", the same as its root, so a drive root is rejected.
            if (root.Length == full.TrimEnd('\\').Length) return "Escolha uma pasta, não a raiz do disco.";
            foreach (var location in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var blocked = Environment.GetFolderPath(location);
                // Folders the system does not report come back empty and are skipped.
                if (blocked.Length == 0) continue;
                // Trailing separators stop "C:\Program FilesX" from matching "C:\Program Files" as
                // a prefix.
                if ((full + "\\").StartsWith(blocked + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return "Essa pasta precisa de administrador para o launcher atualizar o jogo. " +
                           "Escolha outra (ex.: C:\\DboNewEra ou D:\\Jogos\\DboNewEra).";
                }
            }
            // A missing or empty folder is fine; a non-empty one is accepted only if it already
            // holds an installation.
            if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any() && !IsInstallation(full))
            {
                return "A pasta não está vazia. Escolha uma pasta vazia, nova ou a de uma instalação do jogo.";
            }
            return null;
        }

        public static string Install(string folder, string name)
        {
            var failure = Problem(folder);
            if (failure != null) throw new UpdateException(failure);
            var target = Path.GetFullPath(folder);
            Directory.CreateDirectory(GamePaths.Work(target));
            var source = Application.ExecutablePath;
            var launcher = Path.Combine(target, Path.GetFileName(source));
            // The copy is skipped when the launcher already runs from the target, since it would
            // overwrite itself.
            if (!string.Equals(Path.GetFullPath(source), launcher, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, launcher, true);
            }
            foreach (var location in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                try
                {
                    Shortcut(Path.Combine(Environment.GetFolderPath(location), name + ".lnk"), launcher, target, name);
                }
                catch (Exception) { }
            }
            // Runs after the new shortcuts exist, so the old ones are removed last.
            RetireOldName(target, launcher, name);
            return launcher;
        }

        // WScript.Shell via late binding: não exige referência de COM no projeto.
        private static void Shortcut(string path, string target, string workingDirectory, string name)
        {
            // Returns null when the ProgID is not registered, which becomes the exception here.
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell indisponível");
            dynamic shell = Activator.CreateInstance(shellType);
            try
            {
                dynamic shortcut = shell.CreateShortcut(path);
                shortcut.TargetPath = target;
                shortcut.WorkingDirectory = workingDirectory;
                // ",0" selects the first icon embedded in the executable.
                shortcut.IconLocation = target + ",0";
                shortcut.Description = name;
                shortcut.Save();
                Marshal.FinalReleaseComObject(shortcut);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        public static void StartInstalled(string launcher)
        {
            // The working directory is the launcher's folder, so its relative paths resolve there.
            Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launcher) });
        }
    }
}
