// Stand-in for the game's item behaviours (RoR2.Items in RoR2.dll). The methods the mod hooks are declared with
// the signatures its hooks expect; their bodies are empty: the stand-in game has no item rules.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace RoR2.Items
{
    public class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body { get; set; }

        public int stack;
    }

    public class LowHealthOrbSpawnerBehavior : BaseItemBodyBehavior
    {
        public bool CanRestoreConsume() => false;

        public bool CanRestoreCooldown() => false;

        public void OnItemTransformed()
        {
        }

        public void OnFirstBuffStackGained()
        {
        }

        public void ProcessRestoration()
        {
        }
    }

    public class PrimarySkillShurikenBehavior : BaseItemBodyBehavior
    {
        public void FireShuriken() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<PrimarySkillShurikenBehavior>(self => { }), this);
    }

    public class PhasingBodyBehavior : BaseItemBodyBehavior
    {
        public void TriggerEffect() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<PhasingBodyBehavior>(self => { }), this);
    }

    public class ImmuneToDebuffBehavior : BaseItemBodyBehavior
    {
        /// <summary>
        /// With no hook attached this returns true for every body, so each debuff counts as
        /// blocked; the game's method returns false for a body that has no such behaviour to block
        /// it.
        /// </summary>
        public static bool TryApplyOverride(CharacterBody body) => (bool)Hook.Run(MethodBase.GetCurrentMethod(), new Func<CharacterBody, bool>(b => true), body);
    }

    public class TeleportOnLowHealthBehavior : BaseItemBodyBehavior
    {
        public static bool TryProc(HealthComponent healthComponent, int itemCount, bool isFreeUse) => (bool)Hook.Run(MethodBase.GetCurrentMethod(), new Func<HealthComponent, int, bool, bool>((h, c, f) => true), healthComponent, itemCount, isFreeUse);
    }

    public class SprintWispBodyBehavior : BaseItemBodyBehavior
    {
        public void Fire()
        {
        }
    }

    public class ShockNearbyBodyBehavior : BaseItemBodyBehavior
    {
        public void FixedUpdate()
        {
        }
    }

    public class MushroomVoidBehavior : BaseItemBodyBehavior
    {
        public void FixedUpdate()
        {
        }
    }

    public class MeteorAttackOnHighDamageBodyBehavior : BaseItemBodyBehavior
    {
        public void DetonateRunicLensMeteor()
        {
        }
    }

    public class JumpDamageStrikeBodyBehavior : BaseItemBodyBehavior
    {
        public void DischargeEffects()
        {
        }
    }

    public class DroneWeaponsBoostBehavior : BaseItemBodyBehavior
    {
        public void OnEnemyHit(DamageInfo damageInfo, CharacterBody victimBody)
        {
        }
    }

    public class ShieldBoosterBodyBehavior : BaseItemBodyBehavior
    {
        public bool wasEnabled;
    }

    public class VileCenserBehavior : BaseItemBodyBehavior
    {
        public void OnDamageDealtServer(DamageReport damageReport)
        {
        }
    }

    public static class MultiShopCardUtils
    {
        public static void OnPurchase(CostTypeDef.PayCostContext context, int moneyCost)
        {
        }
    }

    public static class RandomlyLunarUtils
    {
        public static void CheckForLunarReplacement(UniquePickup pickupInfo, Xoroshiro128Plus rng)
        {
        }

        public static void CheckForLunarReplacementUniqueArray(List<UniquePickup> pickupList, Xoroshiro128Plus rng)
        {
        }
    }
}
