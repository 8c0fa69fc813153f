// Stand-in for BepInEx's preloader: before the game loads, each patcher in BepInEx/patchers gets
// Patch(AssemblyDefinition) called for each of its TargetDLLs, and the patched game assembly is kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        public static void Main(string[] args) => PatchGame(args[0]);

        public static void PatchGame(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            var log = Logger.CreateLogSource("Preloader");
            foreach (var file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll"))
            {
                foreach (var patcher in Assembly.LoadFrom(file).GetTypes())
                {
                    var targets = patcher.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static);
                    var patch = patcher.GetMethod("Patch", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(AssemblyDefinition) }, null);
                    if (targets is null || patch is null)
                    {
                        continue;
                    }
                    foreach (var target in (IEnumerable<string>)targets.GetValue(null))
                    {
                        log.LogInfo($"Patching {target} with {patcher.FullName}");
                        PatchAssembly(Path.Combine(Paths.ManagedPath, target), assembly => patch.Invoke(null, new object[] { assembly }));
                    }
                }
            }
        }

        public static void PatchAssembly(string path, Action<AssemblyDefinition> patch)
        {
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Paths.ManagedPath);
            using (var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), new ReaderParameters { AssemblyResolver = resolver }))
            {
                patch(assembly);
                // Writes the patched assembly back over the file on disk, whereas BepInEx's
                // preloader keeps patched assemblies in memory and leaves the game's files
                // unchanged.
                assembly.Write(path);
            }
        }
    }
}
