/*
 * The mod's log: one BepInEx log source named after the mod. The ILCursor overloads report a
 * pattern an IL hook failed to find, naming the hook that called them and the cursor's place.
 */
using System.Diagnostics;
using BepInEx.Logging;
using MonoMod.Cil;

namespace Lanrania
{
    internal static class log
    {
        static readonly ManualLogSource source = Logger.CreateLogSource("ItemStatistics");

        internal static void info(object data) => source.LogInfo(data);
        internal static void message(object data) => source.LogMessage(data);
        internal static void warning(object data) => source.LogWarning(data);
        internal static void error(object data) => source.LogError(data);

        internal static void LogErrorCaller(ILCursor c, object data = null)
        {
            error($"ILCursor failed in {new StackFrame(1).GetMethod().Name}, skipping: {data}\n{c}");
        }

        internal static void LogError(ILCursor c, string data)
        {
            error($"ILCursor failed: {data}\n{c}");
        }
    }
}
