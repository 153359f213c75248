// Stand-in for the game's characters: Character (health, damage, death), Humanoid (inventory, pickup) and Player (the local player, the build ghost with its ray test and snapping, auto pickup).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class HitData
{
    /// <summary>
    /// DamageTypes here holds one amount for every kind of damage, while the game's DamageTypes
    /// keeps a field for each kind, such as blunt, slash and fire, and its GetTotalDamage adds them
    /// up.
    /// </summary>
    public struct DamageTypes
    {
        public float m_damage;

        public float GetTotalDamage() => m_damage;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public partial class Character : MonoBehaviour
{
    private const string c_health = "health";

    public string m_name = "";
    public float m_health = 10f;
    public Transform m_eye;
    public EffectList m_deathEffects = new EffectList();

    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(c_health, -1f) < 0f)
        {
            m_nview.GetZDO().Set(c_health, m_health);
        }
    }

    public virtual bool IsPlayer() => false;

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(c_health, m_health) : m_health;

    public float GetMaxHealth() => m_health;

    public bool IsDead() => m_dead || GetHealth() <= 0f;

    // Nothing here carries a saddle, so no creature has a rider.
    public bool HaveRider() => false;

    // How far the body reaches out from its middle, across the ground.
    public float GetRadius()
    {
        Collider body = GetComponentInChildren<Collider>();
        if (!body) return 0.5f * transform.localScale.x;
        Vector3 size = body.bounds.size;
        return 0.5f * Mathf.Max(size.x, size.z);
    }

    public Vector3 GetCenterPoint()
    {
        Collider body = GetComponentInChildren<Collider>();
        return body ? body.bounds.center : transform.position + Vector3.up;
    }

    public void Damage(HitData hit)
    {
        // Only the owner's copy takes the hit, and it subtracts the full total with no resistances
        // applied; on any other peer the call does nothing. In the game, Damage sends the hit to
        // the owner by RPC, and the owner then applies damage modifiers.
        if (IsDead() || !m_nview || !m_nview.IsOwner()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(c_health, Mathf.Max(0f, health));
        if (health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, null, 1f);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (!IsPlayer() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public partial class Humanoid : Character
{
    [NonSerialized] protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    // Takes an item drop into the inventory and removes it from the world; false when it does not fit.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (!go || IsDead() || !go.TryGetComponent(out ItemDrop drop)) return false;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (!item.m_dropPrefab) item.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        if (!m_inventory.AddItem(item)) return false;
        if (ZNetScene.instance && view && view.IsValid()) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
        return true;
    }
}

public partial class Player : Humanoid
{
    /// <summary>
    /// These are three of the game's placement states. The game's enum has more, among them one for
    /// a place inside someone else's ward, which here counts as plain Invalid.
    /// </summary>
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        MoreSpace
    }

    public static Player m_localPlayer;

    private static bool m_enableAutoPickup = true;

    public float m_maxInteractDistance = 5f;
    private float m_maxPlaceDistance = 8f;
    public float m_autoPickupRange = 2f;
    public float m_maxCarryWeight = 300f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    [NonSerialized] private Piece m_buildPiece;
    [NonSerialized] private GameObject m_placementGhost;
    [NonSerialized] private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] private int m_placeRotation;
    private float m_placeRotationDegrees = 22.5f;
    [NonSerialized] private List<Transform> m_tempSnapPoints1 = new List<Transform>();
    [NonSerialized] private List<Transform> m_tempSnapPoints2 = new List<Transform>();
    [NonSerialized] private List<Piece> m_tempPieces = new List<Piece>();
    [NonSerialized] private int m_manualSnapPoint = -1;
    [NonSerialized] private bool m_teleporting;
    [NonSerialized] private HashSet<string> m_knownMaterial = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Persistent = false;
        if (m_nview && m_nview.IsValid() && !m_localPlayer) m_localPlayer = this;
        m_inventory.m_onChanged = LearnMaterials;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost) Object.Destroy(m_placementGhost);
    }

    private void Update()
    {
        if (m_localPlayer != this) return;
        if (m_buildPiece) UpdatePlacementGhost(false);
        AutoPickup();
    }

    public override bool IsPlayer() => true;

    public bool IsTeleporting() => m_teleporting;

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    // What the player's aim rests on: the first thing other than the player that the camera's ray hits, within reach;
    // trigger colliders too (such as hover boxes), but not effect areas.
    public GameObject GetHoverObject()
    {
        Transform aim = GameCamera.instance ? GameCamera.instance.transform : (m_eye ? m_eye : transform);
        Vector3 eye = m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
        int mask = ~LayerMask.GetMask("ghost", "Ignore Raycast", "character_trigger", "WaterVolume", "smoke", "blocker", "pathblocker", "viewblock", "skybox", "effect");
        RaycastHit[] hits = Physics.RaycastAll(aim.position, aim.forward, 50f, mask, QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<Player>() == this) continue;
            return (hit.point - eye).magnitude <= m_maxInteractDistance ? hit.collider.gameObject : null;
        }
        return null;
    }

    // The player's own data, kept with the world: where they stand, their inventory and their custom data.
    internal void SaveData(ZPackage pkg)
    {
        // Known materials are not written here. The game's Player saves them along with its other
        // data.
        pkg.Write(transform.position);
        pkg.Write(transform.rotation);
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    internal void LoadData(ZPackage pkg)
    {
        transform.position = pkg.ReadVector3();
        transform.rotation = pkg.ReadQuaternion();
        m_inventory.Load(pkg);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);

    private void LearnMaterials()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    private void AutoPickup()
    {
        if (!m_enableAutoPickup || IsTeleporting() || IsDead()) return;
        Vector3 center = transform.position + Vector3.up;
        List<ItemDrop> near = new List<ItemDrop>();
        foreach (ItemDrop drop in ItemDrop.Instances)
        {
            // A drop already picked up (its ZDO gone) waits only for the end of the frame to be destroyed.
            if (drop && drop.m_autoPickup && drop.gameObject.activeInHierarchy && drop.GetComponent<ZNetView>().IsValid()
                && (drop.transform.position - center).sqrMagnitude <= m_autoPickupRange * m_autoPickupRange)
            {
                near.Add(drop);
            }
        }
        foreach (ItemDrop drop in near)
        {
            ItemDrop.ItemData item = drop.m_itemData;
            if (!m_inventory.CanAddItem(item) || item.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight()) continue;
            // A drop in range is taken at once. In the game, drops are first drawn toward the
            // player and picked up only once they are close.
            Pickup(drop.gameObject, true, true);
        }
    }

    // Chooses the piece the hammer builds (null puts the hammer away) and its turn in steps of m_placeRotationDegrees.
    public void SetBuildPiece(Piece piece, int rotation)
    {
        m_placeRotation = rotation;
        if (m_buildPiece == piece) return;
        m_buildPiece = piece;
        if (m_placementGhost) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_placementStatus = PlacementStatus.Invalid;
    }

    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    // Builds the chosen piece where the ghost stands, when the ghost's place is valid; gives the new object, or null.
    public GameObject PlacePiece()
    {
        if (!m_buildPiece) return null;
        UpdatePlacementGhost(false);
        if (!m_placementGhost || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid) return null;
        Transform ghost = m_placementGhost.transform;
        return Object.Instantiate(m_buildPiece.gameObject, ghost.position, ghost.rotation);
    }

    private void SetupPlacementGhost()
    {
        if (m_placementGhost) Object.Destroy(m_placementGhost);
        ZNetView.s_forceDisableInit = true;
        try
        {
            m_placementGhost = Object.Instantiate(m_buildPiece.gameObject);
        }
        finally
        {
            ZNetView.s_forceDisableInit = false;
        }
        m_placementGhost.name = m_buildPiece.gameObject.name;
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghostLayer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_buildPiece)
        {
            if (m_placementGhost) Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (!m_placementGhost) SetupPlacementGhost();
        Piece ghostPiece = m_placementGhost.GetComponent<Piece>();
        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementStatus = PlacementStatus.Valid;
            m_placementGhost.SetActive(true);
            Transform ghost = m_placementGhost.transform;
            ghost.position = point;
            ghost.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
            Transform a = null;
            Transform b = null;
            if (FindClosestSnapPoints(ghost, 0.5f, ref a, ref b, m_tempPieces))
            {
                ghost.position += b.position - a.position;
            }
            if (!PrivateArea.CheckAccess(ghost.position, 0f, flashGuardStone)) m_placementStatus = PlacementStatus.Invalid;
        }
        else
        {
            m_placementStatus = PlacementStatus.Invalid;
            m_placementGhost.SetActive(false);
        }
        if (ghostPiece) ghostPiece.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    // Where the player's aim meets something to build on: the first solid thing the camera's ray hits, or the ground, within reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        Transform aim = GameCamera.instance ? GameCamera.instance.transform : (m_eye ? m_eye : transform);
        Vector3 origin = aim.position;
        Vector3 direction = aim.forward;
        Vector3 eye = m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        waterSurface = null;
        if (Physics.Raycast(origin, direction, out RaycastHit hit, 50f, mask, QueryTriggerInteraction.Ignore)
            && (hit.point - eye).magnitude <= m_maxPlaceDistance)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponentInParent<Heightmap>();
            return true;
        }
        heightmap = Heightmap.FindHeightmap(origin);
        piece = null;
        normal = Vector3.up;
        if (heightmap && direction.y < 0f)
        {
            float along = (heightmap.GetHeight(origin) - origin.y) / direction.y;
            point = origin + direction * along;
            if ((!hit.collider || hit.distance > along) && (point - eye).magnitude <= m_maxPlaceDistance) return true;
        }
        point = Vector3.zero;
        heightmap = null;
        return false;
    }

    // The closest pair of a ghost's snap point and a nearby piece's snap point within maxSnapDistance of each other.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, ref Transform a, ref Transform b, List<Piece> pieces)
    {
        m_tempSnapPoints1.Clear();
        Piece own = ghost.GetComponent<Piece>();
        if (own) own.GetSnapPoints(m_tempSnapPoints1);
        m_tempSnapPoints2.Clear();
        pieces.Clear();
        Piece.GetSnapPoints(ghost.position, 10f, m_tempSnapPoints2, pieces);
        float best = float.MaxValue;
        bool found = false;
        for (int i = 0; i < m_tempSnapPoints1.Count; i++)
        {
            if (m_manualSnapPoint >= 0 && m_manualSnapPoint < m_tempSnapPoints1.Count && i != m_manualSnapPoint) continue;
            Transform mine = m_tempSnapPoints1[i];
            foreach (Transform other in m_tempSnapPoints2)
            {
                float distance = Vector3.Distance(mine.position, other.position);
                if (distance > maxSnapDistance || distance >= best) continue;
                best = distance;
                a = mine;
                b = other;
                found = true;
            }
        }
        return found;
    }
}
