// Stand-in for the game's prefabs (RoR2.dll's assets): a GameObject for each Addressables key the mod or the example loads, with
// the components the mod looks for, registered with the UnityEngine stand-in's Addressables. Bodies go into the
// BodyCatalog; every other prefab carries a ProjectileController and goes into the ProjectileCatalog.
using System;
using System.IO;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    internal static class Prefabs
    {
        static readonly string[] bodies =
        {
            "Base/BeetleGland/BeetleGuardAllyBody.prefab",
            "Base/Commando/CommandoBody.prefab",
            "Base/Drones/BackupDroneBody.prefab",
            "Base/Engi/EngiTurretBody.prefab",
            "Base/Engi/EngiWalkerTurretBody.prefab",
            "Base/Nullifier/NullifierAllyBody.prefab",
            "Base/RoboBallBuddy/RoboBallGreenBuddyBody.prefab",
            "Base/RoboBallBuddy/RoboBallRedBuddyBody.prefab",
            "Base/Squid/SquidTurretBody.prefab",
            "Base/Titan/TitanGoldBody.prefab",
            "Base/Toolbot/ToolbotBody.prefab",
            "DLC1/MajorAndMinorConstruct/MinorConstructOnKillBody.prefab",
            "DLC1/VoidJailer/VoidJailerAllyBody.prefab",
            "DLC1/VoidMegaCrab/VoidMegaCrabAllyBody.prefab",
            "DLC2/FalseSon/FalseSonBody.prefab",
            "DLC3/FriendUnit/FriendUnitBody.prefab",
        };

        static readonly string[] projectiles =
        {
            "Base/BFG/BeamSphere.prefab",
            "Base/Bandit2/Bandit2ShivProjectile.prefab",
            "Base/BleedOnHitAndExplode/BleedOnHitAndExplodeDelay.prefab",
            "Base/Captain/CaptainAirstrikeAltProjectile.prefab",
            "Base/Captain/CaptainAirstrikeProjectile1.prefab",
            "Base/Captain/CaptainSupplyDrop, Base.prefab",
            "Base/Captain/CaptainSupplyDrop, EquipmentRestock.prefab",
            "Base/Captain/CaptainSupplyDrop, Hacking.prefab",
            "Base/Captain/CaptainSupplyDrop, Healing.prefab",
            "Base/Captain/CaptainSupplyDrop, Shocking.prefab",
            "Base/Captain/CaptainTazer.prefab",
            "Base/Commando/CommandoGrenadeProjectile.prefab",
            "Base/Commando/FMJRamping.prefab",
            "Base/Common/FireTrail.prefab",
            "Base/Common/MissileProjectile.prefab",
            "Base/Croco/CrocoDiseaseProjectile.prefab",
            "Base/Croco/CrocoLeapAcid.prefab",
            "Base/Croco/CrocoSpit.prefab",
            "Base/Dagger/DaggerProjectile.prefab",
            "Base/ElementalRings/FireTornado.prefab",
            "Base/EliteLightning/LightningStake.prefab",
            "Base/Engi/EngiGrenadeProjectile.prefab",
            "Base/Engi/EngiHarpoon.prefab",
            "Base/FireballsOnHit/FireMeatBall.prefab",
            "Base/Firework/FireworkProjectile.prefab",
            "Base/GoldGat/GoldGatController.prefab",
            "Base/Huntress/HuntressArrowRain.prefab",
            "Base/Icicle/IcicleAura.prefab",
            "Base/LaserTurbine/LaserTurbineBomb.prefab",
            "Base/LaserTurbine/LaserTurbineController.prefab",
            "Base/Loader/LoaderPylon.prefab",
            "Base/Loader/LoaderYankHook.prefab",
            "Base/Loader/LoaderZapCone.prefab",
            "Base/LunarSkillReplacements/LunarNeedleProjectile.prefab",
            "Base/LunarSkillReplacements/LunarSecondaryProjectile.prefab",
            "Base/Mage/MageFireboltBasic.prefab",
            "Base/Mage/MageIceBombProjectile.prefab",
            "Base/Mage/MageIcewallPillarProjectile.prefab",
            "Base/Mage/MageLightningBombProjectile.prefab",
            "Base/Mage/MageLightningboltBasic.prefab",
            "Base/Merc/EvisOverlapProjectile.prefab",
            "Base/Merc/EvisProjectile.prefab",
            "Base/Meteor/MeteorStorm.prefab",
            "Base/Mushroom/MushroomWard.prefab",
            "Base/NovaOnLowHealth/VagrantNovaItemBodyAttachment.prefab",
            "Base/Nullifier/NullifierDeathBombProjectile.prefab",
            "Base/Plant/DeskplantWard.prefab",
            "Base/Saw/Sawmerang.prefab",
            "Base/StickyBomb/StickyBomb.prefab",
            "Base/Toolbot/CryoCanisterBombletsProjectile.prefab",
            "Base/Toolbot/CryoCanisterProjectile.prefab",
            "Base/Treebot/SyringeProjectile.prefab",
            "Base/Treebot/SyringeProjectileHealing.prefab",
            "Base/Treebot/TreebotFlowerSeed.prefab",
            "Base/Treebot/TreebotFruitSeedProjectile.prefab",
            "Base/Treebot/TreebotMortar2.prefab",
            "Base/Treebot/TreebotMortarRain.prefab",
            "DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab",
            "DLC1/LunarSun/LunarSunProjectile.prefab",
            "DLC1/Molotov/MolotovClusterProjectile.prefab",
            "DLC1/Molotov/MolotovProjectileDotZone.prefab",
            "DLC1/Molotov/MolotovSingleProjectile.prefab",
            "DLC1/PrimarySkillShuriken/ShurikenProjectile.prefab",
            "DLC1/Railgunner/RailgunnerPistolProjectile.prefab",
            "DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab",
            "DLC1/VoidMegaCrab/VoidMegaCrabDeathBombProjectile.prefab",
            "DLC1/VoidMegaCrab/VoidMegaCrabDeathBombletsProjectile.prefab",
            "DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigProjectile.prefab",
            "DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigProjectileCorrupted.prefab",
            "DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallProjectile.prefab",
            "DLC2/Chef/BoostedIceBoxIceCubeProjectile.prefab",
            "DLC2/Chef/BoostedRolyPolyProjectile.prefab",
            "DLC2/Chef/BoostedSearFireballProjectile.prefab",
            "DLC2/Chef/ChefCleaver.prefab",
            "DLC2/Chef/ChefDiceEnhanced.prefab",
            "DLC2/Chef/ChefGlazeProjectile.prefab",
            "DLC2/Chef/ChefGlazeProjectileUtility.prefab",
            "DLC2/Chef/ChefGlazeProjectileUtilityFrozen.prefab",
            "DLC2/Chef/ChefGlazeProjectileUtilityIgnited.prefab",
            "DLC2/Chef/ChefImpactOilBoosted.prefab",
            "DLC2/Chef/ChefImpactOilBoostedFrozen.prefab",
            "DLC2/Elites/EliteAurelionite/AffixAurelioniteCenterProjectile.prefab",
            "DLC2/Elites/EliteAurelionite/AffixAurelionitePreStrikeProjectile.prefab",
            "DLC2/Elites/EliteBead/BeadProjectileTrackingBomb.prefab",
            "DLC2/FalseSon/LunarSpike.prefab",
            "DLC2/Items/BarrageOnBoss/BossMissileProjectile.prefab",
            "DLC2/Items/StunAndPierce/StunAndPierceBoomerang.prefab",
            "DLC2/Seeker/SojournVehicle/SojournVehicle.prefab",
            "DLC2/Seeker/SoulSpiralProjectile.prefab",
            "DLC2/Seeker/SpiritPunchFinisherProjectile.prefab",
            "DLC2/Seeker/SpiritPunchProjectile.prefab",
            "DLC2/Seeker/UnseenHandMovingProjectile.prefab",
            "DLC3/Drone Tech/CommandJailerDroneCage.prefab",
            "DLC3/Drone Tech/HaulerThrowProjectile.prefab",
            "DLC3/Items/DronesDropDynamite/DynamiteProjectile.prefab",
            "DLC3/Items/WyrmOnHit/WyrmProjectile.prefab",
            "DLC4/Acolyte/HauntWight.prefab",
            "DLC4/LilReaper/BigSlashProjectile.prefab",
            "DLC4/LilReaper/SlashStormProjectile.prefab",
            "DLC4/LilReaper/SoulStormProjectile.prefab",
            "DLC4/LilReaper/SoulStormRecastProjectile.prefab",
        };

        internal static void Register()
        {
            foreach (string key in bodies)
            {
                // Each body gets only these five components here, whereas the game's body prefabs
                // carry many more, such as a model locator.
                var body = Make(Path.GetFileNameWithoutExtension(key), typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(SkillLocator), typeof(EquipmentSlot));
                var characterBody = body.GetComponent<CharacterBody>();
                characterBody.bodyIndex = (BodyIndex)BodyCatalog.bodyPrefabs.Count;
                // The token is the prefab name upper-cased plus _NAME: CommandoBody gives
                // COMMANDOBODY_NAME, which is not the game's COMMANDO_BODY_NAME.
                characterBody.baseNameToken = body.name.ToUpperInvariant() + "_NAME";
                var skills = body.GetComponent<SkillLocator>();
                // The four GenericSkill components get no skillDef, so every slot's skillDef is
                // null here, unlike the game's bodies, whose skills start with a definition.
                skills.primary = body.AddComponent<GenericSkill>();
                skills.secondary = body.AddComponent<GenericSkill>();
                skills.utility = body.AddComponent<GenericSkill>();
                skills.special = body.AddComponent<GenericSkill>();
                BodyCatalog.bodyPrefabs.Add(body);
                Add("RoR2/" + key, body);
            }
            foreach (string key in projectiles)
            {
                // Each projectile prefab carries a ProjectileController and nothing else, so it
                // has none of the game's damage, motion or impact components. Its catalogIndex is
                // its position in ProjectileCatalog.projectilePrefabs.
                var projectile = Make(Path.GetFileNameWithoutExtension(key), typeof(ProjectileController));
                projectile.GetComponent<ProjectileController>().catalogIndex = ProjectileCatalog.projectilePrefabs.Count;
                ProjectileCatalog.projectilePrefabs.Add(projectile);
                Add("RoR2/" + key, projectile);
            }

            var master = Make("PlayerMaster", typeof(NetworkIdentity), typeof(CharacterMaster), typeof(Inventory), typeof(PlayerCharacterMasterController), typeof(MinionOwnership));
            master.GetComponent<CharacterMaster>().bodyPrefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("CommandoBody"));
            Add("RoR2/Base/Core/PlayerMaster.prefab", master);
            Add("RoR2/Base/Core/NetworkUser.prefab", Make("NetworkUser", typeof(NetworkIdentity)));

            var itemIcon = Add("RoR2/Base/UI/ItemIcon.prefab", Make("ItemIcon", typeof(ItemIcon), typeof(TooltipProvider)));
            var scoreboardItemIcon = Add("RoR2/Base/UI/ItemIconScoreboard_InGame.prefab", Make("ItemIconScoreboard_InGame", typeof(ItemIcon), typeof(TooltipProvider)));

            var strip = Make("ScoreboardStrip", typeof(ScoreboardStrip));
            Child(strip, "ItemInventoryDisplay", typeof(ItemInventoryDisplay)).GetComponent<ItemInventoryDisplay>().itemIconPrefab = scoreboardItemIcon;
            Child(strip, "EquipmentIcon", typeof(EquipmentIcon), typeof(TooltipProvider));
            Add("RoR2/Base/UI/ScoreboardStrip.prefab", strip);

            var hud = Make("HUDSimple", typeof(HUD));
            Child(hud, "ItemInventoryDisplay", typeof(ItemInventoryDisplay)).GetComponent<ItemInventoryDisplay>().itemIconPrefab = itemIcon;
            Child(hud, "EquipmentIcon", typeof(EquipmentIcon), typeof(TooltipProvider));
            foreach (SkillSlot slot in new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special })
            {
                Child(hud, slot + "SkillIcon", typeof(SkillIcon), typeof(TooltipProvider)).GetComponent<SkillIcon>().targetSkillSlot = slot;
            }
            var scoreboard = Child(hud, "ScoreboardPanel", typeof(ScoreboardController));
            scoreboard.GetComponent<ScoreboardController>().stripPrefab = strip;
            hud.GetComponent<HUD>().scoreboardPanel = scoreboard;
            Add("RoR2/Base/UI/HUDSimple.prefab", hud);

            Add("RoR2/DLC3/DLC3RunBehavior.prefab", Make("DLC3RunBehavior", typeof(SharedSufferingManager)));
            var moneyPack = Make("BonusMoneyPack");
            Child(moneyPack, "PickupTrigger", typeof(MoneyPickup));
            Add("RoR2/Base/BonusGoldPackOnKill/BonusMoneyPack.prefab", moneyPack);
            var fruitPack = Make("TreebotFruitPack");
            Child(fruitPack, "PickupTrigger", typeof(HealthPickup));
            Add("RoR2/Base/Treebot/TreebotFruitPack.prefab", fruitPack);
            // This SkillDef has only its name set, with no activation state, cooldown or icon as
            // the game's asset has.
            var swap = ScriptableObject.CreateInstance<SkillDef>();
            swap.name = "ToolbotBodySwap";
            Addressables.Register("RoR2/Base/Toolbot/ToolbotBodySwap.asset", swap);
        }

        // Built inactive so that the prefab's own components get no Awake/OnEnable; its copies do.
        static GameObject Make(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (Type type in components)
            {
                go.AddComponent(type);
            }
            return go;
        }

        static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.SetActive(name != "ScoreboardPanel");
            foreach (Type type in components)
            {
                go.AddComponent(type);
            }
            return go;
        }

        static GameObject Add(string key, GameObject prefab)
        {
            Addressables.Register(key, prefab);
            prefab.SetActive(true);
            return prefab;
        }
    }
}
