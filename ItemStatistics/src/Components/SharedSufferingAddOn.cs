/*
 * Attributes Shared Suffering pool damage to the tracked inventories whose attacks filled each
 * team's pool. An IL hook on SendToDamagePool copies every damage amount the pool receives, and
 * StoreDamage adds it to the attacker's running total for the victim team. A second IL hook on
 * DealDamage calls GetInflictor when the pooled damage is dealt. GetInflictor saves that team's
 * contributions on a short-lived HitData object, sets it as the DamageInfo inflictor and clears
 * the team's list. HitData.CreditDamage later splits a hit among those inventories by their
 * shares.
 */
using Lanrania;

using MonoMod.Cil;

using System;
using System.Collections.Generic;

using UnityEngine;

namespace ItemStatistics.Components
{
    [Hook]
    internal class SharedSufferingAddOn : MonoBehaviour
    {
        /// <summary>
        /// The static hooks read this without a null check, so a SharedSufferingAddOn must be
        /// enabled before the hooked manager methods run. A second enabled instance does not
        /// replace the first.
        /// </summary>
        internal static SharedSufferingAddOn instance;
        private RoR2.SharedSufferingManager manager;


        /// <summary>
        /// Indexed by victim team index. Each entry lists each attacker inventory once with its
        /// summed pooled damage. It grows on demand, and an entry stays null until a team first
        /// receives damage.
        /// </summary>
        private List<(TrackedInventory, float)>[] tinvs_pool = Array.Empty<List<(TrackedInventory, float)>>();


        private void Awake()
        {
            manager = GetComponent<RoR2.SharedSufferingManager>();
        }
        private void OnEnable()
        {
            if (!instance)
            {
                instance = this;
            }
        }
        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }


        /// <summary>
        /// Attackers without a tracked inventory are skipped. A repeat attacker is merged into its
        /// existing entry: 5 then 7 from the same inventory gives one entry of 12.
        /// </summary>
        static void StoreDamage(float damage, RoR2.DamageReport report)
        {
            if (!Utils.TryGetTrackedInventory(report.attackerMaster, true, out var tinv))
                return;
            int victim_team = (int)report.victimTeamIndex;
            // A team index past the end grows the array to exactly index + 1. For example, team 3
            // on a length-1 array gives length 4.
            if (victim_team >= instance.tinvs_pool.Length)
                Array.Resize(ref instance.tinvs_pool, victim_team + 1);
            ref var tinvs = ref instance.tinvs_pool[victim_team];
            if (tinvs == null)
                tinvs = new(2);
            for (int i = 0; i < tinvs.Count; i++)
            {
                if (tinvs[i].Item1 == tinv)
                {
                    tinvs[i] = (tinv, damage + tinvs[i].Item2);
                    return;
                }
            }
            tinvs.Add((tinv, damage));
        }

        /// <summary>
        /// Injects code just before the damage read from DamageReport.damageDealt is stored to a
        /// local. This gives StoreDamage the same value the pool receives.
        /// </summary>
        [Hook(typeof(RoR2.SharedSufferingManager), nameof(RoR2.SharedSufferingManager.SendToDamagePool))]
        static void StorePerInv_IL_SharedSufferingManager_SendToDamagePool(ILContext il)
        {
            var c = new ILCursor(il);
            if(c.TryGotoNext(a => a.MatchLdfld<RoR2.DamageReport>("damageDealt")) 
                && c.TryGotoNext(a => a.MatchStloc(out int _))){
                // The duplicate is consumed by StoreDamage, so the original value still reaches
                // the stloc unchanged.
                c.Emit(Mono.Cecil.Cil.OpCodes.Dup); // float damage
                c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_1); // DamageReport report
                c.EmitDelegate(StoreDamage);
            } else  Lanrania.log.LogErrorCaller(c, "damage");
        }


        /// <summary>
        /// Returns null if the team has never had pooled damage. A team whose list was already
        /// cleared still gets an object, with an empty contribution array.
        /// </summary>
        internal static GameObject GetInflictor(int victim_team)
        {
            if (victim_team >= instance.tinvs_pool.Length || instance.tinvs_pool[victim_team] == null)
                return null;
            var go = new GameObject("SharedSufferingInflictor", typeof(HitData));
            var hit_data = go.GetComponent<HitData>();

            // Copied before Clear so the HitData keeps this batch's contributions while the list
            // starts fresh for the next pool cycle.
            hit_data.inventories = instance.tinvs_pool[victim_team].ToArray();

            // The total comes from the manager's pool, not from summing the stored contributions.
            hit_data.total_damage = instance.manager.damagePools[victim_team];

            instance.tinvs_pool[victim_team].Clear();

            // The object exists only to carry attribution on this hit and is destroyed half a
            // second later.
            Destroy(go, 0.5f);
            return go;
        }

        /// <summary>
        /// Sets the inflictor of the DamageInfo that DealDamage builds, so the hit carries its
        /// attribution data.
        /// </summary>
        [Hook(typeof(RoR2.SharedSufferingManager), nameof(RoR2.SharedSufferingManager.DealDamage))]
        static void SetInflictor_IL_SharedSufferingManager_DealDamage(ILContext il)
        {
            ILCursor c = new(il);

            int ivar = -1;

            // The first local loaded after the damagePools getter is taken as the team index that
            // GetInflictor needs.
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<RoR2.SharedSufferingManager>("get_damagePools"))
                && c.TryGotoNext(a => a.MatchLdloc(out ivar)))
            {
                if (c.TryGotoNext(MoveType.After, a => a.MatchNewobj<RoR2.DamageInfo>()))
                {
                    // Keeps the new DamageInfo on the stack for DealDamage's own code after stfld
                    // consumes the copy.
                    c.Emit(Mono.Cecil.Cil.OpCodes.Dup);
                    c.Emit(Mono.Cecil.Cil.OpCodes.Ldloc, ivar); // int[ref] num

                    c.EmitDelegate(GetInflictor);

                    c.Emit<RoR2.DamageInfo>(Mono.Cecil.Cil.OpCodes.Stfld, "inflictor");
                }
                else Lanrania.log.LogErrorCaller(c, "inflictor");
            }
            else Lanrania.log.LogErrorCaller(c, "i var");
        }

        internal class HitData : MonoBehaviour
        {
            internal (TrackedInventory tinv, float damage)[] inventories;
            internal float total_damage;

            internal void CreditDamage(float hit_damage)
            {
                var SSitem = (Index)RoR2.DLC3Content.Items.SharedSuffering;
                foreach (var (tinv, damage) in inventories)
                {
                    // Each share is proportional to its contribution. With a hit of 30, a total of
                    // 60 and contributions of 20 and 40, the shares are 10 and 20. Only
                    // inventories currently holding the item are credited.
                    float new_damage = hit_damage * damage / total_damage;

                    // check whether they deserve credit, since this can be called for all teams, but not all have this item.
                    if (tinv.inventory.GetItemCountEffective((RoR2.ItemIndex)SSitem.index) > 0)
                    {
                        tinv.AddDamage(SSitem, new_damage);
                        tinv.totals.add_damage(new_damage);
                    }
                }
            }
        }
    }
}
