// A run: the host's player, items, hits, heals, gold and a minion through the game's own methods, then what the
// player reads when hovering the HUD's icons and the scoreboard.
using System.Linq;
using ItemStatistics;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Console = System.Console;

static partial class Program
{
    /// <summary>
    /// Shared by every section: StartRun sets all three, and later sections read them.
    /// </summary>
    static CharacterMaster player;
    static CharacterBody enemy;
    static HUD hud;

    /// <summary>
    /// Blocks until the addressable prefab has loaded.
    /// </summary>
    static GameObject Load(string key) => Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();

    /// <summary>
    /// The server listens and the local client connects before the player master is added for the
    /// local connection; the player then gets two Daggers, a Medkit, a Missile and the Saw
    /// equipment.
    /// </summary>
    static void StartRun()
    {
        NetworkServer.Listen(0);
        ClientScene.ConnectLocalServer();
        player = Object.Instantiate(Load("RoR2/Base/Core/PlayerMaster.prefab")).GetComponent<CharacterMaster>();
        player.playerCharacterMasterController.displayName = "Host";
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, player.gameObject, 0);
        LocalUserManager.GetFirstLocalUser().cachedMaster = player;
        new GameObject("Run").AddComponent<Run>().Start();
        player.SpawnBody(default, Quaternion.identity);
        player.inventory.GiveItem(RoR2Content.Items.Dagger, 2);
        player.inventory.GiveItem(RoR2Content.Items.Medkit);
        player.inventory.GiveItem(RoR2Content.Items.Missile);
        player.inventory.SetEquipmentIndex(RoR2Content.Equipment.Saw.equipmentIndex);
        enemy = Object.Instantiate(Load("RoR2/Base/Commando/CommandoBody.prefab")).GetComponent<CharacterBody>();
        enemy.teamComponent.teamIndex = TeamIndex.Monster;
        // 10000 health is far above the 400 that Play's hits add up to.
        enemy.healthComponent.health = enemy.healthComponent.fullHealth = 10000;
        hud = Object.Instantiate(Load("RoR2/Base/UI/HUDSimple.prefab")).GetComponent<HUD>();
    }

    /// <summary>
    /// Every hit goes to the one enemy; inflictor defaults to null and the damage source to
    /// NoneSpecified.
    /// </summary>
    static void Hit(GameObject attacker, float damage, GameObject inflictor = null, DamageSource source = DamageSource.NoneSpecified)
    {
        enemy.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = damage, damageType = new DamageTypeCombo { damageSource = source } });
    }

    static void Play()
    {
        Section("Run");
        var body = player.GetBody().gameObject;
        var dagger = Object.Instantiate(Load("RoR2/Base/Dagger/DaggerProjectile.prefab"));
        // The same dagger projectile instance is the inflictor of both the 100 and the 50 hit.
        Hit(body, 100, dagger);
        Hit(body, 50, dagger);
        Hit(body, 80, source: DamageSource.Primary);
        Hit(body, 60, Object.Instantiate(Load("RoR2/Base/Saw/Sawmerang.prefab")));
        Hit(body, 40, ItemStatisticsAPI.CreateNewInflictor(RoR2Content.Items.Missile));
        // CreditNextHeal is called before Heal, so the 30 heal right after is credited to the
        // Medkit.
        ItemStatisticsAPI.CreditNextHeal(RoR2Content.Items.Medkit);
        player.GetBody().healthComponent.Heal(30, default);
        player.money += 25;
        var turret = new GameObject("EngiTurretMaster");
        turret.AddComponent<MinionOwnership>();
        var turretMaster = turret.AddComponent<CharacterMaster>();
        turretMaster.bodyPrefab = Load("RoR2/Base/Engi/EngiTurretBody.prefab");
        // The turret's master gets the player as owner before its body spawns and deals the 70
        // hit.
        turretMaster.minionOwnership.ownerMaster = player;
        Hit(turretMaster.SpawnBody(default, Quaternion.identity).gameObject, 70);
        Console.WriteLine("hits: dagger 100 + 50, primary skill 80, saw 60, missile 40, turret 70; medkit heal 30; gold 25");
    }

    static void Hover()
    {
        Section("Item icons");
        var items = hud.GetComponentInChildren<ItemInventoryDisplay>();
        // Setting the inventory makes the display build one icon per item.
        items.inventory = player.inventory;
        foreach (var icon in items.GetComponentsInChildren<TooltipProvider>())
        {
            Console.WriteLine($"{icon.titleText}:\n{icon.bodyText}");
        }

        Section("Equipment icon");
        var equipment = hud.GetComponentInChildren<EquipmentIcon>();
        equipment.targetInventory = player.inventory;
        // The equipment icon is given the Saw directly, without waiting for an update.
        equipment.currentDisplayData.equipmentDef = RoR2Content.Equipment.Saw;
        Console.WriteLine(Tooltip(equipment.gameObject));

        Section("Skill icons");
        foreach (var skill in hud.GetComponentsInChildren<SkillIcon>())
        {
            // Each skill icon needs the player's controller before its tooltip can be read.
            skill.playerCharacterMasterController = player.playerCharacterMasterController;
            Console.WriteLine($"{skill.targetSkillSlot}: {Tooltip(skill.gameObject)}");
        }

        Section("Scoreboard player");
        // The scoreboard is left open here, and Panel relies on that.
        hud.scoreboardPanel.SetActive(true);
        Console.WriteLine(Tooltip(hud.scoreboardPanel.GetComponentInChildren<ItemStatistics.Components.PlayerTooltip>().gameObject));
    }

    /// <summary>
    /// Adds a TooltipProvider when the object has none, so an object without one reads a new
    /// provider's body text.
    /// </summary>
    static string Tooltip(GameObject icon) => (icon.GetComponent<TooltipProvider>() ?? icon.AddComponent<TooltipProvider>()).bodyText;
}
