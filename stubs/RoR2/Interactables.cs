// Stand-in for the game's pickups, interactables, controllers and managers the mod hooks or reads (RoR2.dll).
// Hooked methods are declared with the signatures the hooks expect and empty bodies: no game rules here.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace RoR2
{
    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
    }

    /// <summary>
    /// PickupIndex is an enum here with only None, whereas in the game it is a struct that wraps an
    /// int value.
    /// </summary>
    public enum PickupIndex
    {
        None = -1
    }

    public class PickupDef
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public class CostTypeDef
    {
        public struct PayCostContext
        {
        }
    }

    public class HealthPickup : MonoBehaviour
    {
        public void OnTriggerStay(Collider other)
        {
        }
    }

    public class MoneyPickup : MonoBehaviour
    {
        public int goldReward;

        public void OnTriggerStay(Collider other)
        {
        }
    }

    public class AmmoPickup : MonoBehaviour
    {
        public void OnTriggerStay(Collider other)
        {
        }
    }

    public class HealingWard : MonoBehaviour
    {
        public void HealOccupants()
        {
        }
    }

    public class HealingPulse
    {
        public void HealTarget(HealthComponent target)
        {
        }
    }

    public class HealingFollowerController : MonoBehaviour
    {
        public void DoHeal(float healFraction)
        {
        }
    }

    public class SiphonNearbyController : MonoBehaviour
    {
        public void Tick()
        {
        }
    }

    public class HelfireController : MonoBehaviour
    {
        public void ServerFixedUpdate() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<HelfireController>(self => { }), this);
    }

    public class AffixAurelioniteBehavior : MonoBehaviour
    {
        public static GameObject staticAffixAurelioniteProjectilePrefabOuter;
        public static GameObject staticAffixAurelioniteProjectilePrefabInner;

        public void FireAurelioniteAttack(CharacterBody victimBody, CharacterBody attackerBody)
        {
        }
    }

    public class AffixBeadAttachment : MonoBehaviour
    {
        public GameObject projectilePrefab;
        public NetworkedBodyAttachment networkedBodyAttachment;

        public void FireProjectile()
        {
        }
    }

    public class MalignantAttractionMarker : MonoBehaviour
    {
        public CharacterMaster attackerMaster;
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public void OnInteractionBegin(Interactor activator)
        {
        }
    }

    public class Interactor : MonoBehaviour
    {
    }

    public class ChestBehavior : MonoBehaviour
    {
        public int dropCount;
    }

    public class RouletteChestController : MonoBehaviour
    {
        public int dropCount;
    }

    public class ShrineChanceBehavior : MonoBehaviour
    {
        public object chanceDollDropTable;

        public void AddShrineStack(Interactor activator)
        {
        }
    }

    public class BlightZoneController : MonoBehaviour
    {
        public void BlightEnemiesInRadius(TeamIndex team) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<BlightZoneController, TeamIndex>((self, t) => { }), this, team);
    }

    public class DreamDemonProjectileController : MonoBehaviour
    {
        public void OnProjectileExplosion()
        {
        }
    }

    public class NanoBugDebuffController : MonoBehaviour
    {
        public class NanoBugOrb : Orbs.Orb
        {
        }

        public void FireOrb()
        {
        }
    }

    public class ReaperTetherController : MonoBehaviour
    {
        public class ImpactState : EntityStates.EntityState
        {
            public override void OnEnter()
            {
            }
        }
    }

    public class AcolyteExtractedSoulController : MonoBehaviour
    {
        public class DamageOrb : Orbs.Orb
        {
        }

        public void OnIncomingDamageServer(DamageInfo damageInfo)
        {
        }
    }

    public class DrifterBagController : MonoBehaviour
    {
        public void CmdDamageBaggedObject(float damage)
        {
        }
    }

    public class SharedSufferingManager : MonoBehaviour
    {
        public float[] damagePools { get; } = new float[(int)TeamIndex.Count];

        public void SendToDamagePool(DamageReport damageReport)
        {
        }

        public void DealDamage()
        {
        }
    }

    public static class GoldTitanManager
    {
        public static readonly List<CharacterMaster> currentTitans = new();
    }

    public static class EffectManager
    {
        /// <summary>
        /// Spawns nothing here, whatever the arguments; the game's SpawnEffect instantiates the
        /// effect prefab and, when transmit is true, also sends it to clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, object effectData, bool transmit)
        {
        }
    }
}

public class Xoroshiro128Plus
{
}
