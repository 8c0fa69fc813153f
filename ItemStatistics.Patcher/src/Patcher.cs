/*
 * Injects extra public fields into game types in RoR2.dll before it loads, using Mono.Cecil. Patch
 * finds the ItemStatistics.dll plugin, imports its types as references in the game module and
 * passes each target type to AddField. AddField adds a field only when the target and field type
 * exist and no type in the target's resolvable base chain already has that name.
 */
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ItemStatistics
{
    public static class Patcher
    {
        private static ManualLogSource _log;
        /// <summary>
        /// The log source is created on first use and reused afterward.
        /// </summary>
        private static ManualLogSource log
        {
            get => _log ?? (_log = Logger.CreateLogSource("ItemStatistics.Patcher"));
        }

        /// <summary>
        /// Only RoR2.dll is handed to Patch.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get; } = new[] { "RoR2.dll" };

        public static void Patch(AssemblyDefinition assembly) 
        {
            var main = assembly.MainModule;

            // The search covers every subfolder of the plugin path; if several copies are found,
            // only the first returned is read.
            var plugin_dlls = Directory.GetFiles(Paths.PluginPath, "ItemStatistics.dll", SearchOption.AllDirectories);
            if (plugin_dlls.Length == 0)
            {
                log.LogFatal("Failed to find ItemStatistics.dll");
                return;
            }

            // The plugin assembly is read only to build references in the game module, and it is
            // disposed when Patch returns.
            using var plugin_assembly = AssemblyDefinition.ReadAssembly(plugin_dlls[0]);

            var tracked_inventory = main.ImportReference(plugin_assembly.MainModule.GetType("ItemStatistics.Components.TrackedInventory"));
            var proc_chain = main.ImportReference(plugin_assembly.MainModule.GetType("ItemStatistics.ProcChain"));
            // Builds the closed generic type List<ProcChain> to use as a field type.
            var proc_chain_list = new GenericInstanceType(main.ImportReference(typeof(List<>)));
            proc_chain_list.GenericArguments.Add(proc_chain);
            var index = main.ImportReference(plugin_assembly.MainModule.GetType("ItemStatistics.Index"));
            var source_inflictor = main.ImportReference(plugin_assembly.MainModule.GetType("ItemStatistics.SourceInflictor"));

            // The null-conditional call is needed because AddField returns null when it adds
            // nothing; otherwise the new field is marked non-serialized.
            AddField(main.GetType("RoR2.CharacterMaster"), tracked_inventory, "trackedInventory")
                ?.CustomAttributes.Add(new CustomAttribute(main.ImportReference(typeof(NonSerializedAttribute).GetConstructor(Array.Empty<Type>()))));

            // Cecil names nested types as Outer/Inner; a type that is not found gives null, which
            // AddField logs and skips.
            AddField(main.GetType("RoR2.DotController/DotStack"), proc_chain, "source_chain");
            AddField(main.GetType("RoR2.DotController/PendingDamage"), proc_chain_list, "pendingDotChainList");
            AddField(main.GetType("RoR2.DamageInfo"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.BlastAttack"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.BlastAttack/BlastAttackDamageInfo"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.BulletAttack"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.DelayBlast"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.OverlapAttack"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.Orbs.GenericDamageOrb"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.Orbs.DevilOrb"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.Orbs.BounceOrb"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.Orbs.HealOrb"), index, "source_index");
            AddField(main.GetType("RoR2.Orbs.LightningOrb"), source_inflictor, "source_inflictor");
            AddField(main.GetType("RoR2.Orbs.VoidLightningOrb"), source_inflictor, "source_inflictor");
            AddField(main.GetType("EntityStates.Drone.DroneCopycat.LaserDiscOrb"), source_inflictor, "source_inflictor");
            AddField(main.GetType("EntityStates.Drone.Command.CommandBombardment/BombardmentOrb"), source_inflictor, "source_inflictor");
            AddField(main.GetType("EntityStates.FrozenState"), index, "freeze_source");
            // The field type is the game's own CharacterMaster definition, so no import is needed.
            AddField(main.GetType("EntityStates.FrozenState"), main.GetType("RoR2.CharacterMaster"), "freeze_master");
            AddField(main.GetType("RoR2.Orbs.VineOrb/SplitDebuffInformation"), proc_chain, "source_chain");
            // A plain int field, taken from the module's built-in type system.
            AddField(main.GetType("RoR2.Projectile.FireProjectileInfo"), main.TypeSystem.Int32, "lanrania_source_override");
        }

        private static FieldDefinition AddField(TypeDefinition target, TypeReference fieldType, string fieldName)
        {
            // Missing types are logged and skipped rather than thrown, so the remaining fields in
            // Patch are still added.
            if (target is null || fieldType is null)
            {
                log.LogError("Null types in AddField: " + target?.Name + "." + fieldName);
                return null;
            }

            var t = target;
            // Walks up the base types; if any of them already has a field with this name, nothing
            // is added. The walk also stops when a base type cannot be resolved.
            do
            {
                if (t.Fields.Any(a => a.Name == fieldName))
                {
                    log.LogWarning(target.Name + "." + fieldName + " already exists");
                    return null;
                }
                t = t.BaseType?.Resolve();
            } while (!(t is null));

            // New fields are public and are added only to the target type, not to its bases.
            var field = new FieldDefinition(fieldName, FieldAttributes.Public, fieldType);
            target.Fields.Add(field);
            return field;
        }
    }
}
