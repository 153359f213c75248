/*
 * Turns an item prefab into data for drawing items without instantiating them. Build collects one
 * part per submesh with a material, each with its matrix relative to the root, leaving out
 * renderers found only in lower LOD levels. It also keeps a stripped copy holding only lights and
 * child particle systems. Pose advances each riding item's shown place and eases its turn, shrink
 * and offset over time, and Lay turns that into one world matrix per part. Came and Forget
 * register items whose kind has lights. ShowLights hands pooled light copies to those items within
 * 50 units of the eye and takes them back from the rest. One shared particle system, built lazily,
 * emits every item's glints.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ConveyorBelts
{
  /// <summary>
  /// What a riding item looks like, drawn rather than instantiated (one object per item would cost the game).
  /// Every part keeps its transform relative to the prefab's root.
  /// </summary>
  internal sealed class ItemLook
  {
    /// <summary>
    /// Draw groups per item variant, built on first request and then reused.
    /// </summary>
    private readonly Dictionary<int, DrawGroup[]> _byStyle = new Dictionary<int, DrawGroup[]>();

    /// <summary>
    /// Deactivated light copies of this kind, returned by GiveLights and reused by ShowLights.
    /// </summary>
    private readonly Stack<GameObject> _pool = new Stack<GameObject>();

    private ItemLook.Part[] _parts;

    /// <summary>
    /// Parallel to _parts: each entry is that part's transform relative to the prefab root.
    /// </summary>
    public Matrix4x4[] Rel;

    public DrawGroup[] Groups;

    private bool _styled;

    /// <summary>
    /// The chosen LODGroup's size divided by its last LOD's transition height; 0 when there is no
    /// usable group.
    /// </summary>
    public float CullOver;

    private bool _glints;

    /// <summary>
    /// Template held under the inactive holder; null when the prefab has no enabled light and no
    /// child particle system.
    /// </summary>
    private GameObject _lights;

    private static Transform _root;

    private static Transform _hold;

    private static ParticleSystem _glint;

    /// <summary>
    /// Set on the first attempt to build the shared emitter, so a failed first attempt is not
    /// repeated for any prefab.
    /// </summary>
    private static bool _glintTried;

    /// <summary>
    /// Seconds between glints of one item, taken from the source emission rate. It stays 1 when
    /// that rate is 0.01 or less.
    /// </summary>
    private static float _glintEvery = 1f;

    private static readonly int StyleId = Shader.PropertyToID("_Style");

    /// <summary>
    /// Shared by every look, one block per variant number.
    /// </summary>
    private static readonly Dictionary<int, MaterialPropertyBlock> StyleBlocks = new Dictionary<int, MaterialPropertyBlock>();

    /// <summary>
    /// Riding items whose kind has lights; ShowLights only looks at these.
    /// </summary>
    private static readonly HashSet<RidingItem> Lit = new HashSet<RidingItem>();

    private const float SinkSpeed = 2f;
    private const float TurnSpeed = 360f;
    private const float ShrinkSpeed = 2f;
    private const float LightReach = 50f;

    public static ItemLook Of(ItemKind kind)
    {
      // Builds once per kind and keeps the result on kind.Look.
      return kind.Look ?? (kind.Look = Build(kind.Prefab));
    }

    public DrawGroup[] GroupsFor(ItemDrop.ItemData data)
    {
      if (!this._styled)
      {
        // Unstyled prefabs draw every variant with the same groups.
        return this.Groups;
      }
      int variant = data.m_variant;
      if (this._byStyle.TryGetValue(variant, out var groups))
      {
        return groups;
      }
      if (!ItemLook.StyleBlocks.TryGetValue(variant, out var block))
      {
        // The block sets _Style to the variant number as a float, so variant 2 becomes 2.0.
        ItemLook.StyleBlocks[variant] = block = new MaterialPropertyBlock();
        block.SetFloat(ItemLook.StyleId, variant);
      }
      // One group per part, in the same order as Rel, so Lay's matrices still line up.
      groups = new DrawGroup[this._parts.Length];
      for (int i = 0; i < this._parts.Length; i++)
      {
        groups[i] = ItemLook.Group(this._parts[i], block);
      }
      this._byStyle[variant] = groups;
      return groups;
    }

    private static DrawGroup Group(ItemLook.Part p, MaterialPropertyBlock block)
    {
      return DrawGroup.Of(p.Mesh, p.Sub, p.Mat, p.Layer, p.Shadows, p.Receive, block);
    }

    /// <summary>Starts showing an item; kinds with lights have them handed out near the eye.</summary>
    internal static void Came(RidingItem item)
    {
      // Starts the easing clock now, so the first Pose measures its gap from this moment.
      item.ShownTime = Time.time;
      item.Size = item.Item.GetScale();
      if (!Of(item.Kind)._lights)
      {
        return;
      }
      ItemLook.Lit.Add(item);
    }

    internal static void Forget(RidingItem item)
    {
      // Removes the item from Lit and returns any light copy it holds to its kind's pool.
      ItemLook.Lit.Remove(item);
      ItemLook.GiveLights(item);
    }

    /// <summary>Where it will be, with the turn and size it comes to have.</summary>
    internal static bool Pose(RidingItem item, float ahead, float still)
    {
      Path path = item.Path;
      if (path == null)
      {
        return false;
      }
      float now = Time.time;
      // The prediction may run only 0.1 past the path's end, and only for an item already beyond
      // it.
      float limit = ((item.Place > path.Length) ? (path.Length + 0.1f) : path.Length);
      // The predicted place is never behind Place and never past limit. For example, Place 3,
      // Speed 2, ahead 0.5 and Length 10 give 4.
      float place = Mathf.Max(item.Place, Mathf.Min(item.Place + item.Speed * ahead, limit));
      // Quick path: the item is settled on the same path with no offset left to ease.
      if (item.Settled && path == item.ShownPath && item.Offset == Vector3.zero)
      {
        // A move within still only stamps the time and frame, and false tells the caller there is
        // nothing new to draw.
        if (Mathf.Abs(place - item.ShownPlace) <= still)
        {
          item.ShownTime = now;
          item.ShownFrame = Time.frameCount;
          return false;
        }
        // Along a straight stretch only the position changes; the turn, shrink and Hub are kept.
        if (path.Straight(item.ShownPlace, place))
        {
          item.ShownPlace = place;
          item.ShownTime = now;
          item.ShownFrame = Time.frameCount;
          item.ShownAt = path.Point(place) + path.Up * item.Rest - item.Hub;
          return true;
        }
      }
      // Time since the last pose drives the easing of turn, shrink and offset.
      float gap = Mathf.Max(0f, now - item.ShownTime);
      // The target turn follows the path's tangent and up, with the item's own lie applied after.
      Quaternion turn = Quaternion.LookRotation(path.Tangent(place), path.Up) * item.Pose;
      float shrink = NarrowFit.Drawn(item);
      // The first pose snaps straight to its targets; later poses ease toward them.
      if (!item.Turned)
      {
        item.ShownTurn = turn;
        item.ShownShrink = shrink;
        item.Turned = true;
      }
      else
      {
        item.ShownTurn = Quaternion.RotateTowards(item.ShownTurn, turn, TurnSpeed * gap);
        item.ShownShrink = Mathf.MoveTowards(item.ShownShrink, shrink, ShrinkSpeed * gap);
      }
      // Offset sinks toward zero at EaseSpeed, or at SinkSpeed if none is set. EaseSpeed is
      // cleared once the offset reaches zero, so the next push starts from the default.
      item.Offset = Vector3.MoveTowards(item.Offset, Vector3.zero, Ease(item) * gap);
      if (item.Offset == Vector3.zero)
      {
        item.EaseSpeed = 0f;
      }
      // Settled only when offset, turn and shrink have all reached their targets, which enables
      // the quick path next time.
      item.Settled = item.Offset == Vector3.zero && item.ShownTurn == turn && item.ShownShrink == shrink;
      item.ShownPath = path;
      item.ShownPlace = place;
      item.ShownTime = now;
      item.ShownFrame = Time.frameCount;
      // Hub is the scaled kind center in its shown turn; subtracting it puts the measured middle
      // on the path point, raised by Rest.
      item.Hub = item.ShownTurn * (item.Kind.Center * item.Scale);
      item.ShownAt = path.Point(place) + path.Up * item.Rest + item.Offset - item.Hub;
      return true;
    }

    internal static Vector3 Left(RidingItem item)
    {
      // Gives the offset as it would be now, without storing it.
      return Vector3.MoveTowards(item.Offset, Vector3.zero, Ease(item) * Mathf.Max(0f, Time.time - item.ShownTime));
    }

    private static float Ease(RidingItem item)
    {
      // The negated test also sends NaN to SinkSpeed.
      if (!(item.EaseSpeed > 0f))
      {
        return SinkSpeed;
      }
      return item.EaseSpeed;
    }

    internal static Quaternion Turn(RidingItem item)
    {
      if (!item.Turned)
      {
        return item.RideTurn;
      }
      // Before the first Pose this is RideTurn itself; afterwards ShownTurn eases toward it by the
      // time elapsed.
      return Quaternion.RotateTowards(item.ShownTurn, item.RideTurn, TurnSpeed * Mathf.Max(0f, Time.time - item.ShownTime));
    }

    /// <summary>Records where everything is drawn this frame.</summary>
    internal void Lay(RidingItem item)
    {
      Vector3 at = item.ShownAt;
      Quaternion turn = item.ShownTurn;
      float shrink = item.ShownShrink;
      // With the drawn scale cut by shrink, adding back (Hub - Up * Rest) * (1 - shrink) shrinks
      // those offsets too. At shrink 0.5, half of that vector is added.
      if (shrink < 1f) at += (item.Hub - item.ShownPath.Up * item.Rest) * (1f - shrink);
      Matrix4x4[] drawn = item.Drawn;
      // Exact comparisons: when turn, shrink and part count match the last drawing, only the
      // translation can differ.
      if (drawn != null && drawn.Length == this.Rel.Length && turn.x == item.DrawnTurn.x && turn.y == item.DrawnTurn.y && turn.z == item.DrawnTurn.z && turn.w == item.DrawnTurn.w && shrink == item.DrawnShrink)
      {
        float dx = at.x - item.DrawnAt.x;
        float dy = at.y - item.DrawnAt.y;
        float dz = at.z - item.DrawnAt.z;
        if (dx == 0f && dy == 0f && dz == 0f)
        {
          // An unchanged position leaves the matrices as they are.
          return;
        }
        // Shifting the translation column of each cached matrix equals rebuilding them at the new
        // position.
        for (int i = 0; i < drawn.Length; i++)
        {
          ref Matrix4x4 m = ref drawn[i];
          m.m03 += dx;
          m.m13 += dy;
          m.m23 += dz;
        }
      }
      else
      {
        if (drawn == null || drawn.Length != this.Rel.Length)
        {
          // Reallocated when the part count differs, including on the first drawing.
          item.Drawn = drawn = new Matrix4x4[this.Rel.Length];
        }
        // Full rebuild: the item's pose, scaled by Size * shrink, times each part's root-relative
        // matrix.
        Matrix4x4 pose = Matrix4x4.TRS(at, turn, item.Size * shrink);
        for (int j = 0; j < this.Rel.Length; j++)
        {
          drawn[j] = pose * this.Rel[j];
        }
        item.DrawnTurn = turn;
        item.DrawnShrink = shrink;
      }
      // Recorded in both branches so the next call can compute its shift.
      item.DrawnAt = at;
    }

    /// <summary>A sparkle now and then, as the item gives off when it lies on the ground.</summary>
    internal void Glint(RidingItem item, float now)
    {
      if (!this._glints)
      {
        return;
      }
      if (item.NextGlint < 0f)
      {
        // A negative NextGlint means unscheduled. The first glint waits a random part of one
        // period, so items that arrive together don't sparkle together.
        item.NextGlint = now + Random.value * ItemLook._glintEvery;
        return;
      }
      if (now < item.NextGlint)
      {
        return;
      }
      // Rescheduled before the emitter check, so an item whose glint can't be emitted is checked
      // only once a period.
      item.NextGlint = now + ItemLook._glintEvery;
      if (!ItemLook.Emitter(item.Kind.Prefab))
      {
        return;
      }
      Path path = item.Path;
      ParticleSystem.EmitParams emit = default(ParticleSystem.EmitParams);
      emit.position = item.ShownAt;
      // The particle starts moving with the belt: the tangent at Place times Speed.
      emit.velocity = ((path != null) ? (path.Tangent(item.Place) * item.Speed) : Vector3.zero);
      emit.applyShapeToPosition = true;
      ItemLook._glint.Emit(emit, 1);
    }

    /// <summary>The pickup's own glitter, but there can be any number on a belt and one generator makes them all.</summary>
    private static bool Emitter(GameObject prefab)
    {
      if (ItemLook._glint)
      {
        return true;
      }
      if (ItemLook._glintTried)
      {
        return false;
      }
      ItemLook._glintTried = true;
      if (!prefab.GetComponent<ParticleSystem>())
      {
        return false;
      }
      GameObject copy = ItemLook.Copy(prefab, glint: true);
      copy.name = "ConveyorBelts_Glint";
      ItemLook._glint = copy.GetComponent<ParticleSystem>();
      ParticleSystem.MainModule main = ItemLook._glint.main;
      // World simulation keeps each particle where it was emitted while the copy sits at Root's
      // origin.
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.maxParticles = 20000;
      ParticleSystem.EmissionModule emission = ItemLook._glint.emission;
      float rate = emission.rateOverTime.constant;
      if (rate > 0.01f)
      {
        ItemLook._glintEvery = 1f / rate;
      }
      // Emission is switched off, so particles come only from Emit calls in Glint.
      emission.enabled = false;
      copy.transform.SetParent(ItemLook.Root, false);
      copy.transform.localPosition = Vector3.zero;
      copy.transform.localRotation = Quaternion.identity;
      copy.SetActive(true);
      ItemLook._glint.Play();
      return true;
    }

    /// <summary>Holds the shared sparkle and the lights, with an inactive place to keep their templates.</summary>
    private static Transform Root
    {
      get
      {
        // Root is made once, survives scene loads, and gets an inactive "templates" child where
        // Copy keeps its copies inactive.
        if (ItemLook._root)
        {
          return ItemLook._root;
        }
        GameObject root = new GameObject("ConveyorBelts_Look");
        Object.DontDestroyOnLoad(root);
        ItemLook._root = root.transform;
        GameObject hold = new GameObject("templates");
        hold.SetActive(false);
        hold.transform.SetParent(ItemLook._root, false);
        ItemLook._hold = hold.transform;
        return ItemLook._root;
      }
    }

    internal static void ShowLights(Vector3 eye, bool none)
    {
      foreach (RidingItem item in ItemLook.Lit)
      {
        // With none set, or once the item has left its path, the light copy is taken back.
        if (none || item.Path == null)
        {
          ItemLook.GiveLights(item);
          continue;
        }
        Vector3 position = item.Position;
        // Items beyond LightReach from the eye give up their copies, so only nearby items hold
        // any.
        if ((position - eye).sqrMagnitude > LightReach * LightReach)
        {
          ItemLook.GiveLights(item);
          continue;
        }
        if (!item.Lit)
        {
          ItemLook look = ItemLook.Of(item.Kind);
          // Destroyed entries popped from the pool are dropped until a live copy turns up.
          while (look._pool.Count > 0 && !item.Lit)
          {
            item.Lit = look._pool.Pop();
          }
          if (!item.Lit)
          {
            // With the pool empty, a new copy is made under the active Root from the inactive
            // template.
            item.Lit = Object.Instantiate(look._lights, ItemLook.Root);
          }
          item.Lit.transform.localScale = item.Size;
          item.Lit.SetActive(true);
        }
        // Every call moves each held copy to the item's current position and rotation.
        item.Lit.transform.SetPositionAndRotation(position, item.Rotation);
      }
    }

    private static void GiveLights(RidingItem item)
    {
      if (!item.Lit)
      {
        return;
      }
      item.Lit.SetActive(false);
      // The copy goes back to the pool of the item's own kind.
      ItemLook.Of(item.Kind)._pool.Push(item.Lit);
      item.Lit = null;
    }

    private static ItemLook Build(GameObject prefab)
    {
      ItemLook look = new ItemLook();
      HashSet<Renderer> skip = new HashSet<Renderer>();
      LODGroup chosen = null;
      // Renderers in LOD 1 and above are skipped unless the same group also lists them in LOD 0.
      foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
      {
        LOD[] lods = group.GetLODs();
        for (int i = 1; i < lods.Length; i++)
        {
          foreach (Renderer renderer in lods[i].renderers)
          {
            if (renderer)
            {
              skip.Add(renderer);
            }
          }
        }
        if (lods.Length != 0)
        {
          foreach (Renderer kept in lods[0].renderers)
          {
            if (kept)
            {
              skip.Remove(kept);
            }
          }
        }
        if (chosen || !group.enabled || lods.Length == 0)
        {
          continue;
        }
        // The first enabled group with at least one LOD decides culling.
        chosen = group;
      }
      if (chosen)
      {
        LOD[] chosenLods = chosen.GetLODs();
        float height = chosenLods[chosenLods.Length - 1].screenRelativeTransitionHeight;
        if (height > 0f)
        {
          // For example, size 2 with a last transition height of 0.05 gives a CullOver of 40.
          look.CullOver = chosen.size / height;
        }
      }
      List<ItemLook.Part> parts = new List<ItemLook.Part>();
      List<Matrix4x4> rel = new List<Matrix4x4>();
      ItemLook.Collect(prefab.transform, Matrix4x4.identity, skip, parts, rel);
      look._parts = parts.ToArray();
      look.Rel = rel.ToArray();
      look.Groups = new DrawGroup[look._parts.Length];
      for (int i = 0; i < look._parts.Length; i++)
      {
        look.Groups[i] = ItemLook.Group(look._parts[i], null);
      }
      // Styled when any child, active or not, has an ItemStyle.
      look._styled = prefab.GetComponentInChildren<ItemStyle>(true);
      // Glints only when the root itself has a ParticleSystem.
      look._glints = prefab.GetComponent<ParticleSystem>();
      bool hasLights = false;
      foreach (Light light in prefab.GetComponentsInChildren<Light>(false))
      {
        hasLights |= light.enabled;
      }
      foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(false))
      {
        // Any active particle system below the root also makes the lights copy worth keeping.
        hasLights |= particles.transform != prefab.transform;
      }
      if (hasLights)
      {
        look._lights = ItemLook.Copy(prefab, glint: false);
      }
      return look;
    }

    /// <summary>Remembers each renderer's pose relative to the prefab's root.</summary>
    private static void Collect(Transform t, Matrix4x4 at, HashSet<Renderer> skip, List<ItemLook.Part> parts, List<Matrix4x4> rel)
    {
      Mesh mesh = null;
      Renderer renderer = null;
      // A MeshRenderer with its MeshFilter is preferred; a SkinnedMeshRenderer is used otherwise.
      if (t.TryGetComponent<MeshRenderer>(out var meshRenderer) && meshRenderer.enabled && !skip.Contains(meshRenderer) && t.TryGetComponent<MeshFilter>(out var filter) && filter.sharedMesh)
      {
        mesh = filter.sharedMesh;
        renderer = meshRenderer;
      }
      else if (t.TryGetComponent<SkinnedMeshRenderer>(out var skinned) && skinned.enabled && !skip.Contains(skinned) && skinned.sharedMesh)
      {
        mesh = skinned.sharedMesh;
        renderer = skinned;
      }
      // Meshes whose bounds center lies Far from the root in root space are left out, as ItemKind
      // does.
      if (mesh && !ItemKind.Far(at.MultiplyPoint3x4(mesh.bounds.center)))
      {
        Material[] sharedMaterials = renderer.sharedMaterials;
        // One part per submesh that has a material, up to the smaller of the two counts.
        for (int i = 0; i < sharedMaterials.Length && i < mesh.subMeshCount; i++)
        {
          if (sharedMaterials[i])
          {
            ItemLook.Part part = default(ItemLook.Part);
            part.Mesh = mesh;
            part.Sub = i;
            part.Mat = sharedMaterials[i];
            part.Layer = t.gameObject.layer;
            part.Shadows = renderer.shadowCastingMode;
            part.Receive = renderer.receiveShadows;
            parts.Add(part);
            // Every part gets its own entry, so submeshes of one mesh repeat the same matrix.
            rel.Add(at);
          }
        }
      }
      foreach (Transform child in t)
      {
        // Inactive children are skipped along with everything under them.
        if (child.gameObject.activeSelf)
        {
          ItemLook.Collect(child, at * Matrix4x4.TRS(child.localPosition, child.localRotation, child.localScale), skip, parts, rel);
        }
      }
    }

    /// <summary>
    /// Lower ranks are destroyed first: scripts other than ZNetView 0, ZNetView 1, joints 2,
    /// colliders 3, rigidbodies 4, other components 5, particle renderers 6.
    /// </summary>
    internal static int DestroyRank(Component c)
    {
      switch (c)
      {
        case MonoBehaviour _:
          if (!(c is ZNetView))
          {
            return 0;
          }
          return 1;
        case Joint _:
          return 2;
        case Collider _:
          return 3;
        case Rigidbody _:
          return 4;
        default:
          if (!(c is ParticleSystemRenderer))
          {
            return 5;
          }
          return 6;
      }
    }

    private static GameObject Copy(GameObject prefab, bool glint)
    {
      // Reading Root makes sure _hold exists before instantiating under it.
      _ = Root;
      GameObject copy = Object.Instantiate(prefab, _hold, worldPositionStays: false);
      copy.name = prefab.name + (glint ? "_glint" : "_lights");
      Transform root = copy.transform;
      // Transforms always stay. On the root only particle components stay, and only for the glint
      // copy. Below the root, the lights copy keeps particles, Light, LightLod and LightFlicker.
      bool Keep(Component c)
      {
        if (c is Transform)
        {
          return true;
        }
        bool particles = c is ParticleSystem || c is ParticleSystemRenderer;
        if (c.transform == root)
        {
          return glint && particles;
        }
        if (glint)
        {
          return false;
        }
        return particles || c is Light || c is LightLod || c is LightFlicker;
      }
      foreach (Transform transform in copy.GetComponentsInChildren<Transform>(true))
      {
        // Inactive children are destroyed up front, with their subtrees.
        if (transform && transform != root && !transform.gameObject.activeSelf)
        {
          Object.DestroyImmediate(transform.gameObject);
        }
      }
      if (glint)
      {
        while (root.childCount > 0) Object.DestroyImmediate(root.GetChild(0).gameObject);
      }
      List<Component> doomed = new List<Component>();
      foreach (Component component in copy.GetComponentsInChildren<Component>(true))
      {
        if (component && !Keep(component))
        {
          doomed.Add(component);
        }
      }
      // Components others depend on go last (scripts first, joints before the bodies they join,
      // particle renderers after their systems), so Unity never refuses a removal.
      doomed.Sort((a, b) => DestroyRank(a).CompareTo(DestroyRank(b)));
      foreach (Component c in doomed) if (c) Object.DestroyImmediate(c);
      Transform[] all = copy.GetComponentsInChildren<Transform>(true);
      // Going backward handles children before parents, so chains of objects left holding only a
      // Transform are removed from the leaves up.
      for (int i = all.Length - 1; i >= 0; i--)
      {
        Transform t = all[i];
        if (t && t != root && t.childCount == 0 && t.GetComponents<Component>().Length == 1)
        {
          Object.DestroyImmediate(t.gameObject);
        }
      }
      // Scale is reset here; ShowLights sets each copy's scale to its item's Size.
      copy.transform.localScale = Vector3.one;
      return copy;
    }

    /// <summary>
    /// Everything DrawGroup.Of needs to draw one submesh.
    /// </summary>
    private struct Part
    {
      public Mesh Mesh;
      public int Sub;
      public int Layer;
      public Material Mat;
      public ShadowCastingMode Shadows;
      public bool Receive;
    }
  }
}
