// Stand-in for the game's build pieces: Piece (name, cost, snap points), WearNTear (material, looks, removal) and PrivateArea (wards that keep others out).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Floor = 1
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public UsageTagFlags m_usage = UsageTagFlags.None;
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;

    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private bool m_invalidPlacement;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    // Marks a placement ghost whose place is not allowed; its renderers are tinted red while marked.
    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        if (m_invalidPlacement == enabled) return;
        m_invalidPlacement = enabled;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_Color", enabled ? new Color(1f, 0.2f, 0.2f, 1f) : Color.white);
            renderer.SetPropertyBlock(block);
        }
    }

    // The piece's own snap points: its children tagged "snappoint".
    public void GetSnapPoints(List<Transform> points)
    {
        Transform t = transform;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            if (child.CompareTag("snappoint")) points.Add(child);
        }
    }

    // The built pieces within radius of a point, and all their snap points.
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (!piece || !piece.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(piece.transform.position, point) > radius) continue;
            pieces.Add(piece);
            piece.GetSnapPoints(points);
        }
    }

    // Gives back what building the piece cost, as drops where it stood.
    public void DropResources()
    {
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (Requirement requirement in m_resources)
        {
            if (!requirement.m_recover || !requirement.m_resItem || requirement.m_amount <= 0) continue;
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            int left = requirement.m_amount;
            int max = Math.Max(1, item.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int stack = Math.Min(left, max);
                ItemDrop.DropItem(item, stack, at, Quaternion.identity);
                left -= stack;
            }
        }
    }
}

public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Iron
    }

    private static readonly int s_colorId = Shader.PropertyToID("_Color");
    private static readonly int s_emissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly int s_snowId = Shader.PropertyToID("_SnowLevel");
    private static readonly int s_ashId = Shader.PropertyToID("_TakingAshlandsDamage");

    public MaterialType m_materialType = MaterialType.Wood;
    public bool m_noSupportWear = true;
    public GameObject[] m_fragmentRoots;

    // Called when the piece is taken down, before it goes.
    public Action m_onDestroyed;

    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Start()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        UpdateSnowVisual();
        SetAshlandsMaterialValue(0f);
    }

    private void SetProperty(Action<MaterialPropertyBlock> change)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            change(block);
            renderer.SetPropertyBlock(block);
        }
    }

    // Shows how worn the piece is while the hammer points at it; wood shows green and the rest its own tint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight()
    {
        Color color = m_materialType == MaterialType.Wood ? new Color(0f, 1f, 0f, 1f) : new Color(0.6f, 0.8f, 1f, 1f);
        SetProperty(block =>
        {
            block.SetColor(s_colorId, color);
            block.SetColor(s_emissionId, color * 0.4f);
        });
        CancelInvoke("ResetHighlight");
        Invoke("ResetHighlight", 0.2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetHighlight()
    {
        SetProperty(block =>
        {
            block.SetColor(s_colorId, Color.white);
            block.SetColor(s_emissionId, Color.black);
        });
    }

    // No snow falls in this world, so the snow shown on a piece is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSnowVisual()
    {
        SetProperty(block => block.SetFloat(s_snowId, 0f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetAshlandsMaterialValue(float v)
    {
        SetProperty(block => block.SetFloat(s_ashId, v));
    }

    // Takes the piece down as the hammer does: its parts hear of it, its cost drops, and it leaves the world.
    public bool Remove()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        m_onDestroyed?.Invoke();
        Piece piece = GetComponent<Piece>();
        if (piece) piece.DropResources();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;

    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        s_allAreas.Add(this);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong("creator", 0L) == 0L) m_nview.GetZDO().Set("creator", ZDOMan.GetSessionID());
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    private bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);

    private bool HaveLocalAccess() => m_nview.GetZDO().GetLong("creator", 0L) == ZDOMan.GetSessionID();

    // Whether the local player may act at a point: no switched-on ward of someone else covers it (within radius).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area || !area.IsEnabled() || area.HaveLocalAccess()) continue;
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius) return false;
        }
        return true;
    }
}
