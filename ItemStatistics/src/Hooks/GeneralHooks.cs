/*
 * Feeds per-player statistics from game events and shows them in tooltips. Icon tooltips get the
 * tracker text appended, and the player tooltip on the end-of-run panel shows the player portion
 * instead. The money setter records gold gains. IL patches in projectile firing tag each new
 * projectile with a ProcComponent that records its skill or proc-chain source. Patches in
 * damage-event processing hand each dequeued event, by reference, to the Add* callbacks below. A
 * patch in OnDamageDealt swaps the read of DamageReport.damageDealt for Utils.GetDamageNoOverkill.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using TMPro;
using Lanrania;
using RoR2.UI;
using RoR2.Projectile;
using RoR2.Networking;
using MonoMod.Cil;
using UnityEngine.EventSystems;

namespace ItemStatistics.Hooks;

using Components;
using Storage;

[Hook]
static class GeneralHooks
{
    /// <summary>
    /// Both callbacks take their struct as an in parameter, so the emitted code can push an address
    /// (Ldarga or Ldloca) that matches the delegate signature without copying the struct.
    /// </summary>
    delegate void ProjectileCallback(GameObject newProjectile, in FireProjectileInfo info);
    delegate void DamageEventCallback(in RoR2.Stats.StatManager.DamageEvent damageEvent);

    [Hook(typeof(TooltipProvider), "get_bodyText")]
    static string AppendStatistics_On_TooltipProvider_GetbodyText(Func<TooltipProvider, string> orig, TooltipProvider self)
    {
        var go = self.gameObject;
        // The three icon checks run in order and the first match fills inventory and index; the
        // player-tooltip check runs only when none of them matches.
        if (IconBehaviour.FromItemIcon(go, out var inventory, out var index) || IconBehaviour.FromEquipmentIcon(go, out inventory, out index) || IconBehaviour.FromSkillIcon(go, out inventory, out index)) {
            var tooltip = inventory.GetTrackerTooltip(index);
            // Empty tracker text leaves the game's body text unchanged.
            if (!string.IsNullOrEmpty(tooltip)) {
                return orig(self) + "\n\n" + tooltip;
            }
        } else if (IconBehaviour.FromPlayerTooltip(go, out inventory)) {
            // For the player tooltip the tracker text replaces the original body rather than being
            // appended.
            return inventory.GetPlayerPortionTooltip();
        }

        return orig(self);
    }

    [Hook(typeof(NetworkManagerSystem), nameof(NetworkManagerSystem.Init))]
    static void AddComponent_On_NetworkManagerSystem_Init(Action<NetworkManagerSystem, NetworkManagerConfiguration> orig, NetworkManagerSystem self, NetworkManagerConfiguration config)
    {
        config.PlayerPrefab.AddComponent<TrackModdedUsers>();
        orig(self, config);
    }

    [Hook(typeof(CharacterMaster), "set_money")]
    static void TrackEarned_On_CharacterMaster_SetMoney(Action<CharacterMaster, uint> orig, CharacterMaster self, uint newMoney)
    {
        // Only increases are counted, read against _money before orig runs; for example 100 to 150
        // adds 50. The > guard also keeps the uint subtraction from wrapping on spending.
        if (newMoney > self._money && self.TryGetTrackedInventory(false, out var inventory)) {
            inventory.totals.add_gold(newMoney - self._money);
        }

        orig(self, newMoney);
    }

    [Hook(typeof(GameEndReportPanelController), nameof(GameEndReportPanelController.SetPlayerInfo))]
    static void AddInventory_On_GameEndReportPanelController_SetPlayerInfo(Action<GameEndReportPanelController, RunReport.PlayerInfo, int> orig, GameEndReportPanelController self, RunReport.PlayerInfo playerInfo, int playerIndex)
    {
        // The game's own setup runs first, so the assignments below override what it did.
        orig(self, playerInfo, playerIndex);
        if (playerInfo != null && playerInfo.master) {
            if (self.itemInventoryDisplay) {
                self.itemInventoryDisplay.inventory = playerInfo.master.inventory;
            }
            if (self.playerBodyLabel && playerInfo.master.TryGetTrackedInventory(false, out var inventory)) {
                var locGo = self.playerBodyLabel.transform.parent.gameObject;
                // An existing PlayerTooltip is reused, so repeated calls on the same panel don't
                // stack components.
                if (!locGo.TryGetComponent<PlayerTooltip>(out var playerTooltip)) {
                    playerTooltip = locGo.AddComponent<PlayerTooltip>();
                    playerTooltip.tooltip_provider = locGo.AddComponent<TooltipProvider>();
                    // Alpha is 0 here.
                    playerTooltip.tooltip_provider.bodyColor = new(0.691f, 0.691f, 0.691f, 0);
                    playerTooltip.tooltip_provider.bodyToken = "";
                }
                playerTooltip.tracked_inventory = inventory;
                // The original body index is preferred whenever it isn't None, otherwise the
                // current body index is used.
                playerTooltip.OnMasterUpdated(
                    BodyCatalog.GetBodyPrefabBodyComponent(playerInfo.originalBodyIndex != BodyIndex.None ? playerInfo.originalBodyIndex : playerInfo.bodyIndex),
                    playerInfo.master
                );
            }
        }
    }

    [Hook(typeof(ProjectileManager), nameof(ProjectileManager.FireProjectileServer))]
    static void AddChain_IL_ProjectileManager_FireProjectileServer(ILContext il)
    {
        ILCursor c = new(il);
        // At the first GetComponent call the new projectile GameObject is the receiver on the
        // stack.
        if (c.TryGotoNext(
            a => a.MatchCallOrCallvirt<GameObject>("GetComponent")
            )) {
            // Dup gives the callback its own copy to consume, leaving the original for
            // GetComponent. Argument 1 is then pushed by address to match the in parameter.
            c.Emit(OpCodes.Dup);
            c.Emit(OpCodes.Ldarga, 1);
            c.EmitDelegate<ProjectileCallback>(OnProjectileFired);
        } else log.LogErrorCaller(c, "failed find");
    }

    [Hook(typeof(RoR2.Stats.StatManager), "ProcessDamageEvents")]
    static void DamageAsFloat_IL_StatManager_ProcessDamageEvents(ILContext il)
    {
        ILCursor c = new(il);
        int damageEventIndex = 0;
        // MoveType.After leaves the cursor past the stloc, so the callback sees the event just
        // stored and its local index is captured.
        if (c.TryGotoNext(MoveType.After,
            a => a.MatchCallOrCallvirt(typeof(Queue<RoR2.Stats.StatManager.DamageEvent>).GetMethod(nameof(Queue<RoR2.Stats.StatManager.DamageEvent>.Dequeue))),
            a => a.MatchStloc(out damageEventIndex)
            )) {
            c.Emit(OpCodes.Ldloca, damageEventIndex);
            c.EmitDelegate<DamageEventCallback>(AddGlobalDamage);
        } else log.LogErrorCaller(c, "failed to find damageEventIndex");

        // Each search continues from the last match, so the three inserts below land in order,
        // each just before the game loads that stat's StatDef and inside whatever branch guards
        // it.
        if (c.TryGotoNext(
            a => a.MatchLdsfld(typeof(RoR2.Stats.StatDef), nameof(RoR2.Stats.StatDef.totalDamageTaken))
            )) {
            c.Emit(OpCodes.Ldloca, damageEventIndex);
            c.EmitDelegate<DamageEventCallback>(AddDamageBlocked);
        } else log.LogErrorCaller(c, "Failed to find totalDamageTaken");

        if (c.TryGotoNext(
            a => a.MatchLdsfld(typeof(RoR2.Stats.StatDef), nameof(RoR2.Stats.StatDef.totalDamageDealt))
            )) {
            c.Emit(OpCodes.Ldloca, damageEventIndex);
            c.EmitDelegate<DamageEventCallback>(AddDamageDealt);
        } else log.LogErrorCaller(c, "Failed to find totalDamageDealt");

        if (c.TryGotoNext(
            a => a.MatchLdsfld(typeof(RoR2.Stats.StatDef), nameof(RoR2.Stats.StatDef.totalMinionDamageDealt))
            )) {
            c.Emit(OpCodes.Ldloca, damageEventIndex);
            c.EmitDelegate<DamageEventCallback>(AddMinionDamage);
        } else log.LogErrorCaller(c, "Failed to find totalMinionDamageDealt");
    }

    [Hook(typeof(RoR2.Stats.StatManager), "OnDamageDealt")]
    static void IgnoreOverkill_IL_StatManager_OnDamageDealt(ILContext il)
    {
        ILCursor c = new(il);
        // After the pop the cursor's Next is the instruction that consumed damageDealt. The code
        // then steps back to the ldarg 0 that loaded the report and inserts before it: load the
        // report, call GetDamageNoOverkill, and branch to that instruction. This skips the
        // original load and the pop, so the consumer receives the no-overkill value.
        if (c.TryGotoNext(MoveType.After,
            a => a.MatchLdfld(typeof(DamageReport), nameof(DamageReport.damageDealt))
            )) {
            c.Emit(OpCodes.Pop);
            var next = c.Next;
            if (c.TryGotoPrev(
                a => a.MatchLdarg(0)
                )) {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<DamageReport, float>>(Utils.GetDamageNoOverkill);
                c.Emit(OpCodes.Br, next);
            } else log.LogErrorCaller(c, "Ldarg");
        } else log.LogErrorCaller(c, "damageDealt");
    }

    [Hook(typeof(MPInputModule), nameof(MPInputModule.GetMousePointerEventData))]
    static MPInputModule.MouseState CheckResetKey_On_MPInputModule_GetMousePointerEventData(Func<MPInputModule, int, int, MPInputModule.MouseState> orig, MPInputModule self, int playerid, int mouseIndex)
    {
        var result = orig(self, playerid, mouseIndex);

        if (result is not null && Utilities.IsKeyDown(Config.resetSpamKey.Value, false)) {
            ExecuteEvents.GetEventChain(result.GetButtonState(PointerEventData.InputButton.Left).eventData.buttonData.pointerCurrentRaycast.gameObject,
                ExecuteEvents.s_InternalTransformList);

            foreach (var item in ExecuteEvents.s_InternalTransformList) {
                var icon = item.gameObject.GetComponent<IconBehaviour>();

                if (icon) icon.ResetItem();
            }
        }

        return result;
    }

    [Hook(typeof(ItemIcon), nameof(ItemIcon.ItemClicked))]
    static void BlockDropKey_On_ItemIcon_ItemClicked(Action<ItemIcon> orig, ItemIcon self)
    {
        if (!Input.GetKeyDown(KeyCode.Mouse1) && !Utilities.IsKeyDown(Config.resetSpamKey.Value, false))
            orig(self);
    }

    internal static void OnProjectileFired(GameObject newProjectile, in FireProjectileInfo info)
    {
        if (newProjectile.TryGetComponent<ProcComponent>(out var procComponent)) {
            // The override is stored offset by one so that 0 means none; an override of 1 becomes
            // skill slot 0.
            if (info.lanrania_source_override != 0) {
                procComponent.index = (Index)(SkillSlot)((sbyte)(info.lanrania_source_override - 1));
            }
            // An existing component keeps its index unless overridden and gains a chain built with
            // that index.
            if (CurrentContext.proc_chain.isNotEmpty) {
                procComponent.procChain = new(procComponent.index, CurrentContext.proc_chain);
            }
        } else {
            // An override wins outright and adds no proc chain.
            if (info.lanrania_source_override != 0) {
                newProjectile.AddComponent<ProcComponent>().index = (Index)(SkillSlot)((sbyte)(info.lanrania_source_override - 1));
                return;
            }
            // A null damage type override yields the default value.
            if (info.damageTypeOverride.GetValueOrDefault().IsDamageSourceSkillBased) {
                Index index = info.damageTypeOverride.GetValueOrDefault().damageSource;
                if (index.isNotNone) {
                    newProjectile.AddComponent<ProcComponent>().index = index;
                    return;
                }
            }
            // When no override, skill source or proc chain applies, no component is added.
            if (CurrentContext.proc_chain.isNotEmpty) {
                var comp = newProjectile.AddComponent<ProcComponent>();
                comp.index = CurrentContext.proc_chain.source_index;
                comp.procChain = CurrentContext.proc_chain;
            }
        }
    }

    internal static void AddGlobalDamage(in RoR2.Stats.StatManager.DamageEvent damageEvent)
    {
        // Damage counts unless the victim is a player-team master while friendly fire is off;
        // events without a victim master always count.
        if (!damageEvent.victimMaster || damageEvent.victimMaster.teamIndex != TeamIndex.Player || FriendlyFireManager.friendlyFireMode != FriendlyFireManager.FriendlyFireMode.Off) {
            Totals.global_totals.add_damage(damageEvent.damageDealt);
        }
    }
    internal static void AddDamageBlocked(in RoR2.Stats.StatManager.DamageEvent damageEvent)
    {
        if (damageEvent.victimMaster.TryGetTrackedInventory(false, out var inventory)) {
            inventory.totals.add_blocked(damageEvent.damageDealt);
        }
    }
    internal static void AddDamageDealt(in RoR2.Stats.StatManager.DamageEvent damageEvent)
    {
        if (damageEvent.attackerMaster.TryGetTrackedInventory(false, out var inventory)) {
            inventory.AddTotalDamage(damageEvent.damageDealt);
        }
    }
    internal static void AddMinionDamage(in RoR2.Stats.StatManager.DamageEvent damageEvent)
    {
        if (damageEvent.attackerOwnerMaster.TryGetTrackedInventory(false, out var inventory)) {
            // The attacker's body index is passed so minion damage can be attributed per body.
            inventory.AddMinionDamage(damageEvent.damageDealt, damageEvent.attackerBodyIndex);
        }
    }
}
