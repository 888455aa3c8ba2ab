/*
 * Shapes of manifest.json. The launcher section gives a version, an installer path and a SHA-256
 * hash; the game section gives a version and a file list, and MainWindow takes the game zip's
 * expected hash from the first entry. Version strings must parse as System.Version.
 */
using System.Collections.Generic;

namespace DragonKill.Launcher.Services
{
    public class ManifestData
    {
        public LauncherSection Launcher { get; set; }
        public GameSection Game { get; set; }
    }

    public class LauncherSection
    {
        public string Version { get; set; }
        public string Installer { get; set; }
        public string Hash { get; set; }
    }

    public class GameSection
    {
        public string Version { get; set; }
        public List<GameFile> Files { get; set; }
    }

    public class GameFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
    }
}
