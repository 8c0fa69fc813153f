/*
 * Applies and keeps the mod's hooks. Every hook made between two SetPriority calls gets the
 * DetourConfig of the first; all-null arguments go back to no config.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Lanrania
{
    /// <summary>
    /// Every hook made here goes into the shared hooks list below and picks up whatever
    /// DetourConfig SetPriority last set, so SetPriority must run before the hooks it is meant to
    /// order.
    /// </summary>
    internal static class HookManager
    {
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Holds each ILHook and Hook created; ScanAndApply reports its Count. Disposing an entry
        /// would undo that hook.
        /// </summary>
        internal static readonly List<IDisposable> hooks = new List<IDisposable>();
        static DetourConfig config;

        /// <summary>
        /// With no parameter types the lookup is by name alone, which throws
        /// AmbiguousMatchException if overloads share the name; with types it picks the exact
        /// overload. A missing method gives null, which Hook turns into MissingMethodException.
        /// </summary>
        internal static MethodInfo GetMethod(Type type, string name, params Type[] parameterTypes)
        {
            return parameterTypes.Length == 0
                ? type.GetMethod(name, all)
                : type.GetMethod(name, all, null, parameterTypes, null);
        }

        /// <summary>
        /// With only an id of null, the id falls back to "ItemStatistics".
        /// </summary>
        internal static void SetPriority(string id, int? priority, IEnumerable<string> before, IEnumerable<string> after)
        {
            config = id is null && priority is null && before is null && after is null
                ? null
                : new DetourConfig(id ?? "ItemStatistics", priority, before, after);
        }

        internal static void Hook(Type type, string method, ILContext.Manipulator manipulator) => Hook(GetMethod(type, method), manipulator);
        internal static void Hook(Delegate target, ILContext.Manipulator manipulator) => Hook(target.Method, manipulator);

        internal static void Hook(MethodBase method, ILContext.Manipulator manipulator)
        {
            hooks.Add(new ILHook(method ?? throw new MissingMethodException(), manipulator, config));
        }

        internal static void Hook(MethodBase method, Delegate hook)
        {
            hooks.Add(new MonoMod.RuntimeDetour.Hook(method ?? throw new MissingMethodException(), hook, config));
        }
    }
}
