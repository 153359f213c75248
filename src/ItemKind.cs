/*
 * Measures the shape of an item prefab once per prefab name and caches it. Enabled, non-trigger
 * colliders whose centers lie within 5 units of the root are bounded; if none are left,
 * renderer-backed mesh bounds are used instead. The bounds are taken along axes from the heaviest
 * collider's transform, expressed in the root's frame. The result is a half-extent per axis, a
 * center, and the indices of the longest and flattest axes. Reach, LaidAlong and Resting then
 * answer how the item sticks out and how it lies on a belt.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ConveyorBelts
{
  /// <summary>
  /// The shape of one kind of item, measured once from its prefab's colliders (or, failing those, its meshes).
  /// </summary>
  internal sealed class ItemKind
  {
    public string Name;
    public GameObject Prefab;
    /// <summary>
    /// Middle of the measured bounds in the root's frame, scaled by the root's lossy scale and
    /// rebuilt from the three axes.
    /// </summary>
    public Vector3 Center;
    /// <summary>
    /// Unit directions in the root's frame: the heaviest collider's right, up and forward, or the
    /// root's own axes when no collider counts.
    /// </summary>
    public readonly Vector3[] Axes = new Vector3[3];
    /// <summary>
    /// Half-extent along the matching entry of Axes. It is at least 0.01 when measured and 0.1 when
    /// nothing was found.
    /// </summary>
    public readonly float[] Half = new float[3];
    internal ItemLook Look;
    /// <summary>
    /// Long and Short index Axes and Half; Measure makes sure they always differ.
    /// </summary>
    public int Long;
    public int Short;
    public bool Turns;

    /// <summary>
    /// Keyed by prefab.name, so two prefabs with the same name share one measurement.
    /// </summary>
    private static readonly Dictionary<string, ItemKind> Kinds = new Dictionary<string, ItemKind>();
    private static readonly List<Collider> Colliders = new List<Collider>();
    private static readonly List<MeshFilter> Meshes = new List<MeshFilter>();

    private const float LongFrom = 1.3f; // only long kinds turn; a small belt stays straight
    /// <summary>
    /// Pieces whose centers lie farther than this from the root are ignored here and in
    /// ItemLook.Collect.
    /// </summary>
    private const float FarFrom = 5f;

    public static ItemKind Of(GameObject prefab)
    {
      string key = prefab.name;
      if (Kinds.TryGetValue(key, out ItemKind k)) return k;
      Kinds[key] = k = Measure(prefab);
      return k;
    }

    /// <summary>How far out this kind sticks along one way (either way).</summary>
    public float Reach(Quaternion turn, Vector3 way)
    {
      float r = 0f;
      // Projects the turned oriented box onto way as the sum of |dot(axis, way)| * half. For
      // example, halves (0.5, 0.2, 0.1) with an identity turn and way = Axes[0] give 0.5.
      for (int i = 0; i < 3; i++) r += Mathf.Abs(Vector3.Dot(turn * Axes[i], way)) * Half[i];
      return r;
    }

    /// <summary>How it lies along a belt: longest side forward, flattest side up or down, whichever is nearer.</summary>
    public Quaternion LaidAlong(Quaternion turn)
    {
      Vector3 along = Axes[Long], up = Axes[Short];
      // Picks forward or back, whichever the turned long axis already leans toward, so the item is
      // never flipped end to end; up or down is chosen the same way.
      Vector3 z = Vector3.Dot(turn * along, Vector3.forward) >= 0f ? Vector3.forward : Vector3.back;
      Vector3 y = Vector3.Dot(turn * up, Vector3.up) >= 0f ? Vector3.up : Vector3.down;
      // The inverse maps the item's own (long, flat) frame to identity, and the outer LookRotation
      // then places it on the chosen (z, y). Long and Short differ, so the two axes are
      // perpendicular.
      return Quaternion.LookRotation(z, y) * Quaternion.Inverse(Quaternion.LookRotation(along, up));
    }

    /// <summary>Square kinds lie anywhere, so each item keeps its own bit of turn to stop them standing side by side.</summary>
    public Quaternion Resting(int id)
    {
      Quaternion lie = LaidAlong(Quaternion.identity);
      // Kinds that don't turn get an extra yaw from the low 16 bits of id. For example, id 16384
      // gives 16384 * 360 / 65536 = 90 degrees.
      return Turns ? lie : Quaternion.Euler(0f, (id & 0xFFFF) * (360f / 65536f), 0f) * lie;
    }

    private static ItemKind Measure(GameObject prefab)
    {
      ItemKind kind = new ItemKind { Name = prefab.name, Prefab = prefab };
      Transform root = prefab.transform;
      // Points are brought into the root's frame and then rescaled by its lossy scale, giving
      // sizes in world units that don't depend on where the root sits or faces.
      Matrix4x4 toRoot = root.worldToLocalMatrix;
      Vector3 scale = root.lossyScale;

      root.GetComponentsInChildren(false, Colliders);
      Colliders.RemoveAll(c => c.isTrigger || !c.enabled);
      List<(Matrix4x4 at, Vector3 middle, Vector3 size)> corners = new List<(Matrix4x4, Vector3, Vector3)>();
      Transform largest = null;
      float most = -1f;
      foreach (Collider c in Colliders)
      {
        Vector3 size = Local(c, out Vector3 center);
        // Skips colliders whose world center, taken back to the root's frame, is Far.
        if (Far(Vector3.Scale(toRoot.MultiplyPoint3x4(c.transform.TransformPoint(center)), scale))) continue;
        corners.Add((c.transform.localToWorldMatrix, center, size));
        // The piece with most to hit speaks for the item: which way it lies.
        Vector3 world = Vector3.Scale(size, c.transform.lossyScale);
        // The small squared-size term still ranks flat colliders, whose volume is zero; the winner
        // decides Axes.
        float weight = Mathf.Abs(world.x * world.y * world.z) + world.sqrMagnitude * 1e-3f;
        if (weight > most) { most = weight; largest = c.transform; }
      }
      // Meshes are used only when no collider survived, and only those whose object also has a
      // Renderer.
      if (corners.Count == 0)
      {
        root.GetComponentsInChildren(false, Meshes);
        foreach (MeshFilter f in Meshes)
        {
          if (!f.sharedMesh || !f.GetComponent<Renderer>()) continue;
          Bounds b = f.sharedMesh.bounds;
          if (Far(Vector3.Scale(toRoot.MultiplyPoint3x4(f.transform.TransformPoint(b.center)), scale))) continue;
          corners.Add((f.transform.localToWorldMatrix, b.center, b.size));
        }
      }
      for (int axis = 0; axis < 3; axis++)
        kind.Axes[axis] = (Quaternion.Inverse(root.rotation) * (
          largest ? (axis == 0 ? largest.right : axis == 1 ? largest.up : largest.forward)
                  : axis == 0 ? root.right : axis == 1 ? root.up : root.forward)).normalized;

      // Nothing to measure: halves of 0.1, Long 0, Short 1, Center zero and Turns false.
      if (corners.Count == 0)
      {
        for (int axis = 0; axis < 3; axis++) kind.Half[axis] = 0.1f;
        kind.Short = 1;
        return kind;
      }
      // Bound the corners, not their midpoints: an off-axis square collider is wider than its middle.
      Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
      foreach (var (at, middle, size) in corners)
        for (int i = 0; i < 8; i++)
        {
          // Bits 0, 1 and 2 of i choose - or + on x, y and z. For example, i = 5 (binary 101)
          // gives (+x, -y, +z). All eight corners are visited.
          Vector3 corner = middle + Vector3.Scale(size / 2f, new Vector3(
            (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
          // The corner goes from the piece's local space to world, then into the root's frame,
          // then gets the root's scale.
          Vector3 point = Vector3.Scale(toRoot.MultiplyPoint3x4(at.MultiplyPoint3x4(corner)), scale);
          for (int axis = 0; axis < 3; axis++)
          {
            float along = Vector3.Dot(point, kind.Axes[axis]);
            min[axis] = Mathf.Min(min[axis], along);
            max[axis] = Mathf.Max(max[axis], along);
          }
        }
      // The middle of the bounds is where the item's hub sits.
      for (int axis = 0; axis < 3; axis++)
      {
        kind.Half[axis] = Mathf.Max((max[axis] - min[axis]) / 2f, 0.01f);
        kind.Center += kind.Axes[axis] * ((max[axis] + min[axis]) / 2f);
      }
      // Long and Short both start at 0, and strict comparisons keep the lower index on ties.
      for (int axis = 1; axis < 3; axis++)
      {
        if (kind.Half[axis] > kind.Half[kind.Long]) kind.Long = axis;
        if (kind.Half[axis] < kind.Half[kind.Short]) kind.Short = axis;
      }
      // With all halves equal both stay 0, so Short moves to the next axis.
      if (kind.Long == kind.Short) kind.Short = (kind.Long + 1) % 3;
      // For example, halves (1, 0.5, 0.7) give Long 0 and Short 1; since 1 > 1.3 * 0.5 = 0.65, the
      // kind turns.
      kind.Turns = kind.Half[kind.Long] > LongFrom * kind.Half[kind.Short];
      return kind;
    }

    /// <summary>
    /// Compares squared lengths against 25, avoiding a square root.
    /// </summary>
    internal static bool Far(Vector3 middle) => middle.sqrMagnitude > FarFrom * FarFrom;

    /// <summary>
    /// Gives the size of the collider's own box in its local space and puts the box's middle in
    /// center.
    /// </summary>
    private static Vector3 Local(Collider c, out Vector3 center)
    {
      switch (c)
      {
        case BoxCollider box: center = box.center; return box.size;
        case CapsuleCollider cap:
          center = cap.center;
          Vector3 size = Vector3.one * cap.radius * 2f;
          // The capsule is a diameter wide on every axis and runs along its direction axis for its
          // height, never less than the diameter. For example, radius 0.2 and height 0.3 give
          // (0.4, 0.4, 0.4).
          size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
          return size;
        case SphereCollider sphere: center = sphere.center; return Vector3.one * sphere.radius * 2f;
        case MeshCollider mesh when mesh.sharedMesh:
          center = mesh.sharedMesh.bounds.center;
          return mesh.sharedMesh.bounds.size;
        // Other colliders, and mesh colliders with no mesh, count as a 0.2 cube at the local
        // origin.
        default: center = Vector3.zero; return Vector3.one * 0.2f;
      }
    }
  }
}
