/*
 * Feeds per-player statistics from game events and shows them in tooltips. Icon tooltips get
 * tracker text appended, and the end-of-run player tooltip shows the player portion, then a
 * labelled line per skill slot unless its strip flag is set. The money setter adds gains to
 * totals.goldEarned, and the player prefab gets a TrackModdedUsers component at network setup. An
 * IL patch in projectile firing tags new projectiles with a ProcComponent that records a skill or
 * proc-chain source. IL patches in damage-event processing read each dequeued event by address
 * into global and per-player totals, and a patch in OnDamageDealt replaces the damageDealt read
 * with Utils.GetDamageNoOverkill.
 */
using BepInEx.Configuration;
using Lanrania;
using HG;
using ItemStatistics.Components;
using ItemStatistics.Patches;
using Mono.Cecil.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.ConVar;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.Stats;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ItemStatistics.Hooks {
    [Hook]
    static class GeneralHooks {
        [Hook(typeof(TooltipProvider), "get_bodyText")]
        static string AppendStatistics_On_TooltipProvider_GetbodyText(Func<TooltipProvider, string> orig, TooltipProvider self) {
            var obj = self.gameObject;

            // The three icon checks run in order and the first match fills tracked and index; the
            // player-tooltip check runs only when none of them matches.
            if (IconBehaviour.FromItemIcon(obj, out TrackedInventory tracked, out Index index)
            || IconBehaviour.FromEquipmentIcon(obj, out tracked, out index)
            || IconBehaviour.FromSkillIcon(obj, out tracked, out index)) {
                var tracker_tooltip = tracked.GetTrackerTooltip(index);

                // Empty tracker text falls through to the unchanged original body at the end.
                if (!String.IsNullOrEmpty(tracker_tooltip))
                    return orig(self) + "\n\n" + tracker_tooltip;
            }
            else if (IconBehaviour.FromPlayerTooltip(obj, out tracked)) {
                var player_tooltip = tracked.GetPlayerPortionTooltip();

                // With strip set, the player portion alone replaces the body text and no skill
                // lines are added.
                if (obj.GetComponent<PlayerTooltip>().strip)
                    return player_tooltip;

                var builder = StringBuilderPool.RentStringBuilder();
                builder.AppendLine(player_tooltip);

                // Walks Primary through Special inclusive and casts each slot to Index; for
                // SkillSlot.Secondary the label token is LOADOUT_SKILL_SECONDARY.
                for (SkillSlot i = SkillSlot.Primary; i <= SkillSlot.Special; i++) {
                    var tracker_tooltip = tracked.GetTrackerTooltip((Index)i);

                    if (!String.IsNullOrEmpty(tracker_tooltip)) {
                        // Only slots with non-empty tracker text get a coloured, localized label
                        // followed by their text on its own line.
                        builder.Append("<color=#93c0ea>").Append(Language.GetString($"LOADOUT_SKILL_{i.ToString().ToUpper()}")).Append(": </color>")
                            .AppendLine(tracker_tooltip);
                    }
                }

                // The string is taken before the builder goes back to the pool, and the builder
                // isn't used after that.
                player_tooltip = builder.ToString();
                StringBuilderPool.ReturnStringBuilder(builder);
                return player_tooltip;
            }

            return orig(self);
        }

        [Hook(typeof(RoR2.Networking.NetworkManagerSystem), nameof(RoR2.Networking.NetworkManagerSystem.Init))]
        static void AddComponent_On_NetworkManagerSystem_Init(Action<RoR2.Networking.NetworkManagerSystem, NetworkManagerConfiguration> orig, RoR2.Networking.NetworkManagerSystem self, NetworkManagerConfiguration config) {
            // The component is added before orig, so the prefab handed on already carries it.
            config.PlayerPrefab.AddComponent<TrackModdedUsers>();

            orig(self, config);
        }

        [Hook(typeof(CharacterMaster), "set_money")]
        static void TrackEarned_On_CharacterMaster_SetMoney(Action<CharacterMaster, uint> orig, CharacterMaster self, uint newMoney) {
            // Only increases count, and _money is read before orig changes it; 100 to 150 adds 50,
            // and the guard keeps the uint subtraction from wrapping when money is spent.
            if (newMoney > self._money && Utils.TryGetTrackedInventory(self, false, out var tracked))
                tracked.totals.goldEarned += (newMoney - self._money);

            orig(self, newMoney);
        }

        [Hook(typeof(GameEndReportPanelController), nameof(GameEndReportPanelController.SetPlayerInfo))]
        static void AddInventory_On_GameEndReportPanelController_SetPlayerInfo(Action<GameEndReportPanelController, RunReport.PlayerInfo, int> orig, GameEndReportPanelController self, RunReport.PlayerInfo playerInfo, int playerIndex) {
            // The game's setup runs first, so the inventory display and tooltip set below override
            // it.
            orig(self, playerInfo, playerIndex);

            // The null-conditional and Unity's bool check skip a null player info or a missing
            // master.
            if (playerInfo?.master) {
                if (self.itemInventoryDisplay)
                    self.itemInventoryDisplay.inventory = playerInfo.master.inventory;

                if (self.playerBodyLabel && Utils.TryGetTrackedInventory(playerInfo.master, false, out var tracked)) {
                    var obj = self.playerBodyLabel.transform.parent.gameObject;

                    // An existing PlayerTooltip is reused, so repeated calls on the same panel add
                    // no extra components.
                    if (!obj.TryGetComponent(out PlayerTooltip tooltip)) {
                        tooltip = obj.AddComponent<PlayerTooltip>();
                        tooltip.tooltip_provider = obj.AddComponent<TooltipProvider>();
                        tooltip.tooltip_provider.bodyColor = new(0.691f, 0.691f, 0.691f, 0.0f);
                        tooltip.tooltip_provider.bodyToken = "";
                    }

                    tooltip.tracked_inventory = tracked;
                    // The original body index is used unless it is None; otherwise the current
                    // body index is used.
                    tooltip.OnMasterUpdated(BodyCatalog.GetBodyPrefabBodyComponent(playerInfo.originalBodyIndex != BodyIndex.None ? playerInfo.originalBodyIndex : playerInfo.bodyIndex), playerInfo.master);
                }
            }
        }

        [Hook(typeof(ProjectileManager), nameof(ProjectileManager.FireProjectileServer))]
        static void AddChain_IL_ProjectileManager_FireProjectileServer(MonoMod.Cil.ILContext il) {
            var c = new MonoMod.Cil.ILCursor(il);

            // At the first GetComponent call, the new projectile GameObject is the receiver on the
            // stack.
            if (c.TryGotoNext(
                    a => a.MatchCallOrCallvirt<GameObject>(nameof(GameObject.GetComponent))
            )) {
                // Dup gives the callback its own copy and leaves the original for GetComponent.
                // Ldarga then pushes argument 1 by address to match the in parameter.
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldarga, 1);
                c.EmitDelegate((GameObject newProjectile, in FireProjectileInfo info) => {
                    // An existing component keeps its index; when a chain is current, it also
                    // gains a chain built with that index.
                    if (newProjectile.TryGetComponent(out ProcComponent procComponent)) {
                        if (CurrentContext.proc_chain.isNotEmpty)
                            procComponent.procChain = new(procComponent.index, CurrentContext.proc_chain);
                    }
                    else {
                        // A null override gives the default value; a skill-based source with a
                        // non-None index yields a component with that index and no chain.
                        if (info.damageTypeOverride.GetValueOrDefault().IsDamageSourceSkillBased) {
                            var index = (Index)info.damageTypeOverride.GetValueOrDefault().damageSource;

                            if (index.isNotNone) {
                                newProjectile.AddComponent<ProcComponent>().index = index;
                                return;
                            }
                        }

                        // Without a skill source, the current chain supplies both index and chain;
                        // with no chain either, nothing is added.
                        if (CurrentContext.proc_chain.isNotEmpty) {
                            var procComponent_0 = newProjectile.AddComponent<ProcComponent>();
                            procComponent_0.index = CurrentContext.proc_chain.source_index;
                            procComponent_0.procChain = CurrentContext.proc_chain;
                        }
                    }
                });
            }
            else log.LogErrorCaller(c, "failed find");
        }

        [Hook(typeof(StatManager), nameof(StatManager.ProcessDamageEvents))]
        static void DamageAsFloat_IL_StatManager_ProcessDamageEvents(MonoMod.Cil.ILContext il) {
            var c = new MonoMod.Cil.ILCursor(il);

            int damageEventIndex = 0;

            // MoveType.After leaves the cursor past the stloc, so the inserted call sees the event
            // just stored and the local's index is captured for the later inserts.
            if (c.TryGotoNext(MonoMod.Cil.MoveType.After,
                    a => a.MatchCallOrCallvirt(typeof(Queue<StatManager.DamageEvent>).GetMethod(nameof(Queue<StatManager.DamageEvent>.Dequeue))),
                    a => a.MatchStloc(out damageEventIndex)
            )) {
                c.Emit(OpCodes.Ldloca, damageEventIndex);
                c.EmitDelegate((in StatManager.DamageEvent damageEvent) => {
                    // Damage counts globally unless the victim is a player-team master while
                    // friendly fire is off; events without a victim master always count.
                    if (!damageEvent.victimMaster || damageEvent.victimMaster.teamIndex != TeamIndex.Player ||
                        FriendlyFireManager.friendlyFireMode != FriendlyFireManager.FriendlyFireMode.Off)
                        Totals.allDamageDealt += damageEvent.damageDealt;
                });
            }
            else log.LogErrorCaller(c, "failed to find damageEventIndex");

            // Each search continues from the previous match, so the inserts land in order, each
            // just before the game loads that stat's StatDef.
            if (c.TryGotoNext(
                    a => a.MatchLdsfld(typeof(StatDef), nameof(StatDef.totalDamageTaken))
            )) {
                c.Emit(OpCodes.Ldloca, damageEventIndex);
                c.EmitDelegate((in StatManager.DamageEvent damageEvent) => {
                    if (Utils.TryGetTrackedInventory(damageEvent.victimMaster, false, out var tracked))
                        tracked.totals.damageTaken += damageEvent.damageDealt;
                });
            }
            else log.LogErrorCaller(c, "Failed to find totalDamageTaken");

            if (c.TryGotoNext(
                    a => a.MatchLdsfld(typeof(StatDef), nameof(StatDef.totalDamageDealt))
            )) {
                c.Emit(OpCodes.Ldloca, damageEventIndex);
                c.EmitDelegate((in StatManager.DamageEvent damageEvent) => {
                    if (Utils.TryGetTrackedInventory(damageEvent.attackerMaster, false, out var tracked))
                        tracked.totals.damageDealt += damageEvent.damageDealt;
                });
            }
            else log.LogErrorCaller(c, "Failed to find totalDamageDealt");

            if (c.TryGotoNext(
                    a => a.MatchLdsfld(typeof(StatDef), nameof(StatDef.totalMinionDamageDealt))
            )) {
                c.Emit(OpCodes.Ldloca, damageEventIndex);
                c.EmitDelegate((in StatManager.DamageEvent damageEvent) => {
                    // Minion damage goes to the owner master's inventory, keyed by the attacking
                    // body's index.
                    if (Utils.TryGetTrackedInventory(damageEvent.attackerOwnerMaster, false, out var tracked))
                        tracked.AddMinionDamage(damageEvent.damageDealt, damageEvent.attackerBodyIndex);
                });
            }
            else log.LogErrorCaller(c, "Failed to find totalMinionDamageDealt");
        }

        [Hook(typeof(StatManager), nameof(StatManager.OnDamageDealt))]
        static void IgnoreOverkill_IL_StatManager_OnDamageDealt(MonoMod.Cil.ILContext il) {
            var c = new MonoMod.Cil.ILCursor(il);

            if (c.TryGotoNext(MonoMod.Cil.MoveType.After,
                    a => a.MatchLdfld(typeof(DamageReport), nameof(DamageReport.damageDealt))
            )) {
                // The pop discards the field value just loaded, and the cursor's Next is the
                // instruction that consumed it.
                c.Emit(OpCodes.Pop);

                var brtarget = c.Next;

                // The new code goes in before the nearest preceding ldarg 0. It loads the report,
                // calls GetDamageNoOverkill and branches past the original load and pop, so the
                // consumer receives the no-overkill value.
                if (c.TryGotoPrev(
                        a => a.MatchLdarg(0)
                )) {
                    c.Emit(OpCodes.Ldarg_0);
                    c.EmitDelegate<Func<DamageReport, float>>(Utils.GetDamageNoOverkill);
                    c.Emit(OpCodes.Br, brtarget);
                }
                else log.LogErrorCaller(c, "Ldarg");
            }
            else log.LogErrorCaller(c, "damageDealt");
        }
    }
}
