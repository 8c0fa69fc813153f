/*
 * Credits items, skills and other sources with the share of each hit they add or prevent, by
 * patching the damage routine of HealthComponent. The hook on TakeDamage opens a HitContext and an
 * HcContext for the duration of the original call, and the IL patched into TakeDamageProcess feeds
 * these scopes: multipliers applied to the damage local go into HcContext.current through
 * AddHealthMult, while armor, barrier, shield, gold and execute events are credited straight to
 * the victim's or attacker's tracked inventory. CollectHealthDamage, subscribed in Start to
 * onServerDamageDealt, reads the same scopes to split the dealt damage among the recorded
 * multipliers and damage-over-time sources. The IL helpers must run in the order the game's code
 * uses, because the cursor only moves forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lanrania;
using ItemStatistics.Components;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using UnityEngine;

namespace ItemStatistics.Hooks
{
    /// <summary>
    /// Static holder for the hooks; per-hit state is kept in CurrentContext and HcContext instead
    /// of in fields, apart from the dots buffer.
    /// </summary>
    [Hook]
    public static class HCDamage
    {
        /// <summary>
        /// Reusable buffer of (source index, occurrence count) pairs for the damage-over-time split
        /// in CollectHealthDamage; it is cleared at the start of each use, so its contents never
        /// outlive one call.
        /// </summary>
        private static readonly List<(Index, float)> dots =
            new List<(Index, float)>();

        /// <summary>
        /// Records that the current hit's damage was multiplied by mult because of index. The pair
        /// is only stored here; CollectHealthDamage later turns each stored multiplier into an
        /// amount of damage.
        /// </summary>
        public static void AddHealthMult(float mult, Index index)
        {
            // HcContext.current is the scope opened by SetContext_On_HealthComponent_TakeDamage,
            // so this must run while that hook's call to orig is on the stack.
            HcContext.current.Add(new HcContext.IndexMultPair(index, mult));
        }

        /// <summary>
        /// Patches one "damage = damage * factor" step that follows the load of the named item
        /// field, so that the factor is also passed to AddHealthMult under that item.
        /// </summary>
        private static void DoSimpleMult(this ILCursor c, int damageLocalIndex, Type index_type, string index_name)
        {
            // Goes past the item field load, then forward to the next store into the damage local,
            // then back to the nearest mul or item load. If the backward search stops on the load
            // instead of a mul, no multiplication lies between them, c.Next fails to match and
            // only a warning is logged.
            if(c.TryGotoNext(MoveType.After,
                   a => a.MatchLdsfld(index_type, index_name)) &&
               c.TryGotoNext(a => a.MatchStloc(damageLocalIndex)) &&
               c.TryGotoPrev(a => a.MatchMul() || a.MatchLdsfld(index_type, index_name)) &&
               c.Next.MatchMul())
            {
                // Moves labels from the mul onto the new code, so branches that jump straight to
                // the multiplication still pass through the tracking call.
                c.MoveAfterLabels();
                // Just before the mul, the factor is on top of the stack; Dup copies it so
                // AddHealthMult consumes the copy and the mul still sees both operands. For a
                // factor of 1.5 the pair (item, 1.5) is recorded.
                c.Emit(OpCodes.Dup);
                c.EmitIndex(index_type, index_name);
                c.Emit(OpCodes.Call, ((Action<float, Index>) AddHealthMult).Method);
            }
            else
                c.LogWarningCaller(index_name);
        }
        
        /// <summary>
        /// Main IL patch. Each helper continues searching from where the previous one stopped, so
        /// moving a call above one whose target comes earlier in the method would make its search
        /// miss.
        /// </summary>
        [Hook(typeof(HealthComponent), "TakeDamageProcess")]
        static void Track_IL_HealthComponent_TakeDamage(ILContext il)
        {
            var c = new ILCursor(il);
            // Runs before the damage local is found, because the block checks of both items
            // precede that point in the method.
            DoBears(c);

            // Filled by the out parameter of whichever pattern matches; it stays -1 only when the
            // method returns below.
            var damageLocalIndex = -1;
            // The second pattern, a load of a local compared with 0 by ble.un, is only tried if
            // the first pattern (reading DamageInfo.damage into a local) is not found.
            if(!c.TryGotoNext(a => a.MatchLdfld<DamageInfo>(nameof(DamageInfo.damage)),
                   a => a.MatchStloc(out damageLocalIndex)) &&
               !c.TryGotoNext(a => a.MatchLdloc(out damageLocalIndex),
                   a => a.MatchLdcR4(0f),
                   a => a.MatchBleUn(out _)))
            {
                // Without the damage local none of the multiplier patches can be placed, so only
                // the block tracking from DoBears stays applied.
                log.error($"Failed to find local damage var\n{c}");
                return;
            }

            DoFalseSonLunarRuin(c, damageLocalIndex);
            DoKnockbackFin(c, damageLocalIndex);
            DoSimpleMult(c, damageLocalIndex, ILExtensions.RoR2Item, nameof(RoR2Content.Items.Crowbar));

            // The ExplodeOnDeathVoid blast source is attached only if the item field load is found
            // after the Crowbar patch; no warning is logged when it is missing.
            if(c.TryGoToLdsfld(ILExtensions.DLC1Item, nameof(DLC1Content.Items.ExplodeOnDeathVoid), MoveType.Before))
                c.DoDelayBlastSource(ILExtensions.DLC1Item, nameof(DLC1Content.Items.ExplodeOnDeathVoid), false);

            DoSimpleMult(c, damageLocalIndex, ILExtensions.RoR2Item, nameof(RoR2Content.Items.NearbyDamageBonus));
            DoSimpleMult(c, damageLocalIndex, ILExtensions.DLC1Item, nameof(DLC1Content.Items.FragileDamageBonus));

            // The roll helper is given the HealthComponent method whose name starts with
            // "<TakeDamageProcess>" and contains "LocalCheckRoll"; FirstOrDefault yields null when
            // no such method exists.
            c.DoProcRoll(ILExtensions.DLC1Item, nameof(DLC1Content.Items.PermanentDebuffOnHit),
                typeof(HealthComponent)
                    .GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic |
                                BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(a => a.Name.StartsWith("<TakeDamageProcess>") &&
                                         a.Name.Contains("LocalCheckRoll")));

            c.DoProcImmediateSuccess(ILExtensions.DLC1Item, nameof(DLC1Content.Items.PermanentDebuffOnHit), ILExtensions.ILAddUnmanagedBuff);

            DoSimpleMult(c, damageLocalIndex, ILExtensions.RoR2Item, nameof(RoR2Content.Items.BossDamageBonus));

            // The crit multiplier is copied right after get_critMultiplier returns, so AddCritMult
            // sees the full value while the original code still uses it unchanged.
            if(c.TryGotoNext(MoveType.After,
                a => a.MatchCallOrCallvirt<CharacterBody>("get_critMultiplier")))
            {
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Call, ((Action<float>) AddCritMult).Method);
            }
            else
                c.LogWarningCaller("Crit");

            // The search finds the DeathMark buff load and then the mul whose result is stored
            // into damage; the cursor stays before the mul, so the duplicated value is the factor.
            // It is credited under the DeathMark item index, not under the buff.
            if(c.TryGotoNext(a => a.MatchLdsfld(typeof(RoR2Content.Buffs), nameof(RoR2Content.Buffs.DeathMark))) &&
               c.TryGotoNext(a => a.MatchMul(),
                   a => a.MatchStloc(damageLocalIndex)))
            {
                c.Emit(OpCodes.Dup);
                c.EmitIndex(ILExtensions.RoR2Item, nameof(RoR2Content.Items.DeathMark));
                c.EmitDelegate(((Action<float, Index>) AddHealthMult));
            }
            else
                c.LogWarningCaller(nameof(RoR2Content.Items.DeathMark));

            // Armor runs after all multipliers, so ApplyEstimatedArmor sees the damage local with
            // the multiplier bonuses already included.
            DoArmor(c, damageLocalIndex);
            HCHeal.FindHealAndTrack(c, ILExtensions.RoR2Item, nameof(RoR2Content.Items.ParentEgg), false);
            DoBrittleCrownLose(c);
            DoRollOfPennies(c);
            DoBarrierDamage(c);
            DoShieldDamage(c);
            DoExecutes(c);

            // Thorns is credited by marking the lightning orb the thorns code builds as coming
            // from that item; it follows the executes because its ItemCounts field is read later
            // in the method.
            if(c.TryGotoNext(a => a.MatchLdfld<HealthComponent.ItemCounts>(nameof(HealthComponent.ItemCounts.thorns))))
                c.AddSourceToAttack<LightningOrb>(ILExtensions.RoR2Item, nameof(RoR2Content.Items.Thorns), false);
            else
                c.LogWarningCaller(nameof(RoR2Content.Items.Thorns));
        }

        /// <summary>
        /// Tracks both full-block items: an attempt when the roll or readiness check runs, and a
        /// full block just before DamageInfo.rejected is written.
        /// </summary>
        private static void DoBears(ILCursor c)
        {
            // TryGoToNextItemCounts already logs a warning when the field is missing, so the else
            // branch below logs a second one for the same failure.
            if(c.TryGoToNextItemCounts(nameof(HealthComponent.ItemCounts.bear)))
            {
                // The attempt is emitted after the roll matched by ILCheckRoll, so every roll
                // counts as an attempt whether or not it succeeds.
                if(c.TryGotoNext(MoveType.After, ILExtensions.ILCheckRoll))
                    c.EmitItemAttemptVictim(ILExtensions.RoR2Item, nameof(RoR2Content.Items.Bear), true);
                else
                    c.LogWarningCaller("Tougher Times check roll");

                if(c.TryGotoNext(MoveType.Before, a => a.MatchStfld<DamageInfo>(nameof(DamageInfo.rejected))))
                {
                    // Argument 1 of TakeDamageProcess is the DamageInfo (argument 0 is the
                    // HealthComponent); it, the item index and true are consumed by
                    // AddFullBlockedVictim, while the original stack for stfld rejected is left in
                    // place underneath.
                    c.Emit(OpCodes.Ldarg_1);
                    c.EmitItemIndex(ILExtensions.RoR2Item, nameof(RoR2Content.Items.Bear));
                    c.Emit(OpCodes.Ldc_I4_1);
                    c.EmitDelegate((Action<DamageInfo, ItemIndex, bool>) ILExtensions.AddFullBlockedVictim);
                }
                else
                    c.LogWarningCaller("Tougher Times reject damage");
            }
            else
                c.LogWarningCaller("Tougher Times");

            if(c.TryGoToLdsfld(typeof(DLC1Content.Buffs), nameof(DLC1Content.Buffs.BearVoidReady), MoveType.Before))
            {
                // The HasBuff result stays on the stack for the original branch; the delegate only
                // takes the DamageInfo pushed after it.
                if(c.TryGotoNext(MoveType.After,
                    a => a.MatchCallOrCallvirt<CharacterBody>(nameof(CharacterBody.HasBuff))))
                {
                    c.Emit(OpCodes.Ldarg_1);
                    c.EmitDelegate((Action<DamageInfo>) delegate(DamageInfo info)
                    {
                        // An attempt is counted only for hits that still carry damage and have not
                        // already been rejected, for example by the Bear block above.
                        if(info.damage > 0 && !info.rejected)
                            ILExtensions.AddProcAttemptVictim(DLC1Content.Items.BearVoid._itemIndex, true);
                    });
                }
                else
                    c.LogWarningCaller("Safer Spaces check");

                if(c.TryGotoNext(MoveType.Before, a => a.MatchStfld<DamageInfo>(nameof(DamageInfo.rejected))))
                {
                    c.Emit(OpCodes.Ldarg_1);
                    c.EmitItemIndex(ILExtensions.DLC1Item, nameof(DLC1Content.Items.BearVoid));
                    c.Emit(OpCodes.Ldc_I4_1);
                    c.EmitDelegate((Action<DamageInfo, ItemIndex, bool>) ILExtensions.AddFullBlockedVictim);
                }
                else
                    c.LogWarningCaller("Safer Spaces reject damage");
            }
            else
                c.LogWarningCaller("Safer Spaces");
        }

        /// <summary>
        /// Same shape as DoSimpleMult, but anchored on the call to
        /// KnockbackFinUtil.CalculatePostDamageModifer; the mul found by searching back from the
        /// store into damage gets its factor credited to KnockBackHitEnemies.
        /// </summary>
        private static void DoKnockbackFin(ILCursor c, int damageLocalIndex)
        {
            if(c.TryGotoNext(MoveType.After,
                a => a.MatchCall(typeof(KnockbackFinUtil), nameof(KnockbackFinUtil.CalculatePostDamageModifer))) &&
               c.TryGotoNext(a => a.MatchStloc(damageLocalIndex)) &&
               c.TryGotoPrev(a => a.MatchMul()))
            {
                c.MoveAfterLabels();
                c.Emit(OpCodes.Dup);
                c.EmitIndex(ILExtensions.DLC2Item, nameof(DLC2Content.Items.KnockBackHitEnemies));
                c.Emit(OpCodes.Call, ((Action<float, Index>) AddHealthMult).Method);
            }
            else
                c.LogWarningCaller("");
        }

        /// <summary>
        /// Credits the lunarruin multiplier to the Secondary skill slot, but only when the attacker
        /// is the body at ItemStatisticsPlugin.falseSonCharacterBodyIndex.
        /// </summary>
        private static void DoFalseSonLunarRuin(ILCursor c, int damageLocalIndex)
        {
            // The attacker body lives in a field of the method's closure object, held in a local
            // whose type name starts with "<>c__DisplayClass"; both the local and its attackerBody
            // field must exist, or nothing is patched.
            var closureLocal = c.Body.Variables.FirstOrDefault(a => a.VariableType.Name.StartsWith("<>c__DisplayClass"));
            var field = closureLocal?.VariableType.Resolve().FindField("attackerBody");
            if(field is null)
            {
                c.LogWarningCaller("local variable type");
                return;
            }

            if(c.TryGotoNext(MoveType.After,
                   a => a.MatchLdsfld(typeof(DLC2Content.Buffs), nameof(DLC2Content.Buffs.lunarruin))) &&
               c.TryGotoNext(a => a.MatchStloc(damageLocalIndex)) &&
               c.TryGotoPrev(a => a.MatchMul()))
            {
                c.MoveAfterLabels();
                c.Emit(OpCodes.Dup);
                // The closure local and field are pushed after the duplicated multiplier, matching
                // the delegate's (float, CharacterBody) parameter order.
                c.Emit(OpCodes.Ldloc, closureLocal);
                c.Emit(OpCodes.Ldfld, field);
                c.EmitDelegate((Action<float, CharacterBody>)delegate(float mult, CharacterBody attackerBody)
                {
                    // The skill slot is skipped when the current proc chain already has Secondary
                    // as its source, so such a hit is not credited to the slot through this
                    // multiplier as well.
                    if (attackerBody != null &&
                        attackerBody.bodyIndex == ItemStatisticsPlugin.falseSonCharacterBodyIndex &&
                        (CurrentContext.proc_chain.isEmpty || CurrentContext.proc_chain.source_index != SkillSlot.Secondary))
                    {
                        AddHealthMult(mult, SkillSlot.Secondary);
                    }
                });
            }
            else
                c.LogWarningCaller("False son lunar ruin");
        }

        /// <summary>
        /// Splits the crit multiplier between the two crit items of the attacker. Only attackers
        /// with a tracked inventory are handled.
        /// </summary>
        private static void AddCritMult(float mult)
        {
            if(CurrentContext.attacker.has_tracked_inv)
            {
                var inventory = CurrentContext.attacker.inventory;
                var count = inventory.GetItemCountEffective(RoR2Content.Items.CritGlasses);
                if(count > 0)
                {
                    // With ConvertCritChanceToCritDamage held, only the CritGlasses part of the
                    // multiplier is credited: mult divided by mult minus 0.1 per stack. For mult
                    // 2.3 and 3 stacks, 2.3 / (2.3 - 0.3) = 1.15.
                    if(Utils.HasItem(inventory, DLC1Content.Items.ConvertCritChanceToCritDamage))
                        AddHealthMult(mult / (mult - count * 0.1f), RoR2Content.Items.CritGlasses);
                    else
                        AddHealthMult(mult, RoR2Content.Items.CritGlasses);
                }

                count = inventory.GetItemCountEffective(DLC1Content.Items.CritDamage);
                // Credits the part added by one per stack of CritDamage; for mult 3 and 1 stack, 3
                // / (3 - 1) = 1.5.
                if(count > 0)
                    AddHealthMult(mult / (mult - count), DLC1Content.Items.CritDamage);
            }
        }
        
        /// <summary>
        /// Hooks the two armor steps: the estimated armor bonuses when the body is read, and the
        /// flat ArmorPlate reduction after its product is computed.
        /// </summary>
        private static void DoArmor(ILCursor c, int damageLocalIndex)
        {
            if(c.TryGotoNext(MoveType.After,
                a => a.MatchLdfld<HealthComponent>(nameof(HealthComponent.body))))
            {
                // The body is duplicated so ApplyEstimatedArmor can consume the copy and the
                // original code still gets the body it loaded; the damage local at this point
                // already holds every earlier multiplier.
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldloc, damageLocalIndex);
                c.Emit(OpCodes.Call, ((Action<CharacterBody, float>) ApplyEstimatedArmor).Method);
            }
            else
                log.LogError(c, "Armor calculations");

            // After the armorPlate count is read, the next mul yields the flat reduction; it is
            // duplicated and passed with the current damage and the item index to DoFlatArmor.
            if(c.TryGoToNextItemCounts(nameof(HealthComponent.ItemCounts.armorPlate)) &&
               c.TryGotoNext(MoveType.After,
                   a => a.MatchMul()))
            {
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldloc, damageLocalIndex);
                c.EmitItemIndex(ILExtensions.RoR2Item, nameof(RoR2Content.Items.ArmorPlate));
                c.Emit(OpCodes.Call, typeof(HCDamage).GetMethod("DoFlatArmor", BindingFlags.NonPublic | BindingFlags.Static));
            }
            else
                c.LogWarningCaller("Armor Plate");
        }

        /// <summary>
        /// Moves the cursor to the next read of the named HealthComponent.ItemCounts field; on
        /// failure it logs a warning with that name and returns false.
        /// </summary>
        internal static bool TryGoToNextItemCounts(this ILCursor c, string itemName)
        {
            if(c.TryGotoNext(a => a.MatchLdfld<HealthComponent.ItemCounts>(itemName)))
                return true;

            c.LogWarningCaller(itemName);
            return false;
        }

        /// <summary>
        /// Blocked amount is the damage minus what the flat reduction leaves, with the remainder
        /// floored at 1. For damage 20 and reduction 5 it is 5; for damage 4 and reduction 5 the
        /// remainder is raised to 1, so it is 3.
        /// </summary>
        private static void DoFlatArmor(float flatReduction, float damage, ItemIndex itemIndex)
        {
            var reduced = damage - Mathf.Max(1f, damage - flatReduction);
            // Minions are skipped, matching the rule stated in ApplyEstimatedArmor.
            if(CurrentContext.victim.is_not_minion)
                CurrentContext.victim.tracked_inventory.AddBlocked(itemIndex, reduced);
        }

        /// <summary>
        /// Estimates how much damage each armor source prevented by comparing Utils.ArmorToDamage
        /// with and without that source's bonus. Damage of zero or less and victims without a
        /// tracked inventory are ignored.
        /// </summary>
        private static void ApplyEstimatedArmor(CharacterBody body, float damage)
        {
            //"this" and body are the same

            if(damage <= 0 || !CurrentContext.victim.has_tracked_inv)
                return;

            var tracked_inventory = CurrentContext.victim.tracked_inventory;
            var inventory = tracked_inventory.inventory;
            
            void AddArmorBlocked(Index index, float armor_bonus)
            {
                //We can't add any blocked armor to minions as we don't attempt it, so it would just show % damage taken
                if(CurrentContext.victim.is_not_minion)
                {
                    tracked_inventory.AddBlocked(index,
                        Utils.ArmorToDamage(body, damage, armor_bonus) - Utils.ArmorToDamage(body, damage, 0f));
                }
            }

            // Attempts and successes are counted even for minions; only the blocked amount is
            // gated inside AddArmorBlocked. The armor bonus passed is 100 per stack while the buff
            // is active.
            var itemIndex = DLC1Content.Items.OutOfCombatArmor.itemIndex;
            var count = inventory.GetItemCountEffective(itemIndex);
            if(count > 0)
            {
                tracked_inventory.AddAttempt(itemIndex);
                if(body.HasBuff(DLC1Content.Buffs.OutOfCombatArmorBuff))
                {
                    tracked_inventory.AddSuccess(itemIndex);
                    AddArmorBlocked(itemIndex, 100 * count);
                }
            }
            
            // Counts an attempt per hit and a success only while sprinting; the bonus passed is 30
            // per stack.
            itemIndex = RoR2Content.Items.SprintArmor.itemIndex;
            count = inventory.GetItemCountEffective(itemIndex);
            if(count > 0)
            {
                tracked_inventory.AddAttempt(itemIndex);
                if(body.isSprinting)
                {
                    tracked_inventory.AddSuccess(itemIndex);
                    AddArmorBlocked(itemIndex, 30 * count);
                }
            }

            // The equipment index is used as the credit key; it needs the ElephantArmorBoost buff
            // and the equipment to be held together.
            var equipmentIndex = RoR2Content.Equipment.GainArmor.equipmentIndex;
            if(body.HasBuff(RoR2Content.Buffs.ElephantArmorBoost) && inventory.HasEquipment(equipmentIndex))
                AddArmorBlocked(equipmentIndex, 500);

            itemIndex = DLC3Content.Items.PowerCube.itemIndex;
            // The bonus is half of the body's base armor plus level armor times (level - 1); for
            // base 20, level armor 2 and level 6 that is 0.5 * (20 + 10) = 15.
            if(inventory.GetItemCountEffective(itemIndex) > 0 && body.HasBuff(DLC3Content.Buffs.PowerCubeBuff))
                AddArmorBlocked(itemIndex, 0.5f * (body.baseArmor + body.levelArmor * (body.level - 1)));

            itemIndex = DLC3Content.Items.ShieldBooster.itemIndex;
            count = inventory.GetItemCountEffective(itemIndex);
            // Credits 30 per stack while the victim has shield left, or while the body's
            // ShieldBoosterBodyBehavior reports wasEnabled.
            if(count > 0 &&
                (body.healthComponent.shield > 0 ||
                    body.GetComponent<ShieldBoosterBodyBehavior>()?.wasEnabled is true))
                AddArmorBlocked(itemIndex, 30 * count);
        }

        /// <summary>
        /// Credits GoldOnHit with the change in the victim master's money made by the item's
        /// penalty code.
        /// </summary>
        private static void DoBrittleCrownLose(ILCursor c)
        {
            if(c.TryGoToNextItemCounts(nameof(HealthComponent.ItemCounts.goldOnHit)) &&
               c.TryGotoNext(a => a.MatchCallOrCallvirt<CharacterMaster>("set_money")))
            {
                // The cursor is before set_money, so the duplicated value is the new money amount
                // and master.money still holds the old one. Both are converted to float before
                // subtracting, so a loss comes out negative instead of wrapping as uint: 100 to 80
                // gives -20.
                c.Emit(OpCodes.Dup);
                c.EmitDelegate((Action<uint>) (newMoney =>
                {
                    if(CurrentContext.victim.is_not_minion)
                    {
                        CurrentContext.victim.tracked_inventory.AddGold(RoR2Content.Items.GoldOnHit.itemIndex,
                            (float) newMoney - (float) CurrentContext.victim.tracked_inventory.master.money);
                    }
                }));
            }
            else
                c.LogWarningCaller("Brittle Crown");
        }

        /// <summary>
        /// Credits GoldOnHurt with the gold amount written into the GoldOrb the item creates; the
        /// stored value is duplicated right before stfld goldAmount.
        /// </summary>
        private static void DoRollOfPennies(ILCursor c)
        {
            if(c.TryGoToNextItemCounts(nameof(HealthComponent.ItemCounts.goldOnHurt)) &&
               c.TryGotoNext(a => a.MatchStfld<GoldOrb>(nameof(GoldOrb.goldAmount))))
            {
                c.Emit(OpCodes.Dup);
                c.EmitDelegate((Action<uint>) (incomingGold =>
                {
                    if(CurrentContext.victim.is_not_minion)
                    {
                        CurrentContext.victim.tracked_inventory.AddGold(DLC1Content.Items.GoldOnHurt,
                            incomingGold);
                    }
                }));
            }
            else
                c.LogWarningCaller("Roll of Pennies");
        }

        /// <summary>
        /// Records barrier lost to the hit as blocked damage at both barrier setter calls found in
        /// the method.
        /// </summary>
        private static void DoBarrierDamage(ILCursor c)
        {
            if(c.TryGotoNext(
                a => a.MatchCallOrCallvirt(typeof(HealthComponent), "set_Networkbarrier")))
            {
                // Emitted before the setter runs, so self.barrier is still the old value and old
                // minus new is the amount the barrier absorbed.
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate((Action<float, HealthComponent>) ((newBarrier, self) =>
                {
                    if(CurrentContext.victim.is_not_minion)
                    {
                        CurrentContext.victim.tracked_inventory.AddBlocked(MiscIndex.Barrier, self.barrier - newBarrier);
                    }
                }));
                // Steps past the setter just matched, so the next search finds the second setter
                // call instead of the same one.
                c.Index += 1;
                if(c.TryGotoNext(a =>
                    a.MatchCallOrCallvirt(typeof(HealthComponent), "set_Networkbarrier")))
                {
                    c.Emit(OpCodes.Dup);
                    c.Emit(OpCodes.Ldarg_0);
                    c.EmitDelegate((Action<float, HealthComponent>) ((newBarrier, self) =>
                    {
                        if(CurrentContext.victim.is_not_minion)
                        {
                            CurrentContext.victim.tracked_inventory.AddBlocked(MiscIndex.Barrier, self.barrier - newBarrier);
                        }
                    }));
                }
                else
                    c.LogWarningCaller("barrier when 0");
            }
            else
                c.LogWarningCaller("barrier");
        }

        /// <summary>
        /// Same scheme as DoBarrierDamage for shield: each of the two setter calls credits the old
        /// shield minus the new value to MiscIndex.Shield.
        /// </summary>
        private static void DoShieldDamage(ILCursor c)
        {
            if(c.TryGotoNext(
                a => a.MatchCallOrCallvirt(typeof(HealthComponent), "set_Networkshield")))
            {
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate((Action<float, HealthComponent>) ((newShield, self) =>
                {
                    if(CurrentContext.victim.is_not_minion)
                    {
                        CurrentContext.victim.tracked_inventory.AddBlocked(MiscIndex.Shield, self.shield - newShield);
                    }
                }));
                c.Index += 1;
                if(c.TryGotoNext(a =>
                    a.MatchCallOrCallvirt(typeof(HealthComponent), "set_Networkshield")))
                {
                    c.Emit(OpCodes.Dup);
                    c.Emit(OpCodes.Ldarg_0);
                    c.EmitDelegate((Action<float, HealthComponent>) ((newShield, self) =>
                    {
                        if(CurrentContext.victim.is_not_minion)
                        {
                            CurrentContext.victim.tracked_inventory.AddBlocked(MiscIndex.Shield, self.shield - newShield);
                        }
                    }));
                    // The ShieldBooster blast is searched for only after both shield setters are
                    // patched, because its item load comes after them.
                    if(c.TryGoToLdsfld(ILExtensions.DLC3Item, nameof(DLC3Content.Items.ShieldBooster), MoveType.Before))
                    {
                        c.AddSourceToAttack<BlastAttack>(ILExtensions.DLC3Item, nameof(DLC3Content.Items.ShieldBooster), false);
                    }
                }
                else
                    c.LogWarningCaller("shield when 0");
            }
            else
                c.LogWarningCaller("shield");
        }


        /// <summary>
        /// Values are distinct bits, but the patched code always stores one value at a time, and
        /// On_Executed_Track switches on exact values, so a combination would fall to its default
        /// branch.
        /// </summary>
        public enum ExecuteType
        {
            None = 0,
            Void = 1 << 0,
            LostSeers = 1 << 1,
            Guillotine = 1 << 2,
            Freeze = 1 << 3,
            Acolyte = 1 << 4
        }

        /// <summary>
        /// Adds a local that records which execute path the hit took, sets it at each path's effect
        /// prefab load, and passes it with the report and health lost to On_Executed_Track after
        /// GlobalEventManager.ServerCharacterExecuted.
        /// </summary>
        private static void DoExecutes(ILCursor c)
        {
            var executeType = c.AddNewVariable<ExecuteType>();
            // The anchor is the test of damageType against VoidDeath; the following stloc stores
            // the flag that the local is initialized from.
            if(c.TryGotoNext(
                   a => a.MatchLdfld<DamageInfo>(nameof(DamageInfo.damageType)),
                   a => a.MatchLdcI4((int) DamageType.VoidDeath)) &&
               c.TryGotoNext(MoveType.After,
                   a => a.MatchStloc(out _)))
            {
                // c.Prev is that stloc, so its operand is the flag's variable; loading it again
                // leaves the original store untouched.
                c.Emit(OpCodes.Ldloc, c.Prev.Operand);
                c.EmitDelegate((Func<bool, ExecuteType>) ((bool voidDeathFlag) =>
                {
                    if(voidDeathFlag)
                        return ExecuteType.Void;
                    return ExecuteType.None;
                }));
                c.Emit(OpCodes.Stloc, executeType);
                // Each later path overwrites the local just before its effect prefab is loaded, so
                // the value passed on is the last path taken at runtime, or Void/None from the
                // flag when none ran.
                if(c.TryGotoNext(a => a.MatchLdsfld(typeof(EntityStates.FrozenState), nameof(EntityStates.FrozenState.executeEffectPrefab))))
                {
                    c.Emit(OpCodes.Ldc_I4, (int)ExecuteType.Freeze);
                    c.Emit(OpCodes.Stloc, executeType);
                }
                else
                    c.LogWarningCaller("Failed to set freeze");
                if(c.TryGotoNext(a => a.MatchLdsfld(typeof(HealthComponent.AssetReferences), nameof(HealthComponent.AssetReferences.executeEffectPrefab))))
                {
                    c.Emit(OpCodes.Ldc_I4, (int)ExecuteType.Guillotine);
                    c.Emit(OpCodes.Stloc, executeType);
                }
                else
                    c.LogWarningCaller("Failed to set oldGuil");
                if(c.TryGotoNext(a => a.MatchCallOrCallvirt<CharacterBody>("get_isBoss")))
                {
                    // An attempt for CritGlassesVoid is recorded at the boss check of that path,
                    // before the roll decides the execute.
                    c.EmitItemAttempt(ILExtensions.DLC1Item, nameof(DLC1Content.Items.CritGlassesVoid));
                    if(c.TryGotoNext(a => a.MatchLdsfld(typeof(HealthComponent.AssetReferences), nameof(HealthComponent.AssetReferences.critGlassesVoidExecuteEffectPrefab))))
                    {
                        c.Emit(OpCodes.Ldc_I4, (int)ExecuteType.LostSeers);
                        c.Emit(OpCodes.Stloc, executeType);
                        c.EmitItemIndex(ILExtensions.DLC1Item, nameof(DLC1Content.Items.CritGlassesVoid));
                        // The success call takes the item index pushed just above it as its
                        // argument.
                        c.Emit(OpCodes.Call, typeof(ILExtensions).GetMethod("AddProcSuccessAttacker"));
                    }
                    else
                        c.LogWarningCaller("Failed to set lensVoid");
                }
                else 
                    c.LogWarningCaller("Failed Lost Seers Lens");
                // The Acolyte path is found by the comparison of damageTypeExtended with 2, then
                // its effect load; failure is logged as an error rather than a warning.
                if(c.TryGotoNext(a => a.MatchLdfld<DamageTypeCombo>(nameof(DamageTypeCombo.damageTypeExtended)), 
                       a=> a.MatchLdcI4(2)) &&
                   c.TryGotoNext(MoveType.Before,
                       a => a.MatchLdsfld(typeof(HealthComponent.AssetReferences), nameof(HealthComponent.AssetReferences.acolyteReaperExecuteFX))))
                {
                    c.Emit(OpCodes.Ldc_I4, (int)ExecuteType.Acolyte);
                    c.Emit(OpCodes.Stloc, executeType);
                }
                else
                {
                    log.LogErrorCaller(c, "Acolyte execute");
                }

                var damageReportIndex = 0;
                var executionHealthLostIndex = 0;
                // The report and health-lost locals are read from the two loads that feed
                // ServerCharacterExecuted, and reloaded after that call so the tracking runs once
                // the game has handled the execute.
                if(c.TryGotoNext(MoveType.After,
                    a => a.MatchLdloc(out damageReportIndex),
                    a => a.MatchLdloc(out executionHealthLostIndex),
                    a => a.MatchCallOrCallvirt(typeof(GlobalEventManager), nameof(GlobalEventManager.ServerCharacterExecuted)))
                )
                {
                    c.Emit(OpCodes.Ldloc, damageReportIndex);
                    c.Emit(OpCodes.Ldloc, executionHealthLostIndex);
                    c.Emit(OpCodes.Ldloc, executeType);
                    c.Emit(OpCodes.Call, typeof(HCDamage).GetMethod("On_Executed_Track",
                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic |
                        BindingFlags.Public | BindingFlags.Static));
                }
                else
                    log.LogErrorCaller(c, "Failed to emit exceute");
            }
            else
                log.LogErrorCaller(c, "Failed to declare exceutes");
        }

        /// <summary>
        /// Credits the health removed by an execute to its source chosen by executeType. A None
        /// value reaches the default branch and logs a warning.
        /// </summary>
        private static void On_Executed_Track(DamageReport damageReport, float executionHealthLost,
            ExecuteType executeType)
        {
            switch (executeType)
            {
                case ExecuteType.Void:
                    // Same-team hits and hits without an inflictor are not credited.
                    if(damageReport.attackerTeamIndex == damageReport.victimTeamIndex ||
                       !damageReport.damageInfo.inflictor)
                        break;

                    var projectileBehaviour =
                        damageReport.damageInfo.inflictor.GetComponent<ProjectileBehaviour>();

                    // The damage goes to the inventory of the projectile's minion owner, both as
                    // item damage and as minion damage keyed by the attacker's body index.
                    if(projectileBehaviour && Utils.TryGetTrackedInventory(projectileBehaviour.minionOwner, true, out var track))
                    {
                        track.AddDamage(DLC1Content.Items.VoidMegaCrabItem, executionHealthLost);
                        track.AddMinionDamage(executionHealthLost, damageReport.attackerBodyIndex);
                    }

                    break;
                case ExecuteType.LostSeers:
                    if(Utils.TryGetTrackedInventory(damageReport.attackerMaster, true, out track))
                    {
                        track.AddDamage(DLC1Content.Items.CritGlassesVoid, executionHealthLost);
                        // Besides the item itself, the current proc chain also gets the execute
                        // damage.
                        track.AddDamageToChain(CurrentContext.proc_chain, executionHealthLost);
                    }

                    break;
                case ExecuteType.Guillotine:
                    if(Utils.TryGetTrackedInventory(damageReport.attackerMaster, true, out track))
                    {
                        track.AddDamage(RoR2Content.Items.ExecuteLowHealthElite, executionHealthLost);
                    }

                    break;
                case ExecuteType.Freeze:
                    // Only the first freezeList entry for the victim's object is used; the break
                    // at the end of the loop body leaves after it, whether or not anything was
                    // credited.
                    foreach (var f in FreezeHooks.freezeList)
                    {
                        if(f.gameObject != damageReport.victim.gameObject)
                            continue;

                        if(f.freeze_source.isNotNone && Utils.TryGetTrackedInventory(f.freeze_master, true, out track))
                        {
                            // For a freeze credited to a minion body, MinionDamage is added only
                            // when the freezing master is neither the attacker's master nor owned
                            // by the attacker's owner; the body index is credited in both cases.
                            if(f.freeze_source == MiscIndex.FreezeCreditMinionBody && f.freeze_master is not null)
                            {
                                if(f.freeze_master != damageReport.attackerMaster &&
                                   f.freeze_master.minionOwnership?.ownerMaster != damageReport.attackerOwnerMaster)
                                {
                                    track.AddDamage(MiscIndex.MinionDamage, executionHealthLost);
                                }

                                track.AddDamage(f.freeze_master.backupBodyIndex,
                                    executionHealthLost);
                            }
                            else
                                track.AddDamage(f.freeze_source, executionHealthLost);
                        }

                        break;
                    }

                    break;
                case ExecuteType.Acolyte:
                    if(Utils.TryGetTrackedInventory(damageReport.attackerMaster, true, out track))
                    {
                        // Only the proc chain is credited for this path; no item index is passed.
                        track.AddDamageToChain(CurrentContext.proc_chain, executionHealthLost);
                    }
                    break;
                default:
                    log.warning("Unknown execute " + executeType);
                    break;
            }
        }

        /// <summary>
        /// Tracks healing from HealingPotionConsumed at the call to TriggerHealthPotion.
        /// </summary>
        [Hook(typeof(HealthComponent), "UpdateLastHitTime")]
        static void LowHealth_IL_HealthComponent_UpdateLastHitTime(ILContext il)
        {
            var c = new ILCursor(il);
            HCHeal.GotoAndHealTrack(c, ILExtensions.DLC1Item, nameof(DLC1Content.Items.HealingPotionConsumed),
                    a => a.MatchCallOrCallvirt<HealthComponent>("TriggerHealthPotion"));
        }

        /// <summary>
        /// Adds damage from Suicide to the global totals, taken from the DamageReport built there.
        /// </summary>
        [Hook(typeof(HealthComponent), "Suicide")]
        static void TrackDamage_IL_HealthComponent_Suicide(ILContext il)
        {
            var c = new ILCursor(il);
            if(c.TryGotoNext(MoveType.After,
                a => a.MatchNewobj<DamageReport>()))
            {
                // The report is duplicated right after construction so the original code keeps its
                // reference.
                c.Emit(OpCodes.Dup);
                c.EmitDelegate((Action<DamageReport>) delegate(DamageReport damageReport)
                {
                    // Masking with int.MinValue keeps only the highest bit of the damage type
                    // value; reports without that bit are skipped.
                    if(((int) damageReport.damageInfo.damageType.damageType & int.MinValue) == 0)
                        return;

                    // Player-team victims with friendly fire off are not counted.
                    if(damageReport.victimMaster &&
                       damageReport.victimMaster.teamIndex == TeamIndex.Player &&
                       FriendlyFireManager.friendlyFireMode == FriendlyFireManager.FriendlyFireMode.Off)
                        return;

                    Storage.Totals.global_totals.add_damage(damageReport.damageDealt);
                });
            }
            else
                log.LogErrorCaller(c, "track suicides");
        }

        [Hook]
        static void Start()
        {
            // Subscribes the per-hit collection; End below passes only nulls to SetPriority.
            GlobalEventManager.onServerDamageDealt += CollectHealthDamage;
            HookManager.SetPriority(null, null, null, new string[] { "*" });
        }

        /// <summary>
        /// Opens the per-hit scopes that the IL in TakeDamageProcess and CollectHealthDamage read
        /// through CurrentContext and HcContext.current.
        /// </summary>
        [Hook(typeof(HealthComponent), "TakeDamage")]
        static void SetContext_On_HealthComponent_TakeDamage(Action<HealthComponent, DamageInfo> orig, HealthComponent self, DamageInfo damageInfo)
        {
            var chain = CurrentContext.FindProcChain(damageInfo);

            TrackedInventory attacker_track;
            Inventory attacker_inventory;
            // Attackers without a CharacterBody, or with no attacker object at all, leave both
            // attacker values null.
            if (damageInfo.attacker && damageInfo.attacker.TryGetComponent<CharacterBody>(out var attacker_body)) {
                attacker_track = Utils.GetTrackedInventory(attacker_body.master, true);
                attacker_inventory = attacker_body.inventory;
            }
            else {
                attacker_track = null;
                attacker_inventory = null;
            }

            // The victim is always looked up, so self.body must be set when TakeDamage is called.
            var victim_track = Utils.GetTrackedInventory(self.body.master, true);
            var victim_inventory = self.body.inventory;
            // Both scopes are disposed when this method returns, after orig, so multipliers from
            // one hit cannot leak into the next.
            using var _ = new HitContext(chain, attacker_track, attacker_inventory, victim_track, victim_inventory);
            using var __ = new HcContext();

            orig(self, damageInfo);
        }

        [Hook]
        static void End()
        {
            HookManager.SetPriority(null, null, null, null);
        }
        /// <summary>
        /// Turns the damage of one hit into credits for the attacker's tracked inventory; without
        /// one, it credits only the shared-suffering and CausticPheromones cases.
        /// </summary>
        private static void CollectHealthDamage(DamageReport damageReport)
        {
            // Damage without overkill is the base of every credit here; the report's damageDealt
            // is used only to measure overkill and in the CausticPheromones branch.
            var damageNoOverkill = Utils.GetDamageNoOverkill(damageReport);

            if(CurrentContext.attacker.has_tracked_inv)
            {
                var attacker_track = CurrentContext.attacker.tracked_inventory;
                attacker_track.AddDamageToChain(CurrentContext.proc_chain, damageNoOverkill);

                var hc_data = HcContext.current;
                if(hc_data.Count > 0 && damageNoOverkill > 0)
                {
                    // Overkill is the part of damageDealt that went past the remaining health.
                    var overkill = damageReport.damageDealt - damageNoOverkill;

                    var factor = 1f;
                    var explainable = true;
                    // With no overkill, factor stays 1 and each multiplier gets damage * (1 -
                    // 1/mult): for damage 150 and a 1.5 multiplier, 50.
                    if(overkill > 0)
                    {
                        var mult = 1f;
                        //This is the total damage that can be explained by the damage tickets
                        //We have a cushion of damageNoOverkill * (1 - 1/mult) to ensure there are no negatives
                        foreach(var pair in hc_data)
                            mult *= pair.mult;

                        // explained is the damage before all recorded multipliers and unknown the
                        // part they added. Only when the overkill is smaller than that added part
                        // is anything credited.
                        var explained = damageReport.damageDealt / mult;
                        var unknown = damageReport.damageDealt - explained;

                        //We don't have any "invisible" damage, everything works as expected
                        if(overkill < unknown)
                        {
                            var cushion = 0f;
                            foreach(var pair in hc_data)
                                cushion += 1 - 1 / pair.mult;

                            // factor makes the credits add up to damageNoOverkill minus explained,
                            // shared in proportion to 1 - 1/mult. For a single 2x multiplier,
                            // dealt 200 and no-overkill 150: explained 100, cushion 0.5, factor
                            // 50/75, credit 50.
                            factor = (damageNoOverkill - explained) / (damageNoOverkill * cushion);
                        }
                        else
                            explainable = false;
                    }

                    if(explainable)
                    {
                        foreach(var pair in hc_data)
                            attacker_track.AddDamage(pair.index, factor * damageNoOverkill * (1 - 1 / pair.mult));
                    }
                }

                // Each inner list of the dot context counts once in multiplier, and each index
                // gets its count over that total. For lists [A, B] and [A], A gets the full damage
                // and B half.
                if(DotTracking.DotListContext.current != null)
                {
                    dots.Clear();
                    float multiplier = 0;
                    foreach(var chain in DotTracking.DotListContext.current)
                    {
                        foreach(var item in chain)
                        {
                            var found = false;
                            for(var i = 0; i < dots.Count; i++)
                            {
                                if(dots[i].Item1 == item)
                                {
                                    dots[i] = (item, 1 + dots[i].Item2);
                                    found = true;
                                    break;
                                }
                            }

                            if(!found)
                                dots.Add((item, 1));
                        }

                        multiplier++;
                    }

                    foreach(var (tooltipIndex, scalar) in dots)
                    {
                        attacker_track.AddDamage(tooltipIndex, damageNoOverkill * scalar / multiplier);
                    }
                }

                if(damageReport.dotType == DotController.DotIndex.StrongerBurn)
                {
                    //Adjust Sear
                    var count = CurrentContext.attacker.inventory.GetItemCountEffective(DLC1Content.Items.StrengthenBurn);
                    //Remove Sear from Oiled targets
                    if(damageReport.victimBody && damageReport.victimBody.HasBuff(DLC2Content.Buffs.Oiled))
                        count -= 1;

                    //+300% damage on Sear, credit a sear count of 3 to sear when count == 1
                    if(count > 0)
                        attacker_track.AddDamage(
                            DLC1Content.Items.StrengthenBurn,
                            damageNoOverkill * 3 * count / (1 + 3 * count));
                }

                var attackerBody = damageReport.attackerBody;
                if(attackerBody)
                {
                    // Stack items are tracked against buffs on the attacker body for every hit,
                    // and against the two attack speed buffs only for skill-based damage.
                    attacker_track.TrackStack(attackerBody, 
                        RoR2Content.Items.RandomDamageZone, RoR2Content.Buffs.PowerBuff.buffIndex);
                    attacker_track.TrackStack(attackerBody, 
                        DLC2Content.Items.IncreaseDamageOnMultiKill, DLC2Content.Buffs.IncreaseDamageBuff.buffIndex);
                    attacker_track.TrackStack(attackerBody, 
                        DLC3Content.Items.CritAtLowerElevation, DLC3Content.Buffs.CritChanceAndDamage.buffIndex);
                    
                    if(damageReport.damageInfo.damageType.IsDamageSourceSkillBased)
                    {
                        attacker_track.TrackStack(attackerBody, 
                            DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy, DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff.buffIndex);
                        attacker_track.TrackStack(attackerBody, 
                            RoR2Content.Items.AttackSpeedOnCrit, RoR2Content.Buffs.AttackSpeedOnCrit.buffIndex);
                    }
                }

                var victimBody = damageReport.victimBody;
                if(victimBody)
                {
                    // These items are tracked through debuffs on the victim body instead of the
                    // attacker.
                    attacker_track.TrackStack(victimBody, 
                        RoR2Content.Items.ArmorReductionOnHit, RoR2Content.Buffs.Pulverized.buffIndex);
                    attacker_track.TrackStack(victimBody, 
                        DLC1Content.Items.PermanentDebuffOnHit, DLC1Content.Buffs.PermanentDebuff.buffIndex);
                }
            }
            else
            {
                // Shared suffering damage carries no attacker, so its inflictor's HitData
                // component credits the damage instead.
                if(damageReport.damageInfo.procChainMask.HasProc(ProcType.SharedSuffering) && !damageReport.attacker &&
                   damageReport.damageInfo.inflictor && 
                   damageReport.damageInfo.inflictor.TryGetComponent<Components.SharedSufferingAddOn.HitData>(out var hit_data))
                {
                    hit_data.CreditDamage(damageNoOverkill);
                }
                else if(damageReport.victimBody?.HasBuff(DLC4Content.Buffs.MalignantAttractionActive) == true)
                {
                    // Damage between members of the same team on a victim with the
                    // MalignantAttractionActive buff is credited in full, overkill included, to
                    // the master stored in its MalignantAttractionMarker.
                    if((damageReport.victimTeamIndex == damageReport.attackerTeamIndex) &&
                       damageReport.victimBody &&
                       damageReport.victimBody.TryGetComponent<MalignantAttractionMarker>(out var marker) &&
                       Utils.TryGetTrackedInventory(marker.attackerMaster, true, out var tracked))
                    {
                        tracked.AddDamage(DLC4Content.Items.CausticPheromones, damageReport.damageDealt);
                    }
                }
            }

            // Runs for every report after all branches above, whether or not the attacker had a
            // tracked inventory.
            damageReport.damageInfo.source_inflictor?.OnDamageInflictedServer(damageReport);
        }
    }
}
