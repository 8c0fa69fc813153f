// Stand-in for the game's user interface (RoR2.UI in RoR2.dll): HUD, scoreboard, icons, tooltips, the end-of-run
// panel and the input module. Methods the example or tests call run their body through MonoMod's hook chain.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoR2.UI
{
    public struct TooltipContent
    {
        public string bodyToken;
        public string overrideBodyText;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public string bodyToken = "";
        public string overrideTitleText = "";
        public string overrideBodyText = "";
        public Color titleColor = Color.white;
        public Color bodyColor = Color.white;

        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken) : overrideTitleText;

        public string bodyText => (string)Hook.Run(MethodBase.GetCurrentMethod(), new Func<TooltipProvider, string>(self =>
            string.IsNullOrEmpty(self.overrideBodyText) ? Language.GetString(self.bodyToken) : self.overrideBodyText), this);
    }

    public class TooltipController : MonoBehaviour
    {
        public TextMeshProUGUI bodyLabel;
    }

    public class MPEventSystem : EventSystem
    {
        static readonly List<MPEventSystem> instances = new();

        public static IReadOnlyList<MPEventSystem> readOnlyInstancesList => instances;

        public TooltipController currentTooltip;
        public TooltipProvider currentTooltipProvider;

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);
    }

    public class MPInputModule : PointerInputModule
    {
        MouseState mouseState;

        public MouseState GetMousePointerEventData(int playerId, int mouseIndex) => (MouseState)Hook.Run(MethodBase.GetCurrentMethod(), new Func<MPInputModule, int, int, MouseState>((self, p, m) => self.mouseState ??= new MouseState()), this, playerId, mouseIndex);
    }

    public class ItemIcon : MonoBehaviour
    {
        public ItemIndex itemIndex = ItemIndex.None;

        public void ItemClicked() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<ItemIcon>(self => { }), this);
    }

    public class ItemInventoryDisplay : MonoBehaviour
    {
        public GameObject itemIconPrefab;
        private Inventory target;

        /// <summary>Setting it lays out one icon (a copy of itemIconPrefab) per item the inventory holds.</summary>
        public Inventory inventory
        {
            get => target;
            set
            {
                target = value;
                UpdateDisplay();
            }
        }

        public void UpdateDisplay()
        {
            foreach (var icon in GetComponentsInChildren<ItemIcon>())
            {
                Destroy(icon.gameObject);
            }
            for (var item = (ItemIndex)0; target && itemIconPrefab && (int)item < ItemCatalog.itemCount; item++)
            {
                if (target.GetItemCountEffective(item) > 0)
                {
                    var icon = Instantiate(itemIconPrefab, transform).GetComponent<ItemIcon>();
                    icon.itemIndex = item;
                    if (icon.TryGetComponent(out TooltipProvider tooltip))
                    {
                        tooltip.titleToken = ItemCatalog.GetItemDef(item).nameToken;
                    }
                }
            }
        }
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public Inventory targetInventory;
        public DisplayData currentDisplayData;

        public struct DisplayData
        {
            public EquipmentDef equipmentDef;
        }
    }

    public class SkillIcon : MonoBehaviour
    {
        public PlayerCharacterMasterController playerCharacterMasterController;
        public SkillSlot targetSkillSlot = SkillSlot.None;
    }

    public class ScoreboardStrip : MonoBehaviour
    {
        public CharacterMaster master;
        public CharacterBody userBody;
    }

    public class ScoreboardController : MonoBehaviour
    {
        public GameObject stripPrefab;

        public void Awake() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<ScoreboardController>(self => { }), this);

        private void OnEnable() => Rebuild();

        /// <summary>Lays out one strip (made from stripPrefab) per player, showing its master, body, items and equipment.</summary>
        public void Rebuild() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<ScoreboardController>(self => self.RebuildBody()), this);

        private void RebuildBody()
        {
            foreach (var strip in GetComponentsInChildren<ScoreboardStrip>())
            {
                Destroy(strip.gameObject);
            }
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                var strip = Instantiate(stripPrefab, transform).GetComponent<ScoreboardStrip>();
                strip.master = player.master;
                strip.userBody = player.master.GetBody();
                foreach (var display in strip.GetComponentsInChildren<ItemInventoryDisplay>())
                {
                    display.inventory = player.master.inventory;
                }
                foreach (var icon in strip.GetComponentsInChildren<EquipmentIcon>())
                {
                    icon.targetInventory = player.master.inventory;
                    icon.currentDisplayData.equipmentDef = EquipmentCatalog.GetEquipmentDef(player.master.inventory.currentEquipmentIndex);
                }
            }
        }
    }

    public class HUD : MonoBehaviour
    {
        public GameObject scoreboardPanel;

        public void Awake() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<HUD>(self => { }), this);
    }

    public class GameEndReportPanelController : MonoBehaviour
    {
        public ItemInventoryDisplay itemInventoryDisplay;
        public TextMeshProUGUI playerBodyLabel;

        public void SetPlayerInfo(RunReport.PlayerInfo playerInfo, int playerIndex) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<GameEndReportPanelController, RunReport.PlayerInfo, int>((self, info, index) => { }), this, playerInfo, playerIndex);
    }
}
