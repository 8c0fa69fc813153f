// Stand-in for the Risk Of Options mod: its plugin (so the chainloader can load it) and ModSettingsManager,
// which records the options and the icon it is given instead of drawing a settings page.
using System.Collections.Generic;
using BepInEx;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    public static class ModSettingsManager
    {
        public static List<BaseOption> Options { get; } = new List<BaseOption>();
        public static Sprite ModIcon { get; private set; }

        public static void AddOption(BaseOption option) => Options.Add(option);

        public static void SetModIcon(Sprite icon) => ModIcon = icon;
    }
}
