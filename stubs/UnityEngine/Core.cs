// Stand-in for UnityEngine's engine services: Debug (to the console), Time, Input and Screen (set by
// whoever drives the frames: the example or a test), KeyCode, and the attributes the code uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    /// <summary>
    /// Frame times; the driver of the frames sets them (Unity's are read-only).
    /// </summary>
    public static class Time
    {
        static readonly List<(float at, Object target)> pendingDestroys = new();
        static float now;

        /// <summary>
        /// Setting it also destroys the objects whose delayed Destroy has come due.
        /// </summary>
        public static float time
        {
            get => now;
            set
            {
                now = value;
                foreach (var pending in pendingDestroys.ToArray())
                {
                    if (pending.at <= now)
                    {
                        pendingDestroys.Remove(pending);
                        Object.Destroy(pending.target);
                    }
                }
            }
        }

        internal static void DestroyAt(float at, Object target) => pendingDestroys.Add((at, target));

        public static float deltaTime { get; set; } = 1f / 60f;

        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    /// <summary>
    /// Keyboard and mouse state; the driver presses and releases keys with SetKey (Unity reads
    /// the device). A key reads as "down" from the press until it is released.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new();

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed)
            {
                held.Add(key);
            }
            else
            {
                held.Remove(key);
            }
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => held.Contains(key);
    }

    /// <summary>
    /// The screen's size in pixels; the driver sets it.
    /// </summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public enum KeyCode
    {
        None = 0,
        F5 = 286,
        LeftControl = 306,
        Mouse1 = 324,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }
}
