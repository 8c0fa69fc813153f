/*
 * Counts item activity by patching game methods and crediting each event to the player who carries
 * the item. Methods marked with Hook do this in one of two ways. Some rewrite IL through an
 * ILCursor, inserting delegates that call AddAttempt, AddSuccess or AddGold on the
 * TrackedInventory found for a master. Others wrap the original call and count around its result.
 * Heal and barrier sites are handed to HCHeal, attacks built inside a hooked method get an item
 * source through ILExtensions, and some wrappers run the original inside a ChainContext or set
 * GEMHooks.on_death_proc_chain so that what follows is tied to the item. When an IL pattern is not
 * found, the hook logs an error.
 */
using BepInEx.Configuration;
using Lanrania;
using EntityStates;
using EntityStates.CaptainDefenseMatrixItem;
using EntityStates.DroneWeaponsChainGun;
using EntityStates.FriendUnit;
using EntityStates.Headstompers;
using EntityStates.TeleporterHealNovaController;
using HG;
using ItemStatistics.Components;
using ItemStatistics.Storage;
using MonoMod.Cil;
using RiskOfOptions.OptionConfigs;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Networking;
using Mono.Cecil.Cil;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace ItemStatistics.Hooks {
    [Hook]
    static class ItemHooks {
        /// <summary>
        /// Shallow copier for DamageInfo, built once by the static constructor; the Runic Lens
        /// wrapper uses it so it can set source_inflictor on a copy instead of on the caller's
        /// object.
        /// </summary>
        static readonly Func<DamageInfo, DamageInfo> clone_damageinfo;

        static ItemHooks() {
            // The emitted method creates a DamageInfo with its parameterless constructor and
            // copies every instance field from the argument, public or not. Passing true as the
            // last argument skips visibility checks so private fields can be read and written.
            // Reference-type fields are copied as references, so the copy shares whatever objects
            // they point to.
            var dm = new DynamicMethod("clone_damageinfo", typeof(DamageInfo), new Type[] { typeof(DamageInfo) }, true);
            var ilg = dm.GetILGenerator();
            ilg.Emit(System.Reflection.Emit.OpCodes.Newobj, typeof(DamageInfo).GetConstructor(Type.EmptyTypes));
            // Each pass leaves the stack as it found it: the new object is duplicated, the copy is
            // consumed by Stfld, and the original stays on the stack for the next field and
            // finally for Ret.
            foreach (FieldInfo field in typeof(DamageInfo).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                ilg.Emit(System.Reflection.Emit.OpCodes.Dup); // object to set fields on
                ilg.Emit(System.Reflection.Emit.OpCodes.Ldarg_0); // object to get fields from
                ilg.Emit(System.Reflection.Emit.OpCodes.Ldfld, field); // get field
                ilg.Emit(System.Reflection.Emit.OpCodes.Stfld, field); // set field
            }
            ilg.Emit(System.Reflection.Emit.OpCodes.Ret);
            clone_damageinfo = (Func<DamageInfo, DamageInfo>)dm.CreateDelegate(typeof(Func<DamageInfo, DamageInfo>));
        }

        /// <summary>
        /// Patches only the first HealthComponent.Heal call in each method. Just before that call,
        /// the component running the method is pushed and handed to a delegate that consumes it, so
        /// the Heal arguments already on the stack are untouched. If the component has a
        /// ProcComponent, its index is written to HCHeal.healIndex before the heal happens;
        /// otherwise healIndex keeps whatever value it had.
        /// </summary>
        [Hook(typeof(HealingWard), nameof(HealingWard.HealOccupants))]
        [Hook(typeof(HealthPickup), nameof(HealthPickup.OnTriggerStay))]
        static void Track_IL_HealingWard_HealOccupants(ILContext il) {
            ILCursor c = new ILCursor(il);
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>("Heal"))) {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Action<Component>>(self => {
                    if (self.TryGetComponent(out ProcComponent self_proc)) {
                        HCHeal.healIndex = self_proc.index;
                    }
                });
            } else {
                log.LogErrorCaller(c, "HealingWard");
            }
        }

        [Hook(typeof(CharacterBody), nameof(CharacterBody.RemoveBuffInternal))]
        static void Medkit_IL_CharacterBody_RemoveBuff(ILContext il) {
            ILCursor c = new ILCursor(il);
            // Heal attribution for Medkit starts from the point where the MedkitHeal buff is
            // loaded in RemoveBuffInternal; if that load is not found, nothing is patched and
            // nothing is logged.
            if (c.TryGoToLdsfld(typeof(RoR2.RoR2Content.Buffs), nameof(RoR2.RoR2Content.Buffs.MedkitHeal), MoveType.Before)) {
                HCHeal.FindHealAndTrack(c, ILExtensions.RoR2Item, "Medkit", false);
            }
        }

        [Hook(typeof(MushroomVoidBehavior), nameof(MushroomVoidBehavior.FixedUpdate))]
        static void WeepingFungus_IL_MushroomVoidBehavior_FixedUpdate(ILContext il) {
            HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.DLC1Item, "MushroomVoid");
        }

        [Hook(typeof(TeleporterHealNovaPulse.HealPulse), nameof(TeleporterHealNovaPulse.HealPulse.HealTarget))]
        static void LeptonDaisy_IL_HealPulse_HealTarget(ILContext il) {
            HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.RoR2Item, "TPHealingNova");
        }

        /// <summary>
        /// Tick both heals and deals damage, so heal tracking and DamageInfo source tagging are
        /// both applied to the same method under "SiphonOnLowHealth".
        /// </summary>
        [Hook(typeof(SiphonNearbyController), nameof(SiphonNearbyController.Tick))]
        static void MiredUrn_IL_SiphonNearbyController_Tick(ILContext il) {
            HCHeal.IL_FindHealAndTrack(il, ILExtensions.RoR2Item, "SiphonOnLowHealth");
            ILExtensions.IL_AddSourceToAttack<DamageInfo>(il, ILExtensions.RoR2Item, "SiphonOnLowHealth");
        }

        [Hook(typeof(ShockNearbyBodyBehavior), nameof(ShockNearbyBodyBehavior.FixedUpdate))]
        static void TeslaCoil_IL_ShockNearbyBodyBehavior_FixedUpdate(ILContext il) {
            ILExtensions.IL_AddSourceToAttack<LightningOrb>(il, ILExtensions.RoR2Item, "ShockNearby");
        }

        /// <summary>
        /// The DevilOrb created in ServerFixedUpdate is credited to NovaOnHeal, while the same orb
        /// type is credited to SprintWisp in the next hook, because each hook patches only its own
        /// method.
        /// </summary>
        [Hook(typeof(HealthComponent), nameof(HealthComponent.ServerFixedUpdate))]
        static void NkuhanasOpinion_IL_HealthComponent_ServerFixedUpdate(ILContext il) {
            ILExtensions.IL_AddSourceToAttack<DevilOrb>(il, ILExtensions.RoR2Item, "NovaOnHeal");
        }

        [Hook(typeof(SprintWispBodyBehavior), nameof(SprintWispBodyBehavior.Fire))]
        static void LittleDisciple_IL_SprintWispBodyBehavior_Fire(ILContext il) {
            ILExtensions.IL_AddSourceToAttack<DevilOrb>(il, ILExtensions.RoR2Item, "SprintWisp");
        }

        /// <summary>
        /// Drone parts get two hooks, both under "DroneWeapons": one for the chain gun orbs fired
        /// on entering FireChainGun, and one for the micro missile orbs from OnEnemyHit.
        /// </summary>
        [Hook(typeof(FireChainGun), nameof(FireChainGun.OnEnter))]
        static void DroneParts_IL_ChainGunOrb_OnArrival(ILContext il) {
            ILExtensions.IL_AddSourceToAttack<ChainGunOrb>(il, ILExtensions.DLC1Item, "DroneWeapons");
        }

        [Hook(typeof(DroneWeaponsBoostBehavior), nameof(DroneWeaponsBoostBehavior.OnEnemyHit))]
        static void DroneParts_IL_DroneWeaponsBoostBehavior_OnEnemyHit(ILContext il) {
            ILExtensions.IL_AddSourceToAttack<MicroMissileOrb>(il, ILExtensions.DLC1Item, "DroneWeapons");
        }

        [Hook(typeof(AmmoPickup), nameof(AmmoPickup.OnTriggerStay))]
        static void Bandolier_IL_AmmoPickup_OnTriggerStay(ILContext il) {
            ILCursor c = new ILCursor(il);

            // Before ApplyAmmoPack runs, its SkillLocator is on top of the stack; Dup gives the
            // delegate its own copy so the call still receives the original.
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<SkillLocator>("ApplyAmmoPack"))) {
                c.Emit(OpCodes.Dup);
                c.EmitDelegate<Action<SkillLocator>>(skillLocator => {
                    // A success is counted only when the collector's master has a tracked
                    // inventory with an effective Bandolier count above zero, so picking up ammo
                    // without the item counts nothing.
                    if (Utils.TryGetTrackedInventory(skillLocator.GetComponent<CharacterBody>().master, false, out TrackedInventory trackedInventory)) {
                        if (trackedInventory.inventory.GetItemCountEffective(RoR2Content.Items.Bandolier.itemIndex) > 0) {
                            trackedInventory.AddSuccess(RoR2Content.Items.Bandolier);
                        }
                    }
                });
            }else {
                log.error("IL error for Bandolier");
            }
        }

        [Hook(typeof(MoneyPickup), nameof(MoneyPickup.OnTriggerStay))]
        static void GhorsTome_IL_MoneyPickup_OnTriggerStay(ILContext il) {
            ILCursor c = new ILCursor(il);

            // The cursor sits just before the load of this.goldReward, with a TeamIndex on top of
            // the stack. Dup copies that TeamIndex, then this and goldReward are pushed, and the
            // delegate consumes all three, leaving the original TeamIndex for the game's own code.
            if (c.TryGotoNext(a => a.MatchLdarg(0), a => a.MatchLdfld<MoneyPickup>(nameof(MoneyPickup.goldReward)))) {
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldarg_0);
                c.Emit(OpCodes.Ldarg_0);
                c.Emit(OpCodes.Ldfld, typeof(MoneyPickup).GetField(nameof(MoneyPickup.goldReward)));
                c.EmitDelegate<Action<TeamIndex, MoneyPickup, int>>((teamIndex, self, goldReward) => {
                    // Pickups without a ProcComponent, or whose index is none, are not credited.
                    // Otherwise every member of the team whose inventory holds the indexed item is
                    // credited the full reward: with a 25 gold reward and two members holding the
                    // item, each gets 25 added. Members without a body are skipped.
                    if (self.TryGetComponent(out ProcComponent self_proc) && !self_proc.index.isNone) {
                        foreach (TeamComponent teamMember in TeamComponent.GetTeamMembers(teamIndex)) {
                            if (teamMember.body != null && Utils.TryGetTrackedInventory(teamMember.body.master, false, out TrackedInventory inventory) && Utils.HasIndex(inventory.inventory, self_proc.index)) {
                                inventory.AddGold(self_proc.index, goldReward);
                            }
                        }
                    }
                });
            }else {
                log.error("IL error for Ghors Tome");
            }
        }

        [Hook(typeof(DefenseMatrixOn), nameof(DefenseMatrixOn.DeleteNearbyProjectile))]
        static void Microbots_IL_DefenseMatrixOn_DeleteNearbyProjectile(ILContext il) {
            ILCursor c = new ILCursor(il);

            // Inserted just before EntityState.Destroy, with this pushed and then consumed so that
            // Destroy's argument stays in place. Each deleted projectile counts one
            // CaptainDefenseMatrix success for the attached body's master.
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<EntityState>("Destroy"))) {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Action<DefenseMatrixOn>>(self => {
                    if (Utils.TryGetTrackedInventory(self.attachedBody.master, true, out TrackedInventory inventory)) {
                        inventory.AddSuccess(RoR2Content.Items.CaptainDefenseMatrix);
                    }
                });
            } else {
                log.error("Failed IL for Microbots\n" + c);
            }
        }

        [Hook]
        static void GenericEulogy() {
            // Applies the same IL manipulator to the overload that takes a list of UniquePickup,
            // so rolls made through either overload are counted.
            HookManager.Hook(new Action<List<UniquePickup>, Xoroshiro128Plus>(RoR2.Items.RandomlyLunarUtils.CheckForLunarReplacementUniqueArray), Eulogy_IL_RandomlyLunarUtils_CheckForLunarReplacement);
        }

        [Hook(typeof(RoR2.Items.RandomlyLunarUtils), nameof(RoR2.Items.RandomlyLunarUtils.CheckForLunarReplacement), new Type[] { typeof(RoR2.UniquePickup), typeof(Xoroshiro128Plus) })]
        static void Eulogy_IL_RandomlyLunarUtils_CheckForLunarReplacement(ILContext il) {
            ILCursor c = new ILCursor(il);

            // The attempt delegate goes right before the random float is drawn, so every roll
            // counts as an attempt. It takes nothing from the stack and leaves nothing on it, so
            // the RNG instance stays in place for the call.
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<Xoroshiro128Plus>("get_nextNormalizedFloat"))) {
                c.EmitDelegate<Action>(ILOnTestEulogy);
                // The second delegate is placed right after the first bge or bge.un after the roll,
                // so it runs only on the fall-through path where the roll passed. If this second
                // search fails, the attempt delegate is already inserted when the error is logged.
                if (c.TryGotoNext(MoveType.After, a => a.MatchBgeUn(out _) || a.MatchBge(out _))) {
                    c.EmitDelegate<Action>(ILOnEulogy);
                } else {
                    log.error($"Failed IL hook Eulogy\n{c}");
                }
            } else {
                log.error($"Failed IL hook Eulogy\n{c}");
            }
        }

        /// <summary>
        /// Each player team member whose master has a tracked inventory holding RandomlyLunar gets
        /// one attempt per roll. With three such players, a single roll adds three attempts, one to
        /// each player.
        /// </summary>
        internal static void ILOnTestEulogy() {
            foreach (TeamComponent teamMember in TeamComponent.GetTeamMembers(TeamIndex.Player)) {
                if (Utils.TryGetTrackedInventory(teamMember.body.master, false, out TrackedInventory targetInventory)
                    && Utils.HasItem(targetInventory.inventory, DLC1Content.Items.RandomlyLunar.itemIndex)) {
                    targetInventory.AddAttempt(DLC1Content.Items.RandomlyLunar);
                }
            }
        }

        /// <summary>
        /// Credits one success per call to the same set of players that ILOnTestEulogy selects.
        /// </summary>
        internal static void ILOnEulogy() {
            foreach (TeamComponent teamMember in TeamComponent.GetTeamMembers(TeamIndex.Player)) {
                if (Utils.TryGetTrackedInventory(teamMember.body.master, false, out TrackedInventory targetInventory)
                    && Utils.HasItem(targetInventory.inventory, DLC1Content.Items.RandomlyLunar.itemIndex)) {
                    targetInventory.AddSuccess(DLC1Content.Items.RandomlyLunar);
                }
            }
        }

        [Hook(typeof(RoR2.Util), nameof(RoR2.Util.TryToCreateGhost))]
        static void HappiestMask_IL_Util_TryToCreateGhost(ILContext il) {
            ILCursor c = new ILCursor(il);

            // GetComponents must come after the GetBody call. Dup copies the Component that
            // GetComponents is about to be called on, and the delegate consumes that copy.
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<CharacterMaster>("GetBody"))
                && c.TryGotoNext(a => a.MatchCallOrCallvirt<Component>("GetComponents"))) {
                c.Emit(OpCodes.Dup);
                c.EmitDelegate<Action<Component>>(body => {
                    // Every call adds a new MinionComponent to the ghost body's object and sets
                    // its index to GhostOnKill.
                    body.gameObject.AddComponent<MinionComponent>().index = (Index)RoR2Content.Items.GhostOnKill;
                });
            } else {
                log.error($"Failed to IL hook Happiest Mask\n{c}");
            }
        }

        [Hook(typeof(GhostUtilitySkillState), nameof(GhostUtilitySkillState.FixedUpdate))]
        static void Strides_IL_GhostUtilitySkillState_FixedUpdate(ILContext il) {
            // Heals made in this state are keyed by ILExtensions.TypeSkill and "Utility" rather
            // than by an item type.
            HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.TypeSkill, "Utility");
        }

        [Hook(typeof(HeadstompersFall), nameof(HeadstompersFall.DoStompExplosionAuthority))]
        static void HeadStompers_IL_HeadstompersFall_DoStompExplosionAuthority(ILContext il) {
            ILExtensions.IL_AddSourceToAttack<BlastAttack>(il, ILExtensions.RoR2Item, "FallBoots");
        }

        [Hook(typeof(PurchaseInteraction), nameof(PurchaseInteraction.OnInteractionBegin))]
        static void SaleStar_IL_PurchaseInteraction_OnInteractionBegin(ILContext il) {
            ILCursor c = new ILCursor(il);
            // First throws if the method has no local whose type name is CharacterBody, which
            // fails the whole hook before any pattern is searched.
            VariableDefinition body = il.Body.Variables.First(a => a.VariableType.Name == nameof(CharacterBody));
            if (c.TryGotoNext(
                a => a.MatchStfld<ChestBehavior>(nameof(ChestBehavior.dropCount))
            )) {
                // The new dropCount is duplicated just before it is stored into ChestBehavior, so
                // the delegate sees it along with the interacting body. Only the ChestBehavior
                // store is required; the RouletteChestController store is patched only if it
                // follows.
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldloc, body);
                c.EmitDelegate<Action<int, CharacterBody>>(AddSaleStarProc);
                if (c.TryGotoNext(a => a.MatchStfld<RouletteChestController>(nameof(RouletteChestController.dropCount)))) {
                    c.Emit(OpCodes.Dup);
                    c.Emit(OpCodes.Ldloc, body);
                    c.EmitDelegate<Action<int, CharacterBody>>(AddSaleStarProc);
                }

                // Counts the drops beyond the first as successes for both LowerPricedChests and
                // LowerPricedChestsConsumed, creating the trackers if needed. For example, a
                // dropCount of 3 adds 2 to each tracker.
                void AddSaleStarProc(int bonusItems, CharacterBody body) {
                    if (Utils.TryGetTrackedInventory(body.master, false, out TrackedInventory targetInventory)) {
                        targetInventory.ForceGetTracker(DLC2Content.Items.LowerPricedChests).AddSuccess((uint)(bonusItems - 1));
                        targetInventory.ForceGetTracker(DLC2Content.Items.LowerPricedChestsConsumed).AddSuccess((uint)(bonusItems - 1));
                    }
                }
            } else {
                log.LogErrorCaller(c, "sale star");
            }
        }

        [Hook(typeof(JumpDamageStrikeBodyBehavior), nameof(JumpDamageStrikeBodyBehavior.DischargeEffects))]
        static void FaradaySpur_IL_JumpDamageStrikeBodyBehavior_DischargeEffects(ILContext il) {
            ILExtensions.IL_AddSourceToAttack<BlastAttack>(il, ILExtensions.DLC3Item, "JumpDamageStrike");
        }

        [Hook(typeof(CharacterBody), nameof(CharacterBody.OnSkillCooldown))]
        static void EclipseLite_IL_CharacterBody_OnSkillCooldown(ILContext il) {
            // Barrier granted in OnSkillCooldown is credited to "BarrierOnCooldown" through the
            // authority variant of the barrier finder.
            HCHeal.FindBarrierAuthorityAndTrack(new ILCursor(il), ILExtensions.DLC3Item, "BarrierOnCooldown", false);
        }

        [Hook(typeof(FriendUnitLovesYou), nameof(FriendUnitLovesYou.OnEnter))]
        static void Orphan_On_FriendUnitLovesYou_OnEnter(Action<FriendUnitLovesYou> orig, FriendUnitLovesYou self) {
            // Orig runs first. The success is counted only on the server, and only when the friend
            // unit's master holds PhysicsProjectile.
            orig(self);

            if (NetworkServer.active) {
                if (Utils.TryGetTrackedInventory(self.characterBody.master, true, out TrackedInventory trackedInventory) && Utils.HasItem(trackedInventory.inventory, DLC3Content.Items.PhysicsProjectile.itemIndex)) {
                    trackedInventory.AddSuccess(DLC3Content.Items.PhysicsProjectile);
                }
            }
        }

        [Hook]
        static void SubstandardDuplicator() {
            // Hooks the first ItemDef method, of any visibility and either static or instance,
            // whose name starts with <AttemptGrant> and contains HandleDuplicator. First throws if
            // no method matches.
            HookManager.Hook(
                typeof(ItemDef)
                    .GetMethods(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                    .First(a => a.Name.StartsWith("<AttemptGrant>") && a.Name.Contains("HandleDuplicator")),
                (Action<Action<ItemIndex, CharacterBody, float>, ItemIndex, CharacterBody, float>)SubstandardDuplicator_On_ItemDef_HandleDuplicator);
        }

        private static void SubstandardDuplicator_On_ItemDef_HandleDuplicator(Action<ItemIndex, CharacterBody, float> orig, ItemIndex itemToGrant, CharacterBody pickerBody, float count) {
            orig(itemToGrant, pickerBody, count);
            // Credits count successes to Duplicator after the grant. The cast to uint drops the
            // fraction, so a count of 2.5 adds 2.
            if (Utils.TryGetTrackedInventory(pickerBody.master, true, out TrackedInventory duplicator)) {
                duplicator.AddSuccess(DLC3Content.Items.Duplicator, (uint)count);
            }
        }

        [Hook(typeof(BlightZoneController), nameof(BlightZoneController.BlightEnemiesInRadius))]
        static void CorpseLily_On_BlightZoneController_BlightEnemiesInRadius(Action<BlightZoneController, TeamIndex> orig, BlightZoneController self, TeamIndex team) {
            // The original runs inside a ChainContext rooted at BlightZone. The using block
            // disposes the context when orig returns or throws, so it covers only this call.
            using (new ChainContext(new ProcChain((Index)DLC4Content.Items.BlightZone))) {
                orig(self, team);
            }
        }

        [Hook(typeof(RoR2.ShrineChanceBehavior), nameof(RoR2.ShrineChanceBehavior.AddShrineStack))]
        static void PrayerBeads_IL_ShrineChanceBehavior_AddShrineStack(ILContext il) {
            ILCursor c = new ILCursor(il);
            // This starting value is replaced by the index of the local that the CharacterBody
            // from GetComponent is stored into.
            int bodyIndex = 1;
            // Three searches must succeed in order: the GetComponent<CharacterBody> store, then
            // the ExtraShrineItem load, then the roll check. The attempt delegate goes just before
            // the roll check, so every roll counts as an attempt.
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt(ILExtensions.MakeGenericGetComponentC<CharacterBody>()), a => a.MatchStloc(out bodyIndex))) {
                if (c.TryGotoNext(a => a.MatchLdsfld(ILExtensions.DLC2Item, nameof(DLC2Content.Items.ExtraShrineItem)))) {
                    if (c.TryGotoNext(ILExtensions.ILCheckRoll)) {
                        c.Emit(OpCodes.Ldloc, bodyIndex);
                        c.EmitDelegate<Action<CharacterBody>>(body => {
                            if (Utils.TryGetTrackedInventory(body.master, false, out TrackedInventory inventory)) {
                                inventory.AddAttempt(DLC2Content.Items.ExtraShrineItem);
                            }
                        });

                        // A success is counted where chanceDollDropTable is loaded. If that load
                        // is missing, the attempt part stays patched and "drop" is logged. The
                        // return skips the "attempt" error below, which is reached only when one
                        // of the first three searches fails.
                        if (c.TryGotoNext(a => a.MatchLdfld(typeof(RoR2.ShrineChanceBehavior), nameof(RoR2.ShrineChanceBehavior.chanceDollDropTable)))) {
                            c.Emit(OpCodes.Ldloc, bodyIndex);
                            c.EmitDelegate<Action<CharacterBody>>(body => {
                                if (Utils.TryGetTrackedInventory(body.master, false, out TrackedInventory inventory)) {
                                    inventory.AddSuccess(DLC2Content.Items.ExtraShrineItem);
                                }
                            });
                        } else {
                            log.LogErrorCaller(c, "drop");
                        }
                        return;
                    }
                }
            }
            log.LogErrorCaller(c, "attempt");
        }

        [Hook(typeof(DotController), nameof(DotController.EvaluateDotStacksForType))]
        static void SanguineChalice_IL_DotController_EvaluateDotStacksForType(ILContext il) {
            HCHeal.IL_FindHealAndTrack(il, ILExtensions.DLC4Item, "SanguineChalice");
        }

        [Hook(typeof(VileCenserBehavior), nameof(VileCenserBehavior.OnDamageDealtServer))]
        static void VileCenser_IL_VileCenserBehavior_OnDamageDealtServer(ILContext il) {
            ILExtensions.AddSourceToAttack<VileCenserTendrilOrb>(new ILCursor(il), ILExtensions.DLC4Item, "VileCenser", true);
        }

        [Hook(typeof(RoR2.Items.LowHealthOrbSpawnerBehavior), nameof(RoR2.Items.LowHealthOrbSpawnerBehavior.OnItemTransformed))]
        static void DreamCrucibleTransform_IL_LowHealthOrbSpawnerBehavior_OnItemTransformed(ILContext il) {
            ILCursor c = new ILCursor(il);

            // Inserted right after CanRestoreConsume returns. Its bool stays on the stack beneath
            // the pushed this, which the delegate consumes, so the game's branch on the result is
            // unchanged. The base item and its consumed form each get an attempt every time the
            // check runs, whatever it returns.
            if (c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<RoR2.Items.LowHealthOrbSpawnerBehavior>(nameof(RoR2.Items.LowHealthOrbSpawnerBehavior.CanRestoreConsume)))) {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Action<RoR2.Items.LowHealthOrbSpawnerBehavior>>(self => {
                    if (Utils.TryGetTrackedInventory(self.body.master, false, out TrackedInventory inventory)) {
                        inventory.AddAttempt(DLC4Content.Items.LowHealthOrbSpawner);
                        inventory.AddAttempt(DLC4Content.Items.LowHealthOrbSpawnerConsumed);
                    }
                });
            } else {
                log.LogErrorCaller(c, "Dream Crucible transform");
            }
        }

        [Hook(typeof(RoR2.Items.LowHealthOrbSpawnerBehavior), nameof(RoR2.Items.LowHealthOrbSpawnerBehavior.OnFirstBuffStackGained))]
        static void DreamCrucibleBuff_IL_LowHealthOrbSpawnerBehavior_OnFirstBuffStackGained(ILContext il) {
            ILCursor c = new ILCursor(il);

            // Follows the same pattern as the transform hook, placed after the CanRestoreCooldown
            // check and adding attempts to the same two items.
            if (c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<RoR2.Items.LowHealthOrbSpawnerBehavior>(nameof(RoR2.Items.LowHealthOrbSpawnerBehavior.CanRestoreCooldown)))) {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Action<RoR2.Items.LowHealthOrbSpawnerBehavior>>(self => {
                    if (Utils.TryGetTrackedInventory(self.body.master, false, out TrackedInventory inventory)) {
                        inventory.AddAttempt(DLC4Content.Items.LowHealthOrbSpawner);
                        inventory.AddAttempt(DLC4Content.Items.LowHealthOrbSpawnerConsumed);
                    }
                });
            } else {
                log.LogErrorCaller(c, "Dream Crucible buff cooldown");
            }
        }

        [Hook(typeof(RoR2.Items.LowHealthOrbSpawnerBehavior), nameof(RoR2.Items.LowHealthOrbSpawnerBehavior.ProcessRestoration))]
        static void DreamCrucibleSuccess_IL_LowHealthOrbSpawnerBehavior_ProcessRestoration(ILContext il) {
            ILCursor c = new ILCursor(il);

            // Runs just before SpawnEffect; AfterLabel moves labels so that jumps targeting the
            // call also pass through this code.
            if (c.TryGotoNext(MoveType.AfterLabel, a => a.MatchCallOrCallvirt(typeof(EffectManager), nameof(EffectManager.SpawnEffect)))) {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Action<RoR2.Items.LowHealthOrbSpawnerBehavior>>(self => {
                    if (Utils.TryGetTrackedInventory(self.body.master, false, out TrackedInventory inventory)) {
                        // If no LowHealthOrbSpawner tracker exists yet, nothing is counted, not
                        // even for the consumed item.
                        ref Tracker orbSpawner = ref inventory.TryGetTracker(DLC4Content.Items.LowHealthOrbSpawner);
                        if (UnsafeUtils.IsNullRef(ref orbSpawner)) {
                            return;
                        }
                        orbSpawner.AddSuccess();
                        // When the consumed item is held, its tracker is set to the value of the
                        // base tracker after the success is added, so both show the same counts.
                        if (Utils.HasItem(inventory.inventory, DLC4Content.Items.LowHealthOrbSpawnerConsumed)) {
                            Tracker orbSpawnerConsumed = orbSpawner;
                            inventory.ForceGetTracker(DLC4Content.Items.LowHealthOrbSpawnerConsumed) = orbSpawnerConsumed;
                        }
                    }
                });
            } else {
                log.LogErrorCaller(c, "Dream Crucible add success");
            }
        }

        [Hook(typeof(DreamDemonProjectileController), nameof(DreamDemonProjectileController.OnProjectileExplosion))]
        static void NightmareDemon_IL_DreamDemonProjectileController_OnProjectileExplosion(ILContext il) {
            ILCursor c = new ILCursor(il);

            // After TriggerCharacterDeathProc returns, GEMHooks.on_death_proc_chain is set to a
            // new ProcChain rooted at DreamDemon.
            if (c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<GlobalEventManager>(nameof(GlobalEventManager.TriggerCharacterDeathProc)))) {
                c.EmitDelegate<Action>(() => {
                    GEMHooks.on_death_proc_chain = new ProcChain((Index)DLC4Content.Items.DreamDemon);
                });
            }else {
                log.LogErrorCaller(c, "Nightmare demon");
            }
        }

        [Hook(typeof(EntityStates.SprintDamage.Active), nameof(EntityStates.SprintDamage.Active.InitOverlapAttack))]
        static void RitualHelmet_IL_SprintDamage_InitOverlapAttack(ILContext il) {
            ILExtensions.IL_AddSourceToAttack<OverlapAttack>(il, ILExtensions.DLC4Item, "SprintDamage");
        }

        [Hook(typeof(ImmuneToDebuffBehavior), nameof(ImmuneToDebuffBehavior.TryApplyOverride))]
        static bool BensRaincoat_On_ImmuneToDebuffBehavior_TryApplyOverride(Func<CharacterBody, bool> orig, CharacterBody body) {
            // Every call counts an attempt for ImmuneToDebuff, and a success only when the
            // original returns true; the original's result is returned unchanged.
            bool success = orig(body);
            if (Utils.TryGetTrackedInventory(body.master, false, out TrackedInventory targetInventory)) {
                targetInventory.AddAttempt(DLC1Content.Items.ImmuneToDebuff);
                if (success) {
                    targetInventory.AddSuccess(DLC1Content.Items.ImmuneToDebuff);
                }
            }
            return success;
        }

        [Hook(typeof(ImmuneToDebuffBehavior), nameof(ImmuneToDebuffBehavior.TryApplyOverride))]
        static void BensRaincoat_IL_ImmuneToDebuffBehavior_TryApplyOverride(ILContext il) {
            // This IL hook patches the same method as the wrapper above, in order to credit the
            // barrier that method grants.
            HCHeal.FindBarrierAndTrack(new ILCursor(il), ILExtensions.DLC1Item, "ImmuneToDebuff", false);
        }

        [Hook(typeof(Inventory), nameof(Inventory.AddInfusionBonus))]
        static void Infusion_On_Inventory_AddInfusionBonus(Action<Inventory, uint> orig, Inventory self, uint value) {
            orig(self, value);
            // Only inventories that carry a TrackedInventory component are counted.
            if (self.TryGetComponent(out TrackedInventory trackedInventory)) {
                // Adds one success per unit of value: a bonus of 3 adds three Infusion successes,
                // and a bonus of 0 adds none.
                for (uint index = 0; index < value; index++) {
                    trackedInventory.AddSuccess(RoR2Content.Items.Infusion);
                }
            }
        }

        [Hook(typeof(PrimarySkillShurikenBehavior), nameof(PrimarySkillShurikenBehavior.FireShuriken))]
        static void Shuriken_On_PrimarySkillShurikenBehavior_FireShuriken(Action<PrimarySkillShurikenBehavior> orig, PrimarySkillShurikenBehavior self) {
            orig(self);
            // Counted after the original runs, once per FireShuriken call.
            if (Utils.TryGetTrackedInventory(self.body.master, true, out TrackedInventory targetInventory)) {
                targetInventory.AddAttempt(DLC1Content.Items.PrimarySkillShuriken);
            }
        }

        [Hook(typeof(HealthComponent), nameof(HealthComponent.DoWarp))]
        static void UnstableTransmitter_On_HealthComponent_DoWarp(Action<HealthComponent, GameObject, CharacterBody> orig, HealthComponent self, GameObject attacker, CharacterBody attackerBody) {
            // DoWarp runs inside a ChainContext rooted at TeleportOnLowHealth, which is disposed
            // when it returns or throws.
            using (new ChainContext(new ProcChain((Index)DLC2Content.Items.TeleportOnLowHealth))) {
                orig(self, attacker, attackerBody);
            }
        }

        [Hook(typeof(TeleportOnLowHealthBehavior), nameof(TeleportOnLowHealthBehavior.TryProc), new Type[] { typeof(HealthComponent), typeof(int), typeof(bool) })]
        static bool UnstableTransmitter_On_TeleportOnLowHealthBehavior_TryProc(Func<HealthComponent, int, bool, bool> orig, HealthComponent self, int itemCount, bool isFreeUse) {
            bool success = orig(self, itemCount, isFreeUse);
            // The && short-circuits, so the tracked inventory is looked up only when the original
            // returned true.
            if (success && Utils.TryGetTrackedInventory(self.body.master, true, out TrackedInventory trackedInventory)) {
                trackedInventory.AddSuccess(DLC2Content.Items.TeleportOnLowHealth);
            }
            return success;
        }

        [Hook(typeof(CharacterBody), nameof(CharacterBody.RunicLensUpdateVariables))]
        static void RunicLens_On_CharacterBody_RunicLensUpdateVariables(Action<CharacterBody, Vector3, DamageInfo, CharacterBody> orig, CharacterBody self, Vector3 position, DamageInfo damageInfo, CharacterBody victimBody) {
            // The copy, not the caller's DamageInfo, gets a SourceInflictor naming
            // MeteorAttackOnHighDamage and the current proc chain, and orig receives the copy.
            var info = clone_damageinfo(damageInfo);
            info.source_inflictor = new SourceInflictor(DLC2Content.Items.MeteorAttackOnHighDamage, CurrentContext.proc_chain);
            orig(self, position, info, victimBody);
        }

        [Hook(typeof(MeteorAttackOnHighDamageBodyBehavior), nameof(MeteorAttackOnHighDamageBodyBehavior.DetonateRunicLensMeteor))]
        static void RunicLens_IL_MeteorAttackOnHighDamageBodyBehavior_DetonateRunicLensMeteor(ILContext il) {
            ILCursor c = new ILCursor(il);

            if (c.TryGotoNext(MoveType.After, a => a.MatchNewobj<BlastAttack>())) {
                // The emitted code loads this.body.runicLensDamageInfo.source_inflictor and stores
                // it into the BlastAttack's source_inflictor; the return skips the error log
                // below.
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldarg_0);
                c.Emit<BaseItemBodyBehavior>(OpCodes.Callvirt, "get_body");
                c.Emit<CharacterBody>(OpCodes.Ldfld, "runicLensDamageInfo");
                c.Emit<DamageInfo>(OpCodes.Ldfld, "source_inflictor");
                c.Emit<BlastAttack>(OpCodes.Stfld, "source_inflictor");
                return;
            }
            log.LogErrorCaller(c, "Runic Lens");
        }

        [Hook(typeof(PhasingBodyBehavior), nameof(PhasingBodyBehavior.TriggerEffect))]
        static void StealthKit_OnPhasingBodyBehavior_TriggerEffect(Action<PhasingBodyBehavior> orig, PhasingBodyBehavior self) {
            orig(self);
            // Counts one Phasing success per TriggerEffect call, after the original has run.
            if (Utils.TryGetTrackedInventory(self.body.master, false, out TrackedInventory targetInventory)) {
                targetInventory.AddSuccess(RoR2Content.Items.Phasing);
            }
        }
    }
}
