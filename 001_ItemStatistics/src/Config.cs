/*
 * Keeps the BepInEx config file so the itemstatistics_reloadconfig console command can reread it
 * from disk, and sets the mod icon in Risk Of Options when that plugin is loaded.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;

namespace ItemStatistics
{
    internal static class Config
    {
        static ConfigFile configFile;

        internal static void DoConfig(ConfigFile bepConfigFile)
        {
            configFile = bepConfigFile;
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
            {
                DoRiskOfOptions();
            }
        }

        internal static void DoRiskOfOptions()
        {
            Lanrania.RiskofOptions.SetSpriteDefaultIcon();
        }

        /// <summary>
        /// Requires DoConfig to have run first, since configFile is null until then.
        /// </summary>
        [ConCommand(commandName = "itemstatistics_reloadconfig", flags = ConVarFlags.None, helpText = "Reloads the config file")]
        private static void ReloadConfig(ConCommandArgs args)
        {
            configFile.Reload();
            UnityEngine.Debug.Log($"{nameof(ItemStatistics)} config reloaded");
        }
    }
}
