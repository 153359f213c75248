using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts;

/// Stand-in bodies showing the items riding the belt, pooled per kind.
internal static class StandIns
{
  /// How long a taken body falls before it is put away.
  internal const float FallFor = 0.4f;
  private sealed class Falling
  {
    public GameObject Shown;
    public string Kind;
    public Vector3 Velocity;
    public float Until;
  }

  private static Transform _root;
  private static readonly Dictionary<string, GameObject> Templates = new();
  private static readonly Dictionary<string, Stack<GameObject>> Pools = new();
  private static readonly List<MeshFilter> Filters = new();
  private static readonly List<RidingItem> Shown = new();
  private static readonly List<Falling> Falls = new();

  /// Shows every rider's body where it stands this frame, and carries the
  /// falling ones along.
  public static void ShowAll(IEnumerable<RidingItem> items)
  {
    // How far rendering has run past the last physics step, up to one step, so bodies are drawn
    // between fixed updates.
    float phase = Mathf.Clamp(
      Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime);
    foreach (var item in items) Show(item, phase);

    float dt = Time.deltaTime;
    // Walks backwards so finished falls can be removed while iterating.
    for (int i = Falls.Count - 1; i >= 0; i--)
    {
      var f = Falls[i];
      // A destroyed body is still passed to Back, which ignores it.
      if (!f.Shown || Time.time >= f.Until)
      {
        Falls.RemoveAt(i);
        Back(f.Shown, f.Kind);
        continue;
      }
      f.Velocity += Physics.gravity * dt;
      f.Shown.transform.position += f.Velocity * dt;
    }
  }

  /// Lets a rider's body fall away, after a player takes it.
  public static void Fall(RidingItem item, Vector3 velocity)
  {
    if (!item.StandIn) return;
    Falls.Add(new Falling
    {
      Shown = item.StandIn, Kind = item.Kind.Name,
      Velocity = velocity, Until = Time.time + FallFor
    });
    // The body now belongs to the fall list, so giving the item back does not pool it twice.
    item.StandIn = null;
    Shown.Remove(item);
  }

  private static void Show(RidingItem item, float ahead)
  {
    if (item.Path == null) return;
    if (!item.StandIn)
    {
      item.StandIn = Take(item);
      // The item is tracked only once it has a body, so GiveAll returns only bodies that are
      // showing.
      if (!item.StandIn) return;
      Shown.Add(item);
    }
    ItemLook.Pose(item, ahead, 0);
    item.StandIn.transform.SetPositionAndRotation(item.ShownAt, item.ShownTurn);
  }

  /// Shows and hides them all at once, through the root holding them.
  public static void Show(bool shown)
  {
    if (_root) _root.gameObject.SetActive(shown);
  }

  /// An object standing for one kind, out of the pool or newly made.
  private static GameObject Take(RidingItem item)
  {
    // A missing root means the old bodies were destroyed, so every cache that points at them is
    // emptied.
    if (!_root)
    {
      _root = new GameObject("ConveyorBelts_StandIns").transform;
      Templates.Clear();
      Pools.Clear();
      Shown.Clear();
    }

    var kind = item.Kind;
    if (!Pools.TryGetValue(kind.Name, out var pool))
      Pools[kind.Name] = pool = new Stack<GameObject>();
    GameObject go = null;
    while (pool.Count > 0 && !go) go = pool.Pop();
    if (!go)
    {
      // Templates are rebuilt if destroyed, and one is kept per kind name.
      if (!Templates.TryGetValue(kind.Name, out var template) || !template)
        Templates[kind.Name] = template = Build(kind.Prefab);
      go = Object.Instantiate(template, _root);
      go.name = kind.Name + "_riding";
    }
    go.transform.localScale = item.Size;
    go.SetActive(true);
    return go;
  }

  public static void Give(RidingItem item)
  {
    if (!item.StandIn) return;
    Back(item.StandIn, item.Kind.Name);
    item.StandIn = null;
    Shown.Remove(item);
  }

  /// A body put away, to be kept for the next one of its kind.
  private static void Back(GameObject shown, string kind)
  {
    if (!shown) return;
    shown.SetActive(false);
    // A kind with no pool has its body destroyed instead of kept.
    if (Pools.TryGetValue(kind, out var pool)) pool.Push(shown);
    else Object.Destroy(shown);
  }

  /// Gives back every stand-in showing. Does not reset the pools.
  public static void GiveAll()
  {
    foreach (var item in Shown.ToArray()) Give(item);
    Shown.Clear();
    // Shows the root again in case it was hidden.
    Show(true);
  }

  /// A copy of the prefab's looks, skipping what only the lower LODs show.
  private static GameObject Build(GameObject prefab)
  {
    // Every renderer the LODs replace, so only the settled look is copied.
    var lodded = new HashSet<Renderer>();
    foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true))
    {
      var lods = group.GetLODs();
      for (int i = 1; i < lods.Length; i++)
        foreach (var r in lods[i].renderers)
          if (r) lodded.Add(r);
      // LOD 0 is the settled look; a renderer in both stays.
      if (lods.Length > 0)
        foreach (var r in lods[0].renderers)
          if (r) lodded.Remove(r);
    }

    var go = new GameObject(prefab.name + "_standin");
    // Kept inactive so the template never renders, though its copies are activated.
    go.SetActive(false);
    go.transform.SetParent(_root, false);
    go.layer = prefab.layer;
    Copy(prefab.transform, go.transform, lodded);
    return go;
  }

  private static void Copy(Transform from, Transform to, HashSet<Renderer> skip)
  {
    // Copies only a renderer's mesh and materials, so a skinned mesh is shown in its bind pose.
    if (from.TryGetComponent<MeshRenderer>(out var r) && r.enabled &&
        !skip.Contains(r) && from.TryGetComponent<MeshFilter>(out var f) && f.sharedMesh)
    {
      to.gameObject.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
      Look(to.gameObject.AddComponent<MeshRenderer>(), r);
    }
    else if (from.TryGetComponent<SkinnedMeshRenderer>(out var skin) && skin.enabled &&
        !skip.Contains(skin) && skin.sharedMesh)
    {
      to.gameObject.AddComponent<MeshFilter>().sharedMesh = skin.sharedMesh;
      Look(to.gameObject.AddComponent<MeshRenderer>(), skin);
    }
    foreach (Transform child in from)
      if (child.gameObject.activeSelf && HasLook(child))
      {
        var copy = new GameObject(child.name).transform;
        copy.gameObject.layer = child.gameObject.layer;
        copy.SetParent(to, false);
        copy.localPosition = child.localPosition;
        copy.localRotation = child.localRotation;
        copy.localScale = child.localScale;
        Copy(child, copy, skip);
      }
  }

  private static bool HasLook(Transform t)
  {
    // Reuses one static list, to avoid allocating on every call.
    t.GetComponentsInChildren(false, Filters);
    if (Filters.Count > 0) return true;
    return t.GetComponentInChildren<SkinnedMeshRenderer>(false);
  }

  private static void Look(MeshRenderer to, Renderer from)
  {
    to.sharedMaterials = from.sharedMaterials;
    to.shadowCastingMode = from.shadowCastingMode;
    to.receiveShadows = from.receiveShadows;
  }
}
