// Stand-in for the game's start (RoR2.dll): GameStartup.Run does what the game's start does for mods
// (content catalogs, [InitDuringStartupPhase] methods and [ConCommand]s of opted-in assemblies, languages),
// plus the console that runs those commands, the language tables and RoR2Application's events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HG.Reflection
{
    public class SearchableAttribute : Attribute
    {
        /// <summary>Marks an assembly whose attributes the game searches ([InitDuringStartupPhase], [ConCommand]).</summary>
        [AttributeUsage(AttributeTargets.Assembly)]
        public class OptInAttribute : Attribute
        {
        }
    }
}

namespace RoR2
{
    public enum GameInitPhase
    {
        BodyCatalogInit
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class InitDuringStartupPhaseAttribute : HG.Reflection.SearchableAttribute
    {
        public readonly GameInitPhase phase;

        public InitDuringStartupPhaseAttribute(GameInitPhase phase)
        {
            this.phase = phase;
        }
    }

    [Flags]
    public enum ConVarFlags
    {
        None = 0
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : HG.Reflection.SearchableAttribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public struct ConCommandArgs
    {
        public string commandName;
        public List<string> userArgs;

        public int Count => userArgs.Count;

        public string this[int i] => userArgs[i];
    }

    /// <summary>The game's console: runs a registered [ConCommand] by name.</summary>
    public static class Console
    {
        static readonly Dictionary<string, Action<ConCommandArgs>> commands = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterCommand(string commandName, Action<ConCommandArgs> action) => commands[commandName] = action;

        /// <summary>Runs "name arg1 arg2 ..."; false when no command has that name.</summary>
        public static bool SubmitCmd(string commandLine)
        {
            var words = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !commands.TryGetValue(words[0], out var action))
            {
                Debug.Log($"Unknown command \"{commandLine}\"");
                return false;
            }
            action(new ConCommandArgs { commandName = words[0], userArgs = words.Skip(1).ToList() });
            return true;
        }
    }

    /// <summary>The game's language tables: files of each folder that collectLanguageRootFolders handlers add.</summary>
    public static class Language
    {
        static readonly Dictionary<string, string> strings = new();
        static readonly Regex pair = new(@"""((?:[^""\\]|\\.)*)""\s*:\s*""((?:[^""\\]|\\.)*)""");

        public static string currentLanguageName { get; set; } = "en";

        public static event Action<List<string>> collectLanguageRootFolders;

        /// <summary>Reads every &lt;folder&gt;/&lt;currentLanguageName&gt;/*.json: one flat JSON object of "TOKEN": "text" pairs.</summary>
        public static void Init()
        {
            var folders = new List<string>();
            collectLanguageRootFolders?.Invoke(folders);
            foreach (string folder in folders)
            {
                string languageFolder = Path.Combine(folder, currentLanguageName);
                if (!Directory.Exists(languageFolder))
                {
                    continue;
                }
                foreach (string file in Directory.GetFiles(languageFolder, "*.json"))
                {
                    foreach (Match match in pair.Matches(File.ReadAllText(file)))
                    {
                        strings[Regex.Unescape(match.Groups[1].Value)] = Regex.Unescape(match.Groups[2].Value);
                    }
                }
            }
        }

        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string value) ? value : token;

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }

    public class RoR2Application : MonoBehaviour
    {
        public static event Action onLoad;
        public static event Action onFixedUpdate;

        internal static void Loaded() => onLoad?.Invoke();

        private void FixedUpdate() => onFixedUpdate?.Invoke();
    }

    /// <summary>The game's start, for the host's example: LoadAssets before the mod loader, Run after it.</summary>
    public static class GameStartup
    {
        static bool assetsLoaded;
        static bool started;

        /// <summary>Registers the game's prefabs with Addressables and fills the body and projectile catalogs.</summary>
        public static void LoadAssets()
        {
            if (!assetsLoaded)
            {
                assetsLoaded = true;
                Prefabs.Register();
            }
        }

        /// <summary>Fills the content catalogs, runs the startup phases and registers the console commands of opted-in
        /// assemblies, loads the languages and raises RoR2Application.onLoad.</summary>
        public static void Run()
        {
            if (started)
            {
                return;
            }
            started = true;
            LoadAssets();
            ContentLoader.Load();
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.IsDefined(typeof(HG.Reflection.SearchableAttribute.OptInAttribute), false))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .ToList();
            foreach (var method in methods)
            {
                foreach (var command in method.GetCustomAttributes<ConCommandAttribute>())
                {
                    var action = (Action<ConCommandArgs>)Delegate.CreateDelegate(typeof(Action<ConCommandArgs>), method);
                    Console.RegisterCommand(command.commandName, action);
                }
            }
            foreach (var (method, init) in methods
                .Select(m => (m, m.GetCustomAttribute<InitDuringStartupPhaseAttribute>()))
                .Where(p => p.Item2 != null)
                .OrderBy(p => p.Item2.phase))
            {
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError($"{method.DeclaringType}.{method.Name} failed during startup: {e.InnerException}");
                }
            }
            Language.Init();
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            RoR2Application.Loaded();
        }
    }
}
