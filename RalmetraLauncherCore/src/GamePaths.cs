using System;
using System.IO;

namespace Ralmetra.Launcher.Core
{
    public static class GamePaths
    {
        /// <summary>The launcher's own folder inside the game folder; Publisher skips it by this name.</summary>
        public const string WorkFolder = ".ralmetra-launcher";

        public static string Work(string root) { return Path.Combine(root, WorkFolder); }

        public static string Work(string root, string name) { return Path.Combine(root, WorkFolder, name); }

        /// <summary>
        /// "data/a.pak" under "C:\game" gives "C:\game\data\a.pak". An empty or rooted path, or one
        /// that leaves root through "..", is refused, so a manifest never writes outside the game.
        /// </summary>
        public static string Resolve(string root, string relative)
        {
            var top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
                throw new UpdateException("Caminho inválido na pasta do jogo: " + relative);
            var full = Path.GetFullPath(Path.Combine(top, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(top, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("Caminho fora da pasta do jogo: " + relative);
            return full;
        }
    }
}
