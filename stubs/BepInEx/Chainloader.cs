// Stand-in for BepInEx.Bootstrap.Chainloader: loads a plugin dll and creates each plugin class on a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        [ThreadStatic]
        private static PluginInfo loading;

        /// <summary>
        /// Loads the dll at <paramref name="path"/> (relative to BepInEx/plugins or absolute) and adds every
        /// BaseUnityPlugin class marked [BepInPlugin] to a new GameObject (its Awake runs); the plugins are added to
        /// PluginInfos and returned.
        /// </summary>
        public static List<PluginInfo> LoadPlugin(string path)
        {
            path = Path.GetFullPath(Path.Combine(Paths.PluginPath, path));
            Assembly assembly = Assembly.LoadFrom(path);
            var loaded = new List<PluginInfo>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null)
                {
                    continue;
                }
                var info = new PluginInfo { Metadata = metadata, Location = path };
                PluginInfos[metadata.GUID] = info;
                loading = info;
                new GameObject(metadata.Name).AddComponent(type);
                loading = null;
                loaded.Add(info);
            }
            return loaded;
        }

        // The info the chainloader prepared for the plugin now being constructed, or one made from its type.
        internal static PluginInfo TakeLoading(Type type)
        {
            PluginInfo info = loading ?? new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location };
            loading = null;
            return info;
        }
    }
}
