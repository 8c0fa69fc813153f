/*
 * Registers the plugin with BepInEx and, at startup, tags game prefabs with marker components that
 * carry an item, equipment or skill-slot Index, then fills the static table that says which
 * indexes are tracked and with which TrackerFlags and tooltips. Awake runs first: it binds config,
 * attaches icon and inventory components to UI and player prefabs by address, and applies hooks.
 * Init runs later, in the game's BodyCatalogInit startup phase, and is where content defs are
 * read; only there is ModifyPrefabs called to tag projectiles, wards, ally bodies and elite
 * effects. The static fields filled here are shared with the rest of the assembly. Update polls a
 * configured key that resets all trackers through the local player's master.
 */
using BepInEx;
using BepInEx.Configuration;
using Lanrania;
using ItemStatistics.Components;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

[assembly: HG.Reflection.SearchableAttribute.OptIn]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Example")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ItemStatistics.Tests")]

namespace ItemStatistics
{
    /// <summary>
    /// Both dependencies are soft: BepInEx orders this plugin after those plugins when they are
    /// installed, but still loads it when they are absent.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModGuid, "ItemStatistics", Version)]
    public class ItemStatisticsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Constants used by the BepInPlugin attribute on this class; being const, their values are
        /// compiled into any assembly that references them.
        /// </summary>
        public const string ModGuid = "lanrania.ItemStatistics";
        public const string Version = "1.2.12";

        /// <summary>
        /// Maps each tracked Index to its TrackedDef and is filled once by Init. Keys of several
        /// kinds share this one table, since skill slots, MiscIndex values, item defs and equipment
        /// defs are all added as Index keys. Readonly fixes only the reference; the contents stay
        /// mutable and are reachable from the test and Example assemblies through
        /// InternalsVisibleTo.
        /// </summary>
        internal static readonly Dictionary<Index, TrackedDef> indexToDef = new();
        /// <summary>
        /// Pairs an item Index with a BuffIndex, filled in Init. Every item listed here also has a
        /// row in indexToDef, but the set is not the same as the StackCombat rows: SprintBonus uses
        /// StackCombat with no buff pair, while JumpDamageStrike has a buff pair but a custom
        /// TrackedDef.
        /// </summary>
        internal static readonly List<(Index index, BuffIndex buff)> combatBuffsTrackers = new();

        /// <summary>
        /// Copy of the common missile prefab made in DoMissilePrefab and tagged with
        /// CommandMissile; it stays null until that callback has run.
        /// </summary>
        internal static GameObject missileLauncher;

        /// <summary>
        /// Copies of elite effect prefabs retagged with HeadHunter by DoDualElitePrefab. They are
        /// assigned inside the async DoElites only after all five loads finish, so they can still
        /// be null for a while after Init returns, and stay null if the loads fail.
        /// </summary>
        internal static GameObject hhOverloading;
        internal static GameObject hhFireTrail;
        internal static GameObject hhGoldOuter;
        internal static GameObject hhGoldInner;
        internal static GameObject hhBead;

        /// <summary>
        /// Projectile catalog index of CrocoDiseaseProjectile, looked up by name at the end of
        /// Init.
        /// </summary>
        internal static int crocoDiseaseProjectileIndex;

        /// <summary>
        /// Body catalog index of FalseSonBody, looked up by name at the end of Init.
        /// </summary>
        internal static BodyIndex falseSonCharacterBodyIndex;

        /// <summary>
        /// Runs once when BepInEx loads the plugin. Prefab edits that use only IndexType values are
        /// registered here, while those that read RoR2Content and DLC content defs wait for Init.
        /// </summary>
        private void Awake()
        {
            // The namespace-qualified name is needed because the argument is
            // BaseUnityPlugin.Config, the plugin's own BepInEx ConfigFile, which would otherwise
            // shadow the ItemStatistics.Config class.
            ItemStatistics.Config.DoConfig(Config);

            // Despite the name this call is synchronous; it only registers the prefab edits and
            // returns.
            ModifyAddressablesAsync();

            GuiManager.Setup();

            // Started after the addressable and GUI setup, so the logged time covers only the
            // language handler registration and the hook scan.
            var stopwatch = Stopwatch.StartNew();

            // The handler adds this plugin's Language folder to the folders the game collects
            // language files from.
            Language.collectLanguageRootFolders += CollectLanguageRootFolders;

            // Applies the hooks discovered through HookAttribute; this is the step whose duration
            // the next line reports.
            HookAttribute.ScanAndApply();

            // Seconds are formatted to two decimals, so an elapsed 0.4567 s is logged as "Hooks
            // completed in 0.46s".
            Lanrania.log.info($"Hooks completed in {stopwatch.Elapsed.TotalSeconds:f2}s");
        }

        /// <summary>
        /// Polled every frame; resetAllKey.Value is read on each call, so a new value set on the
        /// entry applies on the next frame.
        /// </summary>
        private void Update()
        {
            if (Lanrania.Utilities.IsKeyDown(ItemStatistics.Config.resetAllKey.Value, true))
            {
                // Before a local user exists, or while its cachedMaster is null, these
                // null-conditionals turn the key press into a no-op instead of an exception.
                var firstLocalUser = LocalUserManager.GetFirstLocalUser();
                var master = firstLocalUser?.cachedMaster;
                // The PlayerMaster prefab gets a TrackedInventory in ModifyAddressablesAsync; the
                // reset request goes through the master's trackedInventory member.
                master?.trackedInventory.CallCmdResetAllTrackers();
            }
        }

        /// <summary>
        /// Edits UI, player-master and run-behaviour prefabs by address. All registrations sit in
        /// one try, so the first call that throws skips every registration after it, and the
        /// exception is logged instead of escaping Awake.
        /// </summary>
        private static void ModifyAddressablesAsync()
        {
            try
            {
                // The item icon and the in-game scoreboard item icon get the same behaviour; the
                // lambda receives the added IconBehaviour and sets its type to Item.
                Lanrania.Utilities.AddressableAddComp<IconBehaviour>(
                    "RoR2/Base/UI/ItemIcon.prefab",
                    a => a.type = IndexType.Item);
                Lanrania.Utilities.AddressableAddComp<IconBehaviour>(
                    "RoR2/Base/UI/ItemIconScoreboard_InGame.prefab",
                    a => a.type = IndexType.Item);
                // A null configure action: the TrackedInventory is added with nothing set on it
                // here.
                Lanrania.Utilities.AddressableAddComp<TrackedInventory>(
                    "RoR2/Base/Core/PlayerMaster.prefab",
                    null);

                // Every EquipmentIcon and every SkillIcon found under the HUD prefab gets its own
                // IconBehaviour, typed Equip or SkillSlot, so a HUD holding two equipment icons
                // ends up with two Equip behaviours.
                Lanrania.Utilities.DoAddressable("RoR2/Base/UI/HUDSimple.prefab",
                    hudsimple =>
                    {
                        var equipmentIcons = hudsimple.GetComponentsInChildren<EquipmentIcon>();
                        foreach (var v in equipmentIcons)
                            v.gameObject.AddComponent<IconBehaviour>().type = IndexType.Equip;

                        var skillIcons = hudsimple.GetComponentsInChildren<SkillIcon>();
                        foreach (var v in skillIcons)
                            v.gameObject.AddComponent<IconBehaviour>().type = IndexType.SkillSlot;
                    }, false);

                // Unlike the HUD, only the first EquipmentIcon found in the scoreboard strip is
                // tagged; the same strip is then passed to PlayerTooltip.CreateTooltipPrefab.
                Lanrania.Utilities.DoAddressable("RoR2/Base/UI/ScoreboardStrip.prefab",
                    scoreboardStrip =>
                    {
                        scoreboardStrip.GetComponentInChildren<EquipmentIcon>().gameObject.AddComponent<IconBehaviour>().type = IndexType.Equip;
                        PlayerTooltip.CreateTooltipPrefab(scoreboardStrip);
                    }, false);

                // Toolbot stance setup and the SharedSuffering add-on are inside the same try, so
                // an earlier failure skips them as well.
                ToolbotStance.DoSetup();

                // The SharedSuffering add-on goes on the DLC3 run behaviour prefab; Init gives the
                // SharedSuffering item its own row with sharedsuffering_tooltip.
                Lanrania.Utilities.AddressableAddComp<SharedSufferingAddOn>("RoR2/DLC3/DLC3RunBehavior.prefab", null);
            }
            catch (Exception e)
            {
                // The whole exception, stack trace included, is appended to the message.
                Lanrania.log.error($"Failed to do addressables\n" + e);
            }
        }

        /// <summary>
        /// Called only from Init, because nearly every call here reads a content def such as
        /// RoR2Content.Items.StickyBomb. ProcComponent goes on projectiles, wards, controllers and
        /// pickups, and MinionComponent goes on ally body prefabs. One Index may tag several
        /// prefabs, e.g. LaserTurbine tags both its controller and its bomb.
        /// </summary>
        private static void ModifyPrefabs()
        {
            // Items with projectiles or effects are tagged with the item def; the list continues
            // with equipment and then survivor skills further down.
            AddProcComponent("RoR2/Base/StickyBomb/StickyBomb.prefab", RoR2Content.Items.StickyBomb);
            AddProcComponent("RoR2/Base/ElementalRings/FireTornado.prefab", RoR2Content.Items.FireRing);
            AddProcComponent("RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab", DLC1Content.Items.ElementalRingVoid);
            AddProcComponent("RoR2/Base/FireballsOnHit/FireMeatBall.prefab", RoR2Content.Items.FireballsOnHit);
            AddProcComponent("RoR2/DLC1/PrimarySkillShuriken/ShurikenProjectile.prefab", DLC1Content.Items.PrimarySkillShuriken);
            AddProcComponent("RoR2/Base/LaserTurbine/LaserTurbineController.prefab", RoR2Content.Items.LaserTurbine);
            AddProcComponent("RoR2/Base/LaserTurbine/LaserTurbineBomb.prefab", RoR2Content.Items.LaserTurbine);
            AddProcComponent("RoR2/Base/Icicle/IcicleAura.prefab", RoR2Content.Items.Icicle);
            AddProcComponent("RoR2/Base/NovaOnLowHealth/VagrantNovaItemBodyAttachment.prefab", RoR2Content.Items.NovaOnLowHealth);
            AddProcComponent("RoR2/Base/Firework/FireworkProjectile.prefab", RoR2Content.Items.Firework);
            AddProcComponent("RoR2/DLC1/LunarSun/LunarSunProjectile.prefab", DLC1Content.Items.LunarSun);
            AddProcComponent("RoR2/Base/Dagger/DaggerProjectile.prefab", RoR2Content.Items.Dagger);
            AddProcComponent("RoR2/Base/BleedOnHitAndExplode/BleedOnHitAndExplodeDelay.prefab", RoR2Content.Items.BleedOnHitAndExplode);
            AddProcComponent("RoR2/DLC2/Items/StunAndPierce/StunAndPierceBoomerang.prefab", DLC2Content.Items.StunAndPierce);
            AddProcComponent("RoR2/DLC2/Items/BarrageOnBoss/BossMissileProjectile.prefab", DLC2Content.Items.BarrageOnBoss);
            // The money pack's ProcComponent goes on the child object holding MoneyPickup rather
            // than on the prefab root.
            Lanrania.Utilities.DoAddressable<GameObject>(
                "RoR2/Base/BonusGoldPackOnKill/BonusMoneyPack.prefab",
                a => a.GetComponentInChildren<MoneyPickup>().gameObject.AddComponent<ProcComponent>().index = RoR2Content.Items.BonusGoldPackOnKill,
                false);
            AddProcComponent("RoR2/DLC3/Items/DronesDropDynamite/DynamiteProjectile.prefab", DLC3Content.Items.DronesDropDynamite);
            AddProcComponent("RoR2/DLC3/Items/WyrmOnHit/WyrmProjectile.prefab", DLC3Content.Items.WyrmOnHit);

            // Mushroom and Plant wards are tagged with ProcComponent like projectiles; their
            // TrackedDefs in Init are Heal.
            AddProcComponent("RoR2/Base/Mushroom/MushroomWard.prefab", RoR2Content.Items.Mushroom);
            AddProcComponent("RoR2/Base/Plant/DeskplantWard.prefab", RoR2Content.Items.Plant);

            // Ally bodies get MinionComponent instead. Several bodies can share one item: both
            // RoboBallBuddy bodies carry RoboBallBuddy, and the VoidJailer, Nullifier and
            // VoidMegaCrab ally bodies all carry VoidMegaCrabItem.
            AddMinionComponent("RoR2/Base/RoboBallBuddy/RoboBallGreenBuddyBody.prefab", RoR2Content.Items.RoboBallBuddy);
            AddMinionComponent("RoR2/Base/RoboBallBuddy/RoboBallRedBuddyBody.prefab", RoR2Content.Items.RoboBallBuddy);
            AddMinionComponent("RoR2/DLC1/VoidJailer/VoidJailerAllyBody.prefab", DLC1Content.Items.VoidMegaCrabItem);
            AddMinionComponent("RoR2/Base/Nullifier/NullifierAllyBody.prefab", DLC1Content.Items.VoidMegaCrabItem);
            AddMinionComponent("RoR2/DLC1/VoidMegaCrab/VoidMegaCrabAllyBody.prefab", DLC1Content.Items.VoidMegaCrabItem);
            AddMinionComponent("RoR2/Base/BeetleGland/BeetleGuardAllyBody.prefab", RoR2Content.Items.BeetleGland);
            AddMinionComponent("RoR2/Base/Squid/SquidTurretBody.prefab", RoR2Content.Items.Squid);
            AddMinionComponent("RoR2/DLC1/MajorAndMinorConstruct/MinorConstructOnKillBody.prefab", DLC1Content.Items.MinorConstructOnKill);
            AddMinionComponent("RoR2/Base/Titan/TitanGoldBody.prefab", RoR2Content.Items.TitanGoldDuringTP);
            // Equipment and items can also be minion sources: backup drones carry the DroneBackup
            // equipment, and FriendUnitBody carries the PhysicsProjectile item.
            AddMinionComponent("RoR2/Base/Drones/BackupDroneBody.prefab", RoR2Content.Equipment.DroneBackup);
            AddMinionComponent("RoR2/DLC3/FriendUnit/FriendUnitBody.prefab", DLC3Content.Items.PhysicsProjectile);

            // Death bomb projectiles get ProjectileBehaviour with a Projectile kind instead of an
            // Index. Only the VoidMegaCrab death bomb uses ZoeaDeathChilder; its bomblets go back
            // to ZoeaDeath, like the Nullifier and VoidJailer bombs.
            Lanrania.Utilities.AddressableAddComp<ProjectileBehaviour>(
                "RoR2/Base/Nullifier/NullifierDeathBombProjectile.prefab",
                a => a.projectile = ProjectileBehaviour.Projectile.ZoeaDeath);
            Lanrania.Utilities.AddressableAddComp<ProjectileBehaviour>(
                "RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab",
                a => a.projectile = ProjectileBehaviour.Projectile.ZoeaDeath);
            Lanrania.Utilities.AddressableAddComp<ProjectileBehaviour>(
                "RoR2/DLC1/VoidMegaCrab/VoidMegaCrabDeathBombProjectile.prefab",
                a => a.projectile = ProjectileBehaviour.Projectile.ZoeaDeathChilder);
            Lanrania.Utilities.AddressableAddComp<ProjectileBehaviour>(
                "RoR2/DLC1/VoidMegaCrab/VoidMegaCrabDeathBombletsProjectile.prefab",
                a => a.projectile = ProjectileBehaviour.Projectile.ZoeaDeath);

            // Equipment projectiles and controllers; Molotov has three prefabs, cluster, single
            // and dot zone, all tagged with the same equipment.
            AddProcComponent("RoR2/Base/Saw/Sawmerang.prefab", RoR2Content.Equipment.Saw);
            AddProcComponent("RoR2/Base/GoldGat/GoldGatController.prefab", RoR2Content.Equipment.GoldGat);
            AddProcComponent("RoR2/Base/BFG/BeamSphere.prefab", RoR2Content.Equipment.BFG);
            AddProcComponent("RoR2/Base/Meteor/MeteorStorm.prefab", RoR2Content.Equipment.Meteor);
            AddProcComponent("RoR2/DLC1/Molotov/MolotovClusterProjectile.prefab", DLC1Content.Equipment.Molotov);
            AddProcComponent("RoR2/DLC1/Molotov/MolotovSingleProjectile.prefab", DLC1Content.Equipment.Molotov);
            AddProcComponent("RoR2/DLC1/Molotov/MolotovProjectileDotZone.prefab", DLC1Content.Equipment.Molotov);

            // Survivor skill prefabs are tagged with a SkillSlot value instead of a def; Init
            // gives each of the four slots, Primary through Special, a TrackedDef.Skill row.
            AddProcComponent("RoR2/Base/Mage/MageFireboltBasic.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/Base/Mage/MageLightningboltBasic.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/Base/Mage/MageIceBombProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Mage/MageLightningBombProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Mage/MageIcewallPillarProjectile.prefab", SkillSlot.Utility);
            AddProcComponent("RoR2/Base/Merc/EvisProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Merc/EvisOverlapProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Commando/FMJRamping.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Captain/CaptainAirstrikeProjectile1.prefab", SkillSlot.Utility);
            AddProcComponent("RoR2/Base/Captain/CaptainAirstrikeAltProjectile.prefab", SkillSlot.Utility);
            // These Captain supply-drop addresses contain a comma and a space as part of the key
            // string.
            AddProcComponent("RoR2/Base/Captain/CaptainSupplyDrop, Base.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Captain/CaptainSupplyDrop, EquipmentRestock.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Captain/CaptainSupplyDrop, Hacking.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Captain/CaptainSupplyDrop, Healing.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Captain/CaptainSupplyDrop, Shocking.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Captain/CaptainTazer.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Huntress/HuntressArrowRain.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Loader/LoaderYankHook.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Loader/LoaderZapCone.prefab", SkillSlot.Utility);
            AddProcComponent("RoR2/Base/Loader/LoaderPylon.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Engi/EngiGrenadeProjectile.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/Base/Engi/EngiHarpoon.prefab", SkillSlot.Utility);
            // The Engineer turret bodies are the only skill-slot entries that use MinionComponent,
            // both under Special.
            AddMinionComponent("RoR2/Base/Engi/EngiTurretBody.prefab", SkillSlot.Special);
            AddMinionComponent("RoR2/Base/Engi/EngiWalkerTurretBody.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Croco/CrocoSpit.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Croco/CrocoLeapAcid.prefab", SkillSlot.Utility);
            AddProcComponent("RoR2/Base/Croco/CrocoDiseaseProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Toolbot/CryoCanisterProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Toolbot/CryoCanisterBombletsProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Bandit2/Bandit2ShivProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/DLC1/Railgunner/RailgunnerPistolProjectile.prefab", SkillSlot.Primary);
            // Both syringe variants, damaging and healing, are tagged Primary.
            AddProcComponent("RoR2/Base/Treebot/SyringeProjectile.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/Base/Treebot/SyringeProjectileHealing.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/Base/Treebot/TreebotMortar2.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Treebot/TreebotMortarRain.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/Base/Treebot/TreebotFlowerSeed.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/Base/Treebot/TreebotFruitSeedProjectile.prefab", SkillSlot.Special);

            // As with the money pack, the fruit pack tags the child holding HealthPickup, not the
            // root.
            Lanrania.Utilities.DoAddressable<GameObject>(
                "RoR2/Base/Treebot/TreebotFruitPack.prefab",
                a => a.GetComponentInChildren<HealthPickup>().gameObject.AddComponent<ProcComponent>().index = SkillSlot.Special,
                false);

            // All three MegaBlaster projectiles, the corrupted one included, are tagged Secondary.
            AddProcComponent("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigProjectileCorrupted.prefab", SkillSlot.Secondary);

            // The lunar skill replacement projectiles are tagged by the slot they occupy, Primary
            // and Secondary.
            AddProcComponent("RoR2/Base/LunarSkillReplacements/LunarNeedleProjectile.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/Base/LunarSkillReplacements/LunarSecondaryProjectile.prefab", SkillSlot.Secondary);

            AddProcComponent("RoR2/DLC2/Seeker/SpiritPunchProjectile.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/DLC2/Seeker/SpiritPunchFinisherProjectile.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/DLC2/Seeker/SoulSpiralProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/DLC2/Seeker/UnseenHandMovingProjectile.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/DLC2/Seeker/SojournVehicle/SojournVehicle.prefab", SkillSlot.Utility);

            AddProcComponent("RoR2/DLC2/FalseSon/LunarSpike.prefab", SkillSlot.Secondary);

            AddProcComponent("RoR2/DLC2/Chef/ChefCleaver.prefab", SkillSlot.Primary);
            AddProcComponent("RoR2/DLC2/Chef/ChefDiceEnhanced.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC2/Chef/BoostedSearFireballProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC2/Chef/BoostedRolyPolyProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC2/Chef/BoostedIceBoxIceCubeProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC2/Chef/ChefGlazeProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC2/Chef/ChefGlazeProjectileUtility.prefab", SkillSlot.Utility);
            AddProcComponent("RoR2/DLC2/Chef/ChefGlazeProjectileUtilityIgnited.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC2/Chef/ChefGlazeProjectileUtilityFrozen.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC2/Chef/ChefImpactOilBoosted.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC2/Chef/ChefImpactOilBoostedFrozen.prefab", SkillSlot.Special);

            AddProcComponent("RoR2/DLC3/Drone Tech/CommandJailerDroneCage.prefab", SkillSlot.Secondary);
            AddProcComponent("RoR2/DLC3/Drone Tech/HaulerThrowProjectile.prefab", SkillSlot.Secondary);

            AddProcComponent("RoR2/DLC4/Acolyte/HauntWight.prefab", SkillSlot.Secondary);

            AddProcComponent("RoR2/DLC4/LilReaper/BigSlashProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC4/LilReaper/SlashStormProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC4/LilReaper/SoulStormProjectile.prefab", SkillSlot.Special);
            AddProcComponent("RoR2/DLC4/LilReaper/SoulStormRecastProjectile.prefab", SkillSlot.Special);

            // The missile edit goes through DoMissilePrefab, which also makes the CommandMissile
            // copy. DoElites is async void, so ModifyPrefabs returns before the elite prefabs are
            // tagged.
            Lanrania.Utilities.DoAddressable("RoR2/Base/Common/MissileProjectile.prefab", DoMissilePrefab, false);
            // Not awaited: DoElites handles and logs its own failures.
            DoElites();
        }

        /// <summary>
        /// Wraps AddressableAddComp so one call tags a prefab with a ProcComponent; the lambda
        /// captures the passed Index and assigns it to the added component.
        /// </summary>
        private static void AddProcComponent(string addressable, Index index)
        {
            Lanrania.Utilities.AddressableAddComp<ProcComponent>(
                addressable,
                a => a.index = index);
        }

        /// <summary>
        /// Same shape as AddProcComponent but adds MinionComponent, used for ally body prefabs.
        /// </summary>
        private static void AddMinionComponent(string addressable, Index index)
        {
            Lanrania.Utilities.AddressableAddComp<MinionComponent>(
                addressable,
                a => a.index = index);
        }

        /// <summary>
        /// Receives the loaded common missile prefab and produces two tagged prefabs from it: a
        /// CommandMissile copy and the original tagged as Missile.
        /// </summary>
        private static void DoMissilePrefab(GameObject missilePrefab)
        {
            // The copy is made before the original gets its ProcComponent and is tagged on its own
            // with CommandMissile, while the original keeps the Missile item tag.
            missileLauncher = Lanrania.Utilities.CreatePrefab(missilePrefab, "DisposableMissileProjectile");
            missileLauncher.AddComponent<ProcComponent>().index = RoR2Content.Equipment.CommandMissile;
            missilePrefab.AddComponent<ProcComponent>().index = RoR2Content.Items.Missile;
        }

        /// <summary>
        /// Loads five elite prefabs together, tags each with its elite equipment and makes a
        /// HeadHunter copy of each. Being async void, it cannot be awaited by a caller, so the
        /// try/catch here is the only handling of its failures: the error is logged and any hh
        /// fields not yet set stay null.
        /// </summary>
        private static async void DoElites()
        {
            try
            {
                // Order matters: tasks[0] to tasks[4] are read by position below, so an address
                // added or moved here has to match the calls that follow.
                var tasks = new AsyncOperationHandle<GameObject>[]
                {
                Lanrania.Utilities.GetAddressableAsync("RoR2/Base/EliteLightning/LightningStake.prefab"),
                Lanrania.Utilities.GetAddressableAsync("RoR2/Base/Common/FireTrail.prefab"),
                Lanrania.Utilities.GetAddressableAsync("RoR2/DLC2/Elites/EliteBead/BeadProjectileTrackingBomb.prefab"),
                Lanrania.Utilities.GetAddressableAsync("RoR2/DLC2/Elites/EliteAurelionite/AffixAurelionitePreStrikeProjectile.prefab"),
                Lanrania.Utilities.GetAddressableAsync("RoR2/DLC2/Elites/EliteAurelionite/AffixAurelioniteCenterProjectile.prefab")
                };

                // Waits for all five loads; if any load faults, the await throws after they all
                // finish and none of the prefabs below is tagged.
                await Task.WhenAll(tasks.Select(a => a.Task));

                // The lightning stake goes with AffixBlue, the fire trail with AffixRed and the
                // tracking bomb with EliteBeadEquipment, each passed as an EquipmentIndex.
                DoDualElitePrefab(tasks[0].Result, RoR2Content.Equipment.AffixBlue.equipmentIndex,
                    out hhOverloading);
                DoDualElitePrefab(tasks[1].Result, RoR2Content.Equipment.AffixRed.equipmentIndex,
                    out hhFireTrail);
                DoDualElitePrefab(tasks[2].Result, DLC2Content.Equipment.EliteBeadEquipment.equipmentIndex,
                    out hhBead);
                // Both Aurelionite projectiles get the same elite equipment index but separate
                // HeadHunter copies, hhGoldOuter and hhGoldInner.
                DoDualElitePrefab(tasks[3].Result, DLC2Content.Equipment.EliteAurelioniteEquipment.equipmentIndex,
                    out hhGoldOuter);
                DoDualElitePrefab(tasks[4].Result, DLC2Content.Equipment.EliteAurelioniteEquipment.equipmentIndex,
                    out hhGoldInner);
            }
            catch (Exception e)
            {
                Lanrania.log.error(e);
            }
        }

        /// <summary>
        /// Tags the original prefab with the elite's EquipmentIndex, then copies it and switches
        /// the copy's ProcComponent to HeadHunter. The add has to come before the copy:
        /// GetComponent on the copy is dereferenced directly and needs the component already added
        /// to the original.
        /// </summary>
        private static void DoDualElitePrefab(GameObject prefab, EquipmentIndex eliteIndex, out GameObject hhPrefab)
        {
            prefab.AddComponent<ProcComponent>().index = eliteIndex;

            hhPrefab = Lanrania.Utilities.CreatePrefab(prefab, null);
            hhPrefab.GetComponent<ProcComponent>().index = RoR2Content.Items.HeadHunter;
        }

        /// <summary>
        /// The assembly-level SearchableAttribute.OptIn lets the game's attribute search find this
        /// method, which then runs in the BodyCatalogInit phase. Dictionary.Add throws on a key
        /// that is already present, so each Index may appear only once, and a second run of Init
        /// would throw at its first Add.
        /// </summary>
        [InitDuringStartupPhase(GameInitPhase.BodyCatalogInit)]
        private static void Init()
        {
            // Local aliases only shorten the lines below; every Add writes to the static
            // collections.
            var items = indexToDef;
            // All four skill slots share the single TrackedDef.Skill preset.
            items.Add(SkillSlot.Primary, TrackedDef.Skill);
            items.Add(SkillSlot.Secondary, TrackedDef.Skill);
            items.Add(SkillSlot.Utility, TrackedDef.Skill);
            items.Add(SkillSlot.Special, TrackedDef.Skill);

            // MiscIndex rows cover sources that are not items or equipment: regen, barrier, minion
            // damage and shield, each with one flag and one tooltip.
            items.Add(MiscIndex.Regen, new TrackedDef(TrackerFlags.Heal, TrackedDef.regen_portion_tooltip));
            items.Add(MiscIndex.Barrier, new TrackedDef(TrackerFlags.Block, TrackedDef.barrier_blocked_tooltip));
            items.Add(MiscIndex.MinionDamage, new TrackedDef(TrackerFlags.Damage, TrackedDef.minion_portion_tooltip));
            items.Add(MiscIndex.Shield, new TrackedDef(TrackerFlags.Block, TrackedDef.shield_blocked_tooltip));

            // Most rows reuse a preset such as Damage, DamageChance or DamagePortion; rows that
            // need a different tooltip build a TrackedDef from flags and tooltips instead.
            items.Add(RoR2Content.Items.Bear, TrackedDef.ArmorCountChance);
            items.Add(DLC1Content.Items.BearVoid, TrackedDef.ArmorCountChance);
            items.Add(RoR2Content.Items.Crowbar, TrackedDef.Damage);
            items.Add(DLC1Content.Items.ExplodeOnDeathVoid, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.NearbyDamageBonus, TrackedDef.Damage);
            items.Add(DLC1Content.Items.FragileDamageBonus, TrackedDef.Damage);
            items.Add(DLC1Content.Items.FragileDamageBonusConsumed, new TrackedDef(TrackerFlags.Damage, TrackedDef.damage_tooltip));
            items.Add(RoR2Content.Items.BossDamageBonus, TrackedDef.Damage);
            items.Add(RoR2Content.Items.CritGlasses, new TrackedDef(TrackerFlags.Damage, TrackedDef.total_crit_tooltip));
            items.Add(DLC1Content.Items.CritDamage, TrackedDef.Damage);
            items.Add(RoR2Content.Items.DeathMark, TrackedDef.Damage);
            items.Add(DLC1Content.Items.CritGlassesVoid, TrackedDef.DamageChance);
            items.Add(RoR2Content.Items.ExecuteLowHealthElite, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Items.OutOfCombatArmor, TrackedDef.ArmorCountChance);
            items.Add(RoR2Content.Items.SprintArmor, TrackedDef.ArmorChance);
            items.Add(RoR2Content.Items.ArmorPlate, TrackedDef.Armor);
            items.Add(RoR2Content.Items.ParentEgg, TrackedDef.Heal);
            items.Add(RoR2Content.Items.GoldOnHit, TrackedDef.Gold);
            items.Add(DLC1Content.Items.GoldOnHurt, TrackedDef.Gold);
            items.Add(RoR2Content.Items.Thorns, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.Seed, TrackedDef.Heal);
            items.Add(RoR2Content.Items.BleedOnHit, TrackedDef.DamageChance);
            items.Add(DLC1Content.Items.BleedOnHitVoid, TrackedDef.DamageChance);
            items.Add(DLC1Content.Items.SlowOnHitVoid, TrackedDef.Chance);
            items.Add(RoR2Content.Items.Missile, TrackedDef.DamageChance);
            items.Add(DLC1Content.Items.MissileVoid, TrackedDef.DamageChance);
            items.Add(RoR2Content.Items.ChainLightning, TrackedDef.DamageChance);
            items.Add(DLC1Content.Items.ChainLightningVoid, TrackedDef.DamageChance);
            items.Add(RoR2Content.Items.BounceNearby, TrackedDef.DamageChance);
            items.Add(RoR2Content.Items.StickyBomb, TrackedDef.DamageChance);
            items.Add(RoR2Content.Items.IceRing, TrackedDef.Damage);
            items.Add(RoR2Content.Items.FireRing, TrackedDef.Damage);
            items.Add(DLC1Content.Items.ElementalRingVoid, TrackedDef.Damage);
            items.Add(RoR2Content.Items.FireballsOnHit, TrackedDef.DamageChance);
            items.Add(RoR2Content.Items.LightningStrikeOnHit, TrackedDef.DamageChance);
            items.Add(RoR2Content.Items.HealOnCrit, TrackedDef.Heal);
            items.Add(RoR2Content.Items.Behemoth, TrackedDef.Damage);
            items.Add(RoR2Content.Items.IgniteOnKill, TrackedDef.DamagePortionChance);
            items.Add(RoR2Content.Items.ExplodeOnDeath, TrackedDef.DamagePortionChance);
            items.Add(RoR2Content.Items.Dagger, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.Tooth, TrackedDef.Heal);
            items.Add(RoR2Content.Items.Bandolier, TrackedDef.Chance);
            items.Add(RoR2Content.Items.BonusGoldPackOnKill, TrackedDef.Gold);
            // When two flags are combined, two tooltips are passed, here Damage | Attempt with
            // hit_tooltip and portion_tooltip.
            items.Add(RoR2Content.Items.BleedOnHitAndExplode, new TrackedDef(TrackerFlags.Damage | TrackerFlags.Attempt, TrackedDef.hit_tooltip, TrackedDef.portion_tooltip));
            items.Add(RoR2Content.Items.BarrierOnKill, new TrackedDef(TrackerFlags.Heal, TrackedDef.barrier_gained_tooltip));
            items.Add(RoR2Content.Items.Plant, TrackedDef.Heal);
            items.Add(RoR2Content.Items.Mushroom, TrackedDef.Heal);
            items.Add(DLC1Content.Items.MushroomVoid, TrackedDef.Heal);
            items.Add(RoR2Content.Items.Medkit, TrackedDef.Heal);
            items.Add(RoR2Content.Items.TPHealingNova, TrackedDef.Heal);
            items.Add(DLC1Content.Items.HealingPotionConsumed, TrackedDef.Heal);
            items.Add(RoR2Content.Items.BarrierOnOverHeal, new TrackedDef(TrackerFlags.Heal, TrackedDef.barrier_gained_tooltip));
            items.Add(RoR2Content.Items.ShockNearby, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Items.PrimarySkillShuriken, new TrackedDef(TrackerFlags.Damage | TrackerFlags.Attempt, TrackedDef.hit_tooltip, TrackedDef.portion_tooltip));
            items.Add(DLC1Content.Items.StrengthenBurn, TrackedDef.Damage);
            items.Add(RoR2Content.Items.LaserTurbine, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.CaptainDefenseMatrix, TrackedDef.Count);
            items.Add(RoR2Content.Items.Icicle, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.NovaOnLowHealth, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Items.ImmuneToDebuff, new TrackedDef(TrackerFlags.Heal | TrackerFlags.Success, TrackedDef.chance_tooltip, TrackedDef.barrier_gained_tooltip));
            items.Add(RoR2Content.Items.NovaOnHeal, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.SprintWisp, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Items.RandomlyLunar, TrackedDef.Chance);
            items.Add(RoR2Content.Items.Firework, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.Phasing, TrackedDef.Count);
            items.Add(RoR2Content.Items.FallBoots, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.SiphonOnLowHealth, new TrackedDef(TrackerFlags.Damage | TrackerFlags.Heal, TrackedDef.portion_tooltip, TrackedDef.heal_tooltip));
            items.Add(DLC1Content.Items.LunarSun, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.Infusion, TrackedDef.Count);
            items.Add(RoR2Content.Items.HeadHunter, TrackedDef.Damage);
            items.Add(RoR2Content.Items.RoboBallBuddy, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Items.VoidMegaCrabItem, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.BeetleGland, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Items.DroneWeapons, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.GhostOnKill, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Items.MinorConstructOnKill, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.Squid, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Items.TitanGoldDuringTP, TrackedDef.DamagePortion);
            items.Add(DLC2Content.Items.ExtraShrineItem, TrackedDef.Chance);
            items.Add(DLC2Content.Items.IncreasePrimaryDamage, TrackedDef.DamagePortion);
            items.Add(DLC2Content.Items.MeteorAttackOnHighDamage, TrackedDef.DamageChance);
            items.Add(DLC2Content.Items.KnockBackHitEnemies, TrackedDef.Damage);
            items.Add(DLC2Content.Items.StunAndPierce, TrackedDef.DamageChance);
            items.Add(DLC2Content.Items.LowerPricedChests, TrackedDef.Count);
            items.Add(DLC2Content.Items.LowerPricedChestsConsumed, TrackedDef.Count);
            items.Add(DLC2Content.Items.ItemDropChanceOnKill, TrackedDef.Chance);
            items.Add(DLC2Content.Items.BarrageOnBoss, TrackedDef.DamagePortion);
            items.Add(DLC2Content.Items.TeleportOnLowHealth, new TrackedDef(TrackerFlags.Damage | TrackerFlags.Success, TrackedDef.count_tooltip, TrackedDef.portion_tooltip));
            items.Add(DLC2Content.Items.TriggerEnemyDebuffs, TrackedDef.Damage);
            // Every StackCombat item in this group except SprintBonus also gets a buff pair in
            // combatBuffsTrackers below.
            items.Add(RoR2Content.Items.WardOnLevel, TrackedDef.StackCombat);
            items.Add(RoR2Content.Items.WarCryOnMultiKill, TrackedDef.StackCombat);
            items.Add(RoR2Content.Items.EnergizedOnEquipmentUse, TrackedDef.StackCombat);
            items.Add(RoR2Content.Items.KillEliteFrenzy, TrackedDef.StackCombat);
            items.Add(DLC1Content.Items.MoveSpeedOnKill, TrackedDef.StackCombat);
            items.Add(DLC2Content.Items.SpeedBoostPickup, TrackedDef.StackCombat);
            items.Add(DLC2Content.Items.BoostAllStats, TrackedDef.StackCombat);
            items.Add(RoR2Content.Items.SprintBonus, TrackedDef.StackCombat);
            items.Add(RoR2Content.Items.SprintOutOfCombat, TrackedDef.Stack);
            items.Add(RoR2Content.Items.ArmorReductionOnHit, TrackedDef.StackHit);
            items.Add(DLC1Content.Items.PermanentDebuffOnHit, TrackedDef.StackHit);
            items.Add(RoR2Content.Items.RandomDamageZone, TrackedDef.StackHit);
            items.Add(DLC2Content.Items.IncreaseDamageOnMultiKill, TrackedDef.StackHit);
            items.Add(DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy, TrackedDef.StackHitSkill);
            items.Add(RoR2Content.Items.AttackSpeedOnCrit, TrackedDef.StackHitSkill);
            items.Add(DLC3Content.Items.DronesDropDynamite, TrackedDef.DamagePortion);
            items.Add(DLC3Content.Items.PowerCube, TrackedDef.Armor);
            items.Add(DLC3Content.Items.JumpDamageStrike, new TrackedDef(TrackerFlags.Damage | TrackerFlags.Attempt, TrackedDef.stack_combat_tooltip, TrackedDef.portion_tooltip));
            items.Add(DLC3Content.Items.ShieldBooster, new TrackedDef(TrackerFlags.Block | TrackerFlags.Damage, TrackedDef.reduction_tooltip, TrackedDef.portion_tooltip));
            items.Add(DLC3Content.Items.SpeedOnPickup, TrackedDef.StackCombat);
            items.Add(DLC3Content.Items.BarrierOnCooldown, new TrackedDef(TrackerFlags.Heal, TrackedDef.barrier_gained_tooltip));
            items.Add(DLC3Content.Items.SharedSuffering, new TrackedDef(TrackerFlags.Damage, TrackedDef.sharedsuffering_tooltip));
            items.Add(DLC3Content.Items.PhysicsProjectile, new TrackedDef(TrackerFlags.Damage | TrackerFlags.Success, TrackedDef.count_tooltip, TrackedDef.portion_tooltip));
            items.Add(DLC3Content.Items.Duplicator, TrackedDef.Count);
            items.Add(DLC3Content.Items.CritAtLowerElevation, TrackedDef.StackHit);
            items.Add(DLC3Content.Items.WyrmOnHit, TrackedDef.DamageChance);

            // Equipment rows follow the items. AffixRed and AffixBlue use Damage, while AffixWhite
            // and the two DLC2 elite equipments use DamagePortion.
            items.Add(RoR2Content.Equipment.Saw, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Equipment.GoldGat, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Equipment.BFG, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Equipment.PassiveHealing, TrackedDef.Heal);
            items.Add(RoR2Content.Equipment.CommandMissile, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Equipment.Fruit, TrackedDef.Heal);
            items.Add(RoR2Content.Equipment.DroneBackup, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Equipment.Lightning, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Equipment.Recycle, new TrackedDef(TrackerFlags.Success, TrackedDef.recycled_tooltip));
            items.Add(RoR2Content.Equipment.LifestealOnHit, TrackedDef.Heal);
            items.Add(DLC1Content.Equipment.Molotov, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Equipment.VendingMachine, TrackedDef.Heal);
            items.Add(DLC1Content.Equipment.GummyClone, TrackedDef.DamagePortion);
            items.Add(DLC1Content.Equipment.MultiShopCard, TrackedDef.Gold);
            items.Add(RoR2Content.Equipment.GainArmor, TrackedDef.Armor);
            items.Add(RoR2Content.Equipment.Meteor, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Equipment.BurnNearby, TrackedDef.DamagePortion);
            items.Add(RoR2Content.Equipment.AffixRed, TrackedDef.Damage);
            items.Add(RoR2Content.Equipment.AffixBlue, TrackedDef.Damage);
            items.Add(RoR2Content.Equipment.AffixWhite, TrackedDef.DamagePortion);
            items.Add(DLC2Content.Equipment.EliteAurelioniteEquipment, TrackedDef.DamagePortion);
            items.Add(DLC2Content.Equipment.EliteBeadEquipment, TrackedDef.DamagePortion);
            items.Add(DLC3Content.Equipment.Parry, TrackedDef.Chance);

            // Each pair stores the BuffIndex read from the buff def, alongside the item's Index.
            var buffs = combatBuffsTrackers;
            buffs.Add((RoR2Content.Items.WardOnLevel, RoR2Content.Buffs.Warbanner.buffIndex));
            buffs.Add((RoR2Content.Items.WarCryOnMultiKill, RoR2Content.Buffs.WarCryBuff.buffIndex));
            buffs.Add((RoR2Content.Items.EnergizedOnEquipmentUse, RoR2Content.Buffs.Energized.buffIndex));
            buffs.Add((RoR2Content.Items.KillEliteFrenzy, RoR2Content.Buffs.NoCooldowns.buffIndex));
            buffs.Add((DLC1Content.Items.MoveSpeedOnKill, DLC1Content.Buffs.KillMoveSpeed.buffIndex));
            buffs.Add((DLC2Content.Items.SpeedBoostPickup, DLC2Content.Buffs.ElusiveAntlersBuff.buffIndex));
            buffs.Add((DLC2Content.Items.BoostAllStats, DLC2Content.Buffs.BoostAllStatsBuff.buffIndex));
            // JumpDamageStrike is the only pair whose item does not use a StackCombat preset; its
            // TrackedDef is built with stack_combat_tooltip.
            buffs.Add((DLC3Content.Items.JumpDamageStrike, DLC3Content.Buffs.JumpDamageStrikeCharge.buffIndex));
            buffs.Add((DLC3Content.Items.SpeedOnPickup, DLC3Content.Buffs.SpeedOnPickup.buffIndex));

            // Prefab tagging runs after both tables are filled, so an exception inside
            // ModifyPrefabs leaves indexToDef and combatBuffsTrackers complete.
            ModifyPrefabs();

            // The disease projectile is found by its catalog name rather than through its prefab.
            crocoDiseaseProjectileIndex = ProjectileCatalog.FindProjectileIndex("CrocoDiseaseProjectile");

            falseSonCharacterBodyIndex = BodyCatalog.FindBodyIndex("FalseSonBody");
        }

        /// <summary>
        /// Called by the game's language system while it gathers folders. Info.Location is this
        /// plugin's assembly path, so a DLL at plugins/ItemStatistics/ItemStatistics.dll adds
        /// plugins/ItemStatistics/Language.
        /// </summary>
        private void CollectLanguageRootFolders(List<string> list)
        {
            list.Add(Path.Combine(Path.GetDirectoryName(Info.Location), "Language"));
        }
    }
}
