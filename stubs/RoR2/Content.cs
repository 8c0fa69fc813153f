// Stand-in for the game's content (RoR2.dll): item, equipment and buff definitions, the content packs'
// static fields that hold them, and the catalogs the code looks them up in. GameStartup fills them.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public enum BuffIndex
    {
        None = -1
    }

    public enum BodyIndex
    {
        None = -1
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex _itemIndex = ItemIndex.None;
        public string nameToken;

        public ItemIndex itemIndex => _itemIndex;

        /// <summary>Grants an item to a body; the duplicator's share is handed on by HandleDuplicator.</summary>
        public static void AttemptGrant(ItemIndex itemToGrant, CharacterBody pickerBody, float count)
        {
            HandleDuplicator(itemToGrant, pickerBody, count);

            static void HandleDuplicator(ItemIndex itemToGrant, CharacterBody pickerBody, float count) => MonoMod.RuntimeDetour.Hook.Run(MethodBase.GetCurrentMethod(), new Action<ItemIndex, CharacterBody, float>((i, b, c) => { }), itemToGrant, pickerBody, count);
        }
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex _equipmentIndex = EquipmentIndex.None;
        public string nameToken;

        public EquipmentIndex equipmentIndex => _equipmentIndex;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        /// <summary>
        /// Nothing here sets this field, so every buff reads as not being a damage-over-time buff.
        /// </summary>
        public bool isDOT;
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> itemDefs = new();

        public static int itemCount => itemDefs.Count;

        public static ItemDef GetItemDef(ItemIndex itemIndex) => (uint)itemIndex < (uint)itemDefs.Count ? itemDefs[(int)itemIndex] : null;
    }

    public static class EquipmentCatalog
    {
        internal static readonly List<EquipmentDef> equipmentDefs = new();

        public static IEnumerable<EquipmentIndex> allEquipment => equipmentDefs.ConvertAll(d => d.equipmentIndex);

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => (uint)equipmentIndex < (uint)equipmentDefs.Count ? equipmentDefs[(int)equipmentIndex] : null;
    }

    public static class BuffCatalog
    {
        internal static readonly List<BuffDef> buffDefs = new();
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodyPrefabs = new();

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodyPrefabs.FindIndex(b => b.name == bodyName);

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (uint)bodyIndex < (uint)bodyPrefabs.Count ? bodyPrefabs[(int)bodyIndex] : null;

        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.GetComponent<CharacterBody>();
    }

    public static class ProjectileCatalog
    {
        internal static readonly List<GameObject> projectilePrefabs = new();

        public static int FindProjectileIndex(string projectileName) => projectilePrefabs.FindIndex(p => p.name == projectileName);
    }

    /// <summary>Fills the content packs' static fields with definitions and gives each a distinct index.</summary>
    internal static class ContentLoader
    {
        /// <summary>
        /// The catalogs stay empty until this runs; the game instead fills its catalogs from its
        /// own content packs.
        /// </summary>
        internal static void Load()
        {
            foreach (Type pack in new[] { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(DLC4Content) })
            {
                Fill<ItemDef>(pack.GetNestedType("Items"), def =>
                {
                    def._itemIndex = (ItemIndex)ItemCatalog.itemDefs.Count;
                    def.nameToken = "ITEM_" + def.name.ToUpperInvariant() + "_NAME";
                    ItemCatalog.itemDefs.Add(def);
                });
                Fill<EquipmentDef>(pack.GetNestedType("Equipment"), def =>
                {
                    def._equipmentIndex = (EquipmentIndex)EquipmentCatalog.equipmentDefs.Count;
                    def.nameToken = "EQUIPMENT_" + def.name.ToUpperInvariant() + "_NAME";
                    EquipmentCatalog.equipmentDefs.Add(def);
                });
                Fill<BuffDef>(pack.GetNestedType("Buffs"), def =>
                {
                    def.buffIndex = (BuffIndex)BuffCatalog.buffDefs.Count;
                    BuffCatalog.buffDefs.Add(def);
                });
            }
        }

        static void Fill<T>(Type holder, Action<T> register) where T : ScriptableObject
        {
            if (holder == null)
            {
                return;
            }
            foreach (FieldInfo field in holder.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var def = ScriptableObject.CreateInstance<T>();
                def.name = field.Name;
                register(def);
                field.SetValue(null, def);
            }
        }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef ArmorPlate, ArmorReductionOnHit, AttackSpeedOnCrit, Bandolier, BarrierOnKill,
                BarrierOnOverHeal, Bear, BeetleGland, Behemoth, BleedOnHit, BleedOnHitAndExplode, BonusGoldPackOnKill,
                BossDamageBonus, BounceNearby, CaptainDefenseMatrix, ChainLightning, CritGlasses, Crowbar, Dagger,
                DeathMark, EnergizedOnEquipmentUse, ExecuteLowHealthElite, ExplodeOnDeath, FallBoots, FireballsOnHit,
                FireRing, Firework, GhostOnKill, GoldOnHit, HeadHunter, HealOnCrit, IceRing, Icicle, IgniteOnKill,
                Infusion, KillEliteFrenzy, LaserTurbine, LightningStrikeOnHit, Medkit, Missile, Mushroom,
                NearbyDamageBonus, NovaOnHeal, NovaOnLowHealth, ParentEgg, Phasing, Plant, RandomDamageZone,
                RoboBallBuddy, Seed, ShockNearby, SiphonOnLowHealth, SprintArmor, SprintBonus, SprintOutOfCombat,
                SprintWisp, Squid, StickyBomb, Thorns, TitanGoldDuringTP, Tooth, TPHealingNova, WarCryOnMultiKill,
                WardOnLevel;
        }

        public static class Equipment
        {
            public static EquipmentDef AffixBlue, AffixRed, AffixWhite, BFG, BurnNearby, CommandMissile, DroneBackup,
                Fruit, GainArmor, GoldGat, LifestealOnHit, Lightning, Meteor, PassiveHealing, Recycle, Saw;
        }

        public static class Buffs
        {
            public static BuffDef AffixRed, AffixWhite, AttackSpeedOnCrit, DeathMark, ElephantArmorBoost, Energized,
                LifeSteal, MedkitHeal, NoCooldowns, PowerBuff, Pulverized, Warbanner, WarCryBuff, WhipBoost;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef BearVoid, BleedOnHitVoid, ChainLightningVoid, ConvertCritChanceToCritDamage, CritDamage,
                CritGlassesVoid, DroneWeapons, ElementalRingVoid, ExplodeOnDeathVoid, FragileDamageBonus,
                FragileDamageBonusConsumed, GoldOnHurt, HealingPotionConsumed, ImmuneToDebuff, LunarSun,
                MinorConstructOnKill, MissileVoid, MoveSpeedOnKill, MushroomVoid, OutOfCombatArmor, PermanentDebuffOnHit,
                PrimarySkillShuriken, RandomlyLunar, SlowOnHitVoid, StrengthenBurn, VoidMegaCrabItem;
        }

        public static class Equipment
        {
            public static EquipmentDef GummyClone, Molotov, MultiShopCard, VendingMachine;
        }

        public static class Buffs
        {
            public static BuffDef BearVoidReady, KillMoveSpeed, OutOfCombatArmorBuff, PermanentDebuff;
        }
    }

    public static class DLC2Content
    {
        public static class Items
        {
            public static ItemDef AttackSpeedPerNearbyAllyOrEnemy, BarrageOnBoss, BoostAllStats, ExtraShrineItem,
                IncreaseDamageOnMultiKill, IncreasePrimaryDamage, ItemDropChanceOnKill, KnockBackHitEnemies,
                LowerPricedChests, LowerPricedChestsConsumed, MeteorAttackOnHighDamage, SpeedBoostPickup, StunAndPierce,
                TeleportOnLowHealth, TriggerEnemyDebuffs;
        }

        public static class Equipment
        {
            public static EquipmentDef EliteAurelioniteEquipment, EliteBeadEquipment;
        }

        public static class Buffs
        {
            public static BuffDef AttackSpeedPerNearbyAllyOrEnemyBuff, BoostAllStatsBuff, ElusiveAntlersBuff,
                IncreaseDamageBuff, lunarruin, Oiled;
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static ItemDef BarrierOnCooldown, CritAtLowerElevation, DronesDropDynamite, Duplicator,
                JumpDamageStrike, PhysicsProjectile, PowerCube, SharedSuffering, ShieldBooster, SpeedOnPickup, WyrmOnHit;
        }

        public static class Equipment
        {
            public static EquipmentDef Parry;
        }

        public static class Buffs
        {
            public static BuffDef CritChanceAndDamage, JumpDamageStrikeCharge, PowerCubeBuff, SpeedOnPickup;
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef BlightZone, CausticPheromones, DreamDemon, GhostBlades, GoldenGoose,
                LowHealthOrbSpawner, LowHealthOrbSpawnerConsumed, SanguineChalice, SprintDamage, VileCenser;
        }

        public static class Buffs
        {
            public static BuffDef MalignantAttractionActive;
        }
    }
}
