/*
 * Addressable edits, prefab copies and key checks shared by the plugin's setup code. A load
 * marked async edits the asset once it has loaded; otherwise the edit is done before returning.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Lanrania
{
    internal static class Utilities
    {
        internal static void AddressableAddComp<T>(string key, Action<T> setup = null) where T : Component
        {
            DoAddressable(key, prefab =>
            {
                var component = prefab.AddComponent<T>();
                setup?.Invoke(component);
            });
        }

        internal static void DoAddressable(string key, Action<GameObject> action, bool async = true) => DoAddressable<GameObject>(key, action, async);

        internal static void DoAddressable<T>(string key, Action<T> action, bool async = true)
        {
            var handle = Addressables.LoadAssetAsync<T>(key);
            if (async)
            {
                handle.Completed += a => action(a.Result);
            }
            else
            {
                action(handle.WaitForCompletion());
            }
        }

        internal static AsyncOperationHandle<GameObject> GetAddressableAsync(string key) => Addressables.LoadAssetAsync<GameObject>(key);

        /// <summary>
        /// A copy that lives apart from the original and keeps its name unless one is given.
        /// </summary>
        internal static GameObject CreatePrefab(GameObject original, string name)
        {
            var prefab = UnityEngine.Object.Instantiate(original);
            prefab.name = name ?? original.name;
            return prefab;
        }

        /// <summary>
        /// With down, true only on the frame the main key goes down; otherwise while it is held.
        /// Either way every modifier must be held.
        /// </summary>
        internal static bool IsKeyDown(KeyboardShortcut shortcut, bool down)
        {
            return (down ? Input.GetKeyDown(shortcut.MainKey) : Input.GetKey(shortcut.MainKey))
                && shortcut.Modifiers.All(Input.GetKey);
        }
    }
}
