// Stand-in for the game's small shared pieces: the stable string hash, Utils, the hover and interact interfaces, world level and cheat flags, and the item-data format versions.
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same number on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (c & 0xFFu)) * 16777619u;
                hash = (hash ^ (uint)(c >> 8)) * 16777619u;
            }
            s_names.TryAdd((int)hash, str);
            return (int)hash;
        }
    }

    // The strings hashed so far by their hash, so a host can name a ZDO's keys.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> s_names = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();

    public static string GetHashName(int hash) => s_names.TryGetValue(hash, out string name) ? name : null;
}

public static class Utils
{
    // The prefab name an instance was made from: the object's name without "(Clone)" and anything after it.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        return name.TrimEnd();
    }

    public static Camera GetMainCamera()
    {
        return GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
    }
}

public partial interface Hoverable
{
    string GetHoverText();

    string GetHoverName();

    float GetHoverOffset();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class Game
{
    public static int m_worldLevel = 0;
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static class Version
{
    // The layouts item data is saved in, by number; the number is written before the data.
    public enum Item : byte
    {
    }
}
