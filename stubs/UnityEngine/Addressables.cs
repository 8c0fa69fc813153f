// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets) and the handles of
// UnityEngine.ResourceManagement: assets are registered by key by whoever builds the game (the
// stand-in game or the example) and loading completes at once, giving the same object for a key
// every time. A key that was never registered gives a failed handle, as Addressables does.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, object> registry = new();

        /// <summary>
        /// Stand-in only: makes an asset loadable under a key. A GameObject (with its children)
        /// becomes a prefab: components added to it get no Awake/OnEnable; its copies do.
        /// </summary>
        public static void Register(string key, object asset)
        {
            if (asset is GameObject prefab)
            {
                prefab.MarkAsset();
            }
            registry[key] = asset;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string text = key?.ToString();
            if (text != null && registry.TryGetValue(text, out object asset) && asset is TObject result)
            {
                return new AsyncOperationHandle<TObject>(result, null);
            }
            var error = new InvalidKeyException(key, typeof(TObject));
            Debug.LogError(error.Message);
            return new AsyncOperationHandle<TObject>(default, error);
        }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base($"InvalidKeyException: No Location found for Key={key}, Type={type}")
        {
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    /// <summary>
    /// A finished load: Completed handlers run as soon as they are added (an exception in one is
    /// logged); a failed load has a default Result and its OperationException.
    /// </summary>
    public struct AsyncOperationHandle<TObject>
    {
        public AsyncOperationHandle(TObject result, Exception exception)
        {
            Result = result;
            OperationException = exception;
        }

        public TObject Result { get; }

        public Exception OperationException { get; }

        public AsyncOperationStatus Status => OperationException == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;

        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                try
                {
                    value?.Invoke(this);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            remove
            {
            }
        }

        public TObject WaitForCompletion() => Result;
    }
}
