/*
 * Keeps the BepInEx config file so the itemstatistics_reloadconfig console command can reread it
 * from disk, and sets the mod icon in Risk Of Options when that plugin is loaded.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Lanrania;
using RoR2;
using UnityEngine;

namespace ItemStatistics
{
    internal static class Config
    {
        /// <summary>
        /// Holds the file passed to DoConfig so the reload command can reread it; it stays null
        /// until DoConfig runs.
        /// </summary>
        internal static ConfigFile configFile;

        internal static ConfigEntry<ResetMode> resetOnStackChanged;
        internal static ConfigEntry<KeyboardShortcut> resetSpamKey;
        internal static ConfigEntry<KeyboardShortcut> resetAllKey;

        internal static void DoConfig(ConfigFile bepConfigFile)
        {
            configFile = bepConfigFile;
            // All three entries sit under an empty section name, and Bind keeps any value already
            // in the file, so these defaults apply only when a key is missing.
            resetOnStackChanged = configFile.Bind(string.Empty, "Reset on Stack Changed", ResetMode.Never, "When item stack changes, should its stats automatically be reset? Can right click on item to force a reset. Warning: having this enabled will cause stats to be reset during Mithrix's item steal phase");
            resetSpamKey = configFile.Bind(string.Empty, "Reset Spam Key", new KeyboardShortcut(KeyCode.LeftControl), "Hold this key down to easily reset icons you hover over");
            // The first key is the main key and the rest are modifiers, so the default is F5 while
            // LeftControl is held.
            resetAllKey = configFile.Bind(string.Empty, "Reset All Key", new KeyboardShortcut(KeyCode.F5, KeyCode.LeftControl), "Press this key to reset all trackers in your inventory");

            // Registration with Risk Of Options runs only when that plugin's GUID is among the
            // loaded plugin infos.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
            {
                DoRiskOfOptions();
            }
        }

        /// <summary>
        /// It passes the bound entries, so it must run after DoConfig has assigned them.
        /// </summary>
        internal static void DoRiskOfOptions()
        {
            Lanrania.RiskofOptions.SetSpriteDefaultIcon();

            RiskofOptions.AddOption(resetOnStackChanged);
            RiskofOptions.AddOption(resetSpamKey);
            RiskofOptions.AddOption(resetAllKey);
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

        /// <summary>
        /// Never is the default for Reset on Stack Changed.
        /// </summary>
        internal enum ResetMode
        {
            Never,
            WhenNotInInventory
        }
    }
}
