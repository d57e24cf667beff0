// Stand-in for BepInEx's Paths: the BepInEx and config folders of one host run.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // The real preloader finds these itself; here the host names the game root before anything else.
        public static void SetGameRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
