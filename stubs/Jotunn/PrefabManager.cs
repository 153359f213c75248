// Stand-in for Jotunn's PrefabManager: named prefabs (mods' own first, then the game's), clones kept inactive, and the vanilla-prefabs event.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject holder;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// Raised by the host once the game's prefabs exist.
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        }

        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject own) && own)
            {
                return own;
            }
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance)
            {
                found = ObjectDB.instance.GetItemPrefab(name);
            }
            return found;
        }

        internal void AddPrefab(GameObject prefab)
        {
            prefabs[prefab.name] = prefab;
        }

        internal GameObject CloneInactive(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source)
            {
                return null;
            }
            if (!holder)
            {
                holder = new GameObject("JotunnPrefabs");
                holder.SetActive(false);
            }
            GameObject clone = Object.Instantiate(source, holder.transform);
            clone.name = name;
            return clone;
        }

        internal static void SafeInvoke(Action handlers, string what)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Logger.LogError(what + " handler " + handler.Method.DeclaringType?.Name + "." + handler.Method.Name + " failed: " + e);
                }
            }
        }
    }
}
