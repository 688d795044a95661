using System;

namespace Ralmetra.Launcher.Core
{
    public static class UpdateSource
    {
        /// <summary>
        /// Only an http or https prefix selects HTTP; any other location is read as a folder.
        /// </summary>
        public static IUpdateSource Create(string location) =>
            location.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? (IUpdateSource)new HttpUpdateSource(location)
                : new FolderUpdateSource(location);
    }
}
