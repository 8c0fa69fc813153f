// Stand-in for BepInEx.Paths: the game's folders, set by the preloader from the game's root.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ManagedPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            // BepInEx finds Managed inside the game's data folder, while this stub puts it
            // directly under the root.
            ManagedPath = Path.Combine(GameRootPath, "Managed");
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
