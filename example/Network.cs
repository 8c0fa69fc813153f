// Network section of the example: the host's run with two remote clients in the same process (the UNet stand-in's
// NetworkClient.Connect), one modded and one unmodded; the modded-user handshake, the host's half-second tracker
// sync, what each side reads on the host player's item icons, the host's reset-all key as the modded client sees it,
// and a modded client's blast attack report.
using System.Linq;
using ItemStatistics;
using ItemStatistics.Components;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Console = System.Console;

static partial class Program
{
    delegate void BlastReport(in BlastAttack.BlastAttackDamageInfo info);

    delegate void BlastWatch(BlastReport orig, in BlastAttack.BlastAttackDamageInfo info);

    static void Network()
    {
        ClientScene.RegisterPrefab(Load("RoR2/Base/Core/PlayerMaster.prefab"));
        StartRun();
        var userPrefab = Load("RoR2/Base/Core/NetworkUser.prefab");
        // The unmodded game's player prefab: the game's own, copied before the mod edits it.
        var unmoddedUserPrefab = Object.Instantiate(userPrefab);
        new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>().Init(new NetworkManagerConfiguration { PlayerPrefab = userPrefab });
        ClientScene.RegisterPrefab(userPrefab);
        ClientScene.RegisterPrefab(unmoddedUserPrefab);

        Section("Handshake");
        Join(NetworkServer.localConnection, userPrefab, ClientScene.objects);
        var client = new NetworkClient();
        client.Connect("host", 7777);
        var clientConnection = NetworkServer.connections.Last();
        Join(clientConnection, userPrefab, client.objects);
        var unmodded = new NetworkClient();
        unmodded.Connect("host", 7777);
        Join(NetworkServer.connections.Last(), unmoddedUserPrefab, unmodded.objects);
        Console.WriteLine($"modded client (connection {client.connection.connectionId}) knows the host is modded: {TrackModdedUsers.isModdedServer}");
        Console.WriteLine($"host's targets: connections {string.Join(", ", TrackModdedUsers.validTargets.Select(a => a.connectionId))}; unmodded client is connection {unmodded.connection.connectionId}");

        Play();
        // The host's frames: Start, then Update for half a second of frames.
        Message(player.trackedInventory, "Start");
        for (int frame = 0; frame < 30; frame++)
        {
            Message(player.trackedInventory, "Update");
        }

        Section("Host player's items, as each side reads them");
        var netId = player.GetComponent<NetworkIdentity>().netId;
        var sides = new[] { ("host", player.gameObject), ("modded client", client.objects[netId].gameObject), ("unmodded client", unmodded.objects[netId].gameObject) };
        foreach (var (side, master) in sides)
        {
            PrintItems(side, master);
        }
        var clientMinions = client.objects[netId].GetComponent<TrackedInventory>().minions;

        Section("Reset all key on the host");
        PressResetAllKey();
        PrintItems("modded client", sides[1].Item2);
        Console.WriteLine($"modded client's minions (TargetResetMinionList, TargetAddMinion): {string.Join(", ", clientMinions.Select(a => Utils.Name(a)))}");

        Section("Reset asked by the client");
        // The modded client's own player; its right click takes ResetIndex's client branch, the command. In one
        // process the server is active on the client's side too, so the example sends that command itself.
        var guest = Object.Instantiate(Load("RoR2/Base/Core/PlayerMaster.prefab")).GetComponent<CharacterMaster>();
        NetworkServer.AddPlayerForConnection(clientConnection, guest.gameObject, 1);
        guest.SpawnBody(default, Quaternion.identity);
        guest.inventory.GiveItem(RoR2Content.Items.Dagger);
        Hit(guest.GetBody().gameObject, 20, Object.Instantiate(Load("RoR2/Base/Dagger/DaggerProjectile.prefab")));
        Message(guest.trackedInventory, "Update");
        var guestCopy = client.objects[guest.GetComponent<NetworkIdentity>().netId].GetComponent<TrackedInventory>();
        Console.WriteLine($"before: host {guest.trackedInventory.GetTrackerTooltip(RoR2Content.Items.Dagger)}, client {guestCopy.GetTrackerTooltip(RoR2Content.Items.Dagger)}");
        guestCopy.CallCmdResetIndex(RoR2Content.Items.Dagger);
        Console.WriteLine($"after: host {guest.trackedInventory.GetTrackerTooltip(RoR2Content.Items.Dagger)}, client {guestCopy.GetTrackerTooltip(RoR2Content.Items.Dagger)}");

        Section("Client blast attack");
        // Shows what the host's BlastAttack.PerformDamageServer is handed; the mod's IL hook there is what passes the
        // source on into the DamageInfo, and the stand-in game has none of the game's IL.
        using (new Hook(typeof(BlastAttack).GetMethod(nameof(BlastAttack.PerformDamageServer)), new BlastWatch((BlastReport orig, in BlastAttack.BlastAttackDamageInfo info) =>
        {
            Console.WriteLine($"host's CmdBlastAttack ran BlastAttack.PerformDamageServer with source: {info.source_inflictor}");
            orig(info);
        })))
        {
            Console.WriteLine("modded client reports a blast from its Missile");
            BlastAttack.ClientReportDamage(new BlastAttack.BlastAttackDamageInfo { source_inflictor = new SourceInflictor(RoR2Content.Items.Missile) });
        }
    }

    /// <summary>
    /// The tooltips of the item icons of a HUD showing that side's copy of the host player's inventory.
    /// </summary>
    static void PrintItems(string side, GameObject master)
    {
        var items = Object.Instantiate(Load("RoR2/Base/UI/HUDSimple.prefab")).GetComponentInChildren<ItemInventoryDisplay>();
        items.inventory = master.GetComponent<Inventory>();
        foreach (var icon in items.GetComponentsInChildren<TooltipProvider>())
        {
            Console.WriteLine($"{side} {icon.titleText}: {icon.bodyText.Trim().Replace("\n", " | ")}");
        }
    }

    /// <summary>
    /// The host adds a player object for the connection; the engine then runs Start on the client's copy of it.
    /// </summary>
    static void Join(NetworkConnection connection, GameObject prefab, System.Collections.Generic.Dictionary<NetworkInstanceId, NetworkIdentity> clientObjects)
    {
        var user = Object.Instantiate(prefab);
        NetworkServer.AddPlayerForConnection(connection, user, 0);
        var copy = clientObjects[user.GetComponent<NetworkIdentity>().netId].GetComponent<TrackModdedUsers>();
        if (copy)
        {
            Message(copy, "Start");
        }
    }
}
