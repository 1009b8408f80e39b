// Stand-in for Unity's Resources and Addressables: assets the host registered under a path or an
// address, handed back by Load and LoadAssetAsync(..).WaitForCompletion().
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>Host side: makes the asset loadable under the path.</summary>
        public static void Register(string path, Object asset) { lock (Assets) Assets[path] = asset; }

        public static T Load<T>(string path) where T : Object
        {
            lock (Assets) return Assets.TryGetValue(path, out var asset) ? asset as T : null;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject _result;

        internal AsyncOperationHandle(TObject result) { _result = result; }

        public TObject WaitForCompletion() { return _result; }
    }

    public static class Addressables
    {
        static readonly Dictionary<object, Object> Assets = new Dictionary<object, Object>();

        /// <summary>Host side: makes the asset loadable under the address.</summary>
        public static void Register(object key, Object asset) { lock (Assets) Assets[key] = asset; }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) where TObject : Object
        {
            lock (Assets)
                return new AsyncOperationHandle<TObject>(Assets.TryGetValue(key, out var asset) ? asset as TObject : null);
        }
    }
}
