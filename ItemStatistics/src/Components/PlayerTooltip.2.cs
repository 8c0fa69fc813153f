using System;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ItemStatistics.Components
{
    class PlayerTooltip : MonoBehaviour
    {
        public TooltipProvider tooltip_provider;
        public ScoreboardStrip strip;
        internal TrackedInventory tracked_inventory;

        internal static void CreateTooltipPrefab(GameObject scoreboardStrip)
        {
            // create empty to parent all the icons we add
            var gameObject = new GameObject("Player Tooltip");
            gameObject.transform.SetParent(scoreboardStrip.transform, false);
            gameObject.layer = RoR2.LayerIndex.ui.intVal;
            var rectTransform = gameObject.AddComponent<RectTransform>();
            // make whole scoreboard strip render tooltips
            // important to do on prefab otherwise ScoreboardStrip Awake will not find it
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = new Vector2(0.25f, 1f);
            rectTransform.sizeDelta = Vector2.one;
            var player_tooltip = gameObject.AddComponent<PlayerTooltip>();
            // assumed always exists, only adding on scoreboard strip prefab
            player_tooltip.strip = scoreboardStrip.GetComponent<ScoreboardStrip>();

            player_tooltip.tooltip_provider = gameObject.AddComponent<TooltipProvider>();
            // last Rebuild calls set title text
            player_tooltip.tooltip_provider.bodyColor = new Color(0.691f, 0.691f, 0.691f, 0.0f);
            player_tooltip.tooltip_provider.bodyToken = "";

            var invisible_image = gameObject.AddComponent<Image>();
            // needed for raycast target
            invisible_image.color = Color.clear;
            // need to update titles every Rebuild()
            Lanrania.HookManager.Hook(typeof(ScoreboardController), nameof(ScoreboardController.Rebuild), (Action<Action<ScoreboardController>, ScoreboardController>)((orig, self) =>
            {
                orig(self);
                foreach (var tooltip in InstanceTracker.GetInstancesList<PlayerTooltip>())
                {
                    if (tooltip.strip)
                        // minor allocations here, :(
                        tooltip.OnMasterUpdated(tooltip.strip.userBody, tooltip.strip.master);
                }
            }));
        }
        
        void Awake()
        {
            // needs to be updated in script
            InstanceTracker.Add(this);
        }

        void OnDestroy()
        {
            InstanceTracker.Remove(this);
        }

        internal void OnMasterUpdated(CharacterBody body, CharacterMaster master)
        {
            if (!body && master && master.bodyPrefab)
                body = master.bodyPrefab.GetComponent<CharacterBody>();
            if (body)
            {
                Color.RGBToHSV(body.bodyColor, out var h, out var s, out var v);
                // reduce value by whatever brightest survivors are
                v = v > 0.7f ? 0.7f : v;
                tooltip_provider.titleColor =
                    Color.HSVToRGB(h, s, v);
            }
            else tooltip_provider.titleColor = Color.gray;
            tooltip_provider.titleColor.a = 0.75f;
            
            if (master && master.playerCharacterMasterController)
                tooltip_provider.overrideTitleText = master.playerCharacterMasterController.GetDisplayName();
            else
                tooltip_provider.overrideTitleText = "";
        }
    }
}
