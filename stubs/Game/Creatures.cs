// Stand-in for the game's creature and plant parts: what a creature drops, growing up, eggs, ragdolls, plants, pickables and item styles.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    [NonSerialized] private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    // What one death drops: each entry that comes up by its chance, with an amount in its range.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || Random.value > drop.m_chance) continue;
            int amount = Mathf.Min(drop.m_amountMax, drop.m_amountMin + (int)(Random.value * (drop.m_amountMax - drop.m_amountMin + 1)));
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    // Called by Character when it dies: the drops land around it unless they were turned off.
    internal void OnDeath()
    {
        if (!m_dropsEnabled) return;
        Vector3 center = transform.position + Vector3.up * 0.5f;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            for (int i = 0; i < drop.Value; i++)
            {
                float angle = Random.Range(0f, 2f * Mathf.PI);
                float reach = 0.5f * Mathf.Sqrt(Random.value);
                Vector3 spread = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach;
                Object.Instantiate(drop.Key, center + spread, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
        }
    }
}

public partial class Growup : MonoBehaviour
{
    [Serializable]
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs;
}

public partial class EggGrow : MonoBehaviour
{
}

public partial class Ragdoll : MonoBehaviour
{
    public EffectList m_removeEffect = new EffectList();
}

public partial class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
}

public partial class ItemStyle : MonoBehaviour
{
}
