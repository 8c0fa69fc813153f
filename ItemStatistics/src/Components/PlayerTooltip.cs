/*
 * Adds a hoverable tooltip area to each scoreboard row and keeps its title in step with that row's
 * player. The area is added to the strip prefab when the scoreboard wakes, so every row built from
 * it carries one. Each live instance registers with InstanceTracker, so a scoreboard rebuild can
 * refresh every title from its strip's body and master.
 */
using Lanrania;
using RoR2;
using RoR2.UI;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ItemStatistics.Components
{
	[Hook]
	internal class PlayerTooltip : MonoBehaviour
	{
		public TooltipProvider tooltip_provider;
		public ScoreboardStrip strip;
		internal TrackedInventory tracked_inventory;

		internal static void CreateTooltipPrefab(GameObject scoreboardStrip)
		{
			var g = new GameObject("Player Tooltip");
			g.transform.SetParent(scoreboardStrip.transform, false);
			g.layer = LayerIndex.ui.intVal;

			var rect = g.AddComponent<RectTransform>();			
			rect.anchorMin = Vector2.zero;
			// The area spans the left quarter of the strip at full height.
			rect.anchorMax = new Vector2(1f / 4f, 1f);
			rect.sizeDelta = Vector2.one;

			var playerTooltip = g.AddComponent<PlayerTooltip>();
			playerTooltip.strip = scoreboardStrip.GetComponent<ScoreboardStrip>();
			playerTooltip.tooltip_provider = g.AddComponent<TooltipProvider>();
			playerTooltip.tooltip_provider.bodyColor = new Color(0.691f, 0.691f, 0.691f, 0f);
			playerTooltip.tooltip_provider.bodyToken = "";

			// A clear Image still receives UI raycasts, which gives the tooltip a surface to be
			// hovered.
			var image = g.AddComponent<Image>();
			image.color = Color.clear;
			var icon_behaviour = g.AddComponent<IconBehaviour>();
			icon_behaviour.type = IndexType.Misc;
		}

		[Hook(typeof(ScoreboardController), nameof(ScoreboardController.Rebuild))]
		static void OnRebuild_On_ScoreboardController_Rebuild(Action<ScoreboardController> orig, ScoreboardController self)
		{
			orig(self);
			foreach (var component in InstanceTracker.GetInstancesList<PlayerTooltip>())
			{
				if (component.strip)
				{
					component.OnMasterUpdated(component.strip.userBody, component.strip.master);
				}
			}
		}

		[Hook(typeof(ScoreboardController), nameof(ScoreboardController.Awake))]
		static void AddComponents_On_ScoreboardController_Awake(Action<ScoreboardController> orig, ScoreboardController self)
		{
			orig(self);
			// The prefab is shared by every scoreboard, so it gets its tooltip only once.
			if (self.stripPrefab && !self.stripPrefab.GetComponentInChildren<PlayerTooltip>())
			{
				PlayerTooltip.CreateTooltipPrefab(self.stripPrefab);
			}
		}

		private void Awake()
		{
			InstanceTracker.Add(this);
		}

		private void OnDestroy()
		{
			InstanceTracker.Remove(this);
		}

		internal void OnMasterUpdated(CharacterBody body, CharacterMaster master)
		{
			// Without a live body, the body prefab supplies the color.
			if (!body && master && master.bodyPrefab)
			{
				body = master.bodyPrefab.GetComponent<CharacterBody>();
			}
			if (body)
			{
				Color.RGBToHSV(body.bodyColor, out float H, out float S, out float V);
				// Value is capped at 0.7 while hue and saturation stay the same; for example, a
				// color at V 0.9 is darkened to 0.7. Alpha is then fixed at 0.75.
				V = V > 0.7f ? 0.7f : V;
				tooltip_provider.titleColor = Color.HSVToRGB(H, S, V);
			}
			else
			{
				tooltip_provider.titleColor = Color.gray;
			}
			tooltip_provider.titleColor.a = 0.75f;

			if (master && master.playerCharacterMasterController)
			{
				tooltip_provider.overrideTitleText = master.playerCharacterMasterController.GetDisplayName();
			}
			else tooltip_provider.overrideTitleText = "";
		}
	}
}
