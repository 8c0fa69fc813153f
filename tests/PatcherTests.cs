/*
 * Verifies the patched RoR2.dll in the game directory with Mono.Cecil. Each listed type must carry
 * exactly one public added field of the given type, and only trackedInventory is marked
 * NonSerialized. Running Patcher.Patch a second time over that already patched assembly must print
 * only warnings, which are captured by redirecting the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ItemStatistics;
using Mono.Cecil;
using Xunit;

public class PatcherTests
{
    /// <summary>
    /// The game directory comes from assembly metadata; First throws if the attribute is absent.
    /// </summary>
    static readonly string GameDir = typeof(PatcherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameDir").Value;

    static AssemblyDefinition ReadGame()
    {
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.Combine(GameDir, "Managed"));
        // The resolver searches Managed so that references of RoR2.dll can be resolved; the
        // assembly is read from an in-memory copy of its bytes.
        return AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(Path.Combine(GameDir, "Managed", "RoR2.dll"))), new ReaderParameters { AssemblyResolver = resolver });
    }

    [Theory]
    [InlineData("RoR2.CharacterMaster", "trackedInventory", "ItemStatistics.Components.TrackedInventory")]
    [InlineData("RoR2.DotController/DotStack", "source_chain", "ItemStatistics.ProcChain")]
    [InlineData("RoR2.DotController/PendingDamage", "pendingDotChainList", "System.Collections.Generic.List`1<ItemStatistics.ProcChain>")]
    [InlineData("RoR2.DamageInfo", "source_inflictor", "ItemStatistics.SourceInflictor")]
    [InlineData("RoR2.BlastAttack/BlastAttackDamageInfo", "source_inflictor", "ItemStatistics.SourceInflictor")]
    [InlineData("RoR2.Orbs.HealOrb", "source_index", "ItemStatistics.Index")]
    [InlineData("EntityStates.Drone.Command.CommandBombardment/BombardmentOrb", "source_inflictor", "ItemStatistics.SourceInflictor")]
    [InlineData("EntityStates.FrozenState", "freeze_master", "RoR2.CharacterMaster")]
    [InlineData("RoR2.Orbs.VineOrb/SplitDebuffInformation", "source_chain", "ItemStatistics.ProcChain")]
    [InlineData("RoR2.Projectile.FireProjectileInfo", "lanrania_source_override", "System.Int32")]
    public void BuiltGameHoldsPatchedFields(string type, string field, string fieldType)
    {
        using var game = ReadGame();
        // Single fails if the field is missing or was added twice.
        var added = game.MainModule.GetType(type).Fields.Single(f => f.Name == field);
        Assert.True(added.IsPublic);
        Assert.Equal(fieldType, added.FieldType.FullName);
        Assert.Equal(field == "trackedInventory", added.CustomAttributes.Any(a => a.AttributeType.Name == nameof(NonSerializedAttribute)));
    }

    [Fact]
    public void SecondRunOnlyWarns()
    {
        Paths.SetGameRoot(GameDir);
        using var game = ReadGame();
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured, and it is restored in finally even if Patch throws.
        Console.SetOut(output);
        try
        {
            Patcher.Patch(game);
        }
        finally
        {
            Console.SetOut(console);
        }
        var lines = output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Exactly 21 lines, each a warning, and one names the projectile field that already
        // exists.
        Assert.Equal(21, lines.Length);
        Assert.All(lines, line => Assert.Contains("Warning", line));
        Assert.Contains(lines, line => line.EndsWith("FireProjectileInfo.lanrania_source_override already exists"));
    }
}
