using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace ConveyorBelts {
  /// <summary>
  /// Draws the belts' slats and the items riding on them from shared lists instead of one renderer
  /// per object. A belt's slat poses are built from the first slat's parts and laid along the loop,
  /// and the spots are grouped into cells that are tested against the camera as a whole.
  /// </summary>
  public static class CheapDraw {
    private sealed class Spot {
      public GameObject Go;
      public BeltAnimator Belt;
      public BeltPaths Paths;
      public Vector3 Center, Min, Max;
      public Cell Cell;
      public float Advanced;
      public Matrix4x4[] SlatRel;
      public Matrix4x4[] MarkRel;
      public bool[] SlatScale;
      public DrawGroup[] SlatGroups, MarkGroups;
      public Matrix4x4[] SlatTop, SlatBottom, MarkTop, MarkBottom;
      public Vector4 C0, C1, C2, C3;
      public Matrix4x4[][] SlatWorld;
      public Matrix4x4[][] MarkWorld;
      public int Marks;
      // what the builds are drawn like now, and the copies of it that draw them
      public Renderer LookFrom;
      public MaterialPropertyBlock Look;
      public bool HasLook;
      public DrawGroup[] SlatOwn, MarkOwn;
      public bool LookChanged;
      public int LookSince;
      public Slab[] SlatIn, MarkIn;
      public int[] SlatAt, MarkAt;
      public bool InSlabs, Dirty;
      public readonly List<Renderer> Renderers = new List<Renderer>();
      public float Laid = float.NaN;
      public int Every = -1;
    }

    // Where the builds are: one entry each and a listing of the spots in the cell they stand in.
    private static readonly Dictionary<GameObject, Spot> Spots = new Dictionary<GameObject, Spot>();
    private static readonly Dictionary<long, Cell> Cells = new Dictionary<long, Cell>();
    private static readonly List<Spot> All = new List<Spot>();
    private static readonly List<Slab> Shown = new List<Slab>();
    private static readonly MaterialPropertyBlock Read = new MaterialPropertyBlock();

    /// <summary>Grouped by where the spots are, so the slats of a group are drawn in one run.</summary>
    private sealed class Cell {
      public readonly List<Spot> Spots = new List<Spot>();
      public Vector3 Min = Vector3.positiveInfinity, Max = Vector3.negativeInfinity;
      public readonly List<Slab> Slabs = new List<Slab>();
      public bool Stale = true;
    }

    /// <summary>What gets drawn for one look in one cell.</summary>
    private sealed class Slab {
      public DrawGroup Group;
      public Cell Cell;
      public Matrix4x4[] Matrices = new Matrix4x4[64];
      public int Count;
    }

    private static readonly List<Falling> Falls = new List<Falling>();

    /// <summary>An item that left its belt. It falls under gravity until it is gone.</summary>
    private sealed class Falling {
      public string Kind;
      public DrawGroup[] Groups;
      public Matrix4x4[] Drawn;
      public Vector3 At, Velocity;
      public float Until;
    }

    private static bool _old;

    public static bool On { get; private set; } = true;

    internal static bool DrawSlats = true, DrawItems = true;
    /// <summary>True while the old and the new drawing are compared.</summary>
    internal static bool Comparing { get; private set; }

    // The properties a belt's look reads. Snow and ash damage are set by the game's own code.
    private static readonly int ColorId    = Shader.PropertyToID("_Color");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly int SnowId = Shader.PropertyToID("_SnowLevel");
    private static readonly int AshId  = Shader.PropertyToID("_TakingAshlandsDamage");
    private static readonly int[] Colors = { ColorId, EmissionId };
    private static readonly int[] Floats = { SnowId, AshId };

    public static void Patch(Harmony harmony) {
      // These functions are where a build's look is set, so the slats are told to look again when
      // any of them run.
      var tell = new HarmonyMethod(typeof(CheapDraw), nameof(LookChanged));
      foreach (var method in new[] { "Highlight", "ResetHighlight", "SetAshlandsMaterialValue", "UpdateSnowVisual" }) {
        var info = AccessTools.Method(typeof(WearNTear), method);
        if (info != null) harmony.Patch(info, postfix: tell);
        else Jotunn.Logger.LogWarning($"WearNTear.{method} not found: the slats may not show the hammer's colours, snow or burn.");
      }
      Camera.onPreCull += DrawFor;
    }

    public static void Set(bool on) {
      if (On == on) return;
      On = on;
      _old = false;
      ShowSlatObjects(!on);
      if (on) StandIns.GiveAll();
      else ItemLook.ShowLights(Vector3.zero, true);
      // NaN forces every belt to be laid again on its next draw.
      foreach (var s in All) { s.Laid = float.NaN; }
    }

    /// <summary>Turns comparing on or off; when it ends, the new drawing is shown again.</summary>
    public static void Compare(bool on) {
      Comparing = on;
      if (on) return;
      ShowOld(false);
      StandIns.GiveAll();
    }

    public static void ShowOld(bool old) {
      _old = old;
      ShowSlatObjects(old || !On);
      StandIns.Show(old || !On);
    }

    private static void ShowSlatObjects(bool shown) {
      foreach (var s in All) {
        foreach (var r in s.Renderers) if (r) r.enabled = shown;
      }
    }

    // A spot is kept while either thing on it is wanted, and forgotten when neither is.

    internal static void Add(BeltAnimator belt) {
      if (belt.Slats == null || belt.Slats.Length == 0 || !belt.Slats[0]) return;
      var s = SpotOf(belt.gameObject, belt.transform.position);
      s.Belt = belt;
      s.Advanced = Time.time;
      TakeSlats(s);
    }

    internal static void Remove(BeltAnimator belt) {
      if (!Spots.TryGetValue(belt.gameObject, out var s) || s.Belt != belt) return;
      s.Belt = null;
      Drop(s);
    }

    internal static void Add(BeltPaths paths) {
      var s = SpotOf(paths.gameObject, paths.Middle);
      s.Paths = paths;
    }

    internal static void Remove(BeltPaths paths) {
      if (!Spots.TryGetValue(paths.gameObject, out var s) || s.Paths != paths) return;
      s.Paths = null;
      Drop(s);
    }

    private static Spot SpotOf(GameObject go, Vector3 center) {
      if (Spots.TryGetValue(go, out var s)) return s;
      s = new Spot {
        Go = go, Center = center,
        Min = center - Vector3.one * Reach,
        Max = center + Vector3.one * Reach,
      };
      // The x cell goes in the high 32 bits and the z cell is cast to uint so a negative z does
      // not sign-extend over them. For example, a centre at (20, y, -5) gives cells 1 and -1 and
      // the key 0x00000001_FFFFFFFF.
      long k = ((long)Mathf.FloorToInt(center.x / CellSize) << 32)
             | (uint)Mathf.FloorToInt(center.z / CellSize);
      if (!Cells.TryGetValue(k, out var cell)) Cells[k] = cell = new Cell();
      cell.Spots.Add(s);
      cell.Min = Vector3.Min(cell.Min, s.Min);
      cell.Max = Vector3.Max(cell.Max, s.Max);
      cell.Stale = true;
      s.Cell = cell;
      Spots[go] = s;
      All.Add(s);
      return s;
    }

    private static void Drop(Spot s) {
      // The spot stays while its belt or its paths remain.
      if (s.Belt || s.Paths) return;
      Spots.Remove(s.Go);
      All.Remove(s);
      s.Cell.Spots.Remove(s);
      s.Cell.Stale = true;
      if (s.Cell.Spots.Count > 0) return;
      // A cell does not know its key, so it is looked up by value. This happens only when a cell
      // empties.
      foreach (var kv in Cells) if (kv.Value == s.Cell) {
        Cells.Remove(kv.Key);
        break;
      }
    }

    private static void TakeSlats(Spot s) {
      var belt = s.Belt;
      var root = belt.Slats[0].parent;
      var toWorld = root.localToWorldMatrix;
      s.C0 = toWorld.GetColumn(0); s.C1 = toWorld.GetColumn(1); s.C2 = toWorld.GetColumn(2); s.C3 = toWorld.GetColumn(3);
      Parts(belt.Slats[0], out s.SlatRel, out s.SlatGroups, s);
      s.SlatScale = new bool[s.SlatRel.Length];
      // Found once per belt, so Lay can take the shortcut without testing each frame.
      for (int i = 0; i < s.SlatRel.Length; i++) s.SlatScale[i] = IsScale(s.SlatRel[i]);
      for (int i = 1; i < belt.Slats.Length; i++) {
        s.Renderers.AddRange(belt.Slats[i].GetComponentsInChildren<MeshRenderer>(true));
      }
      if (belt.Marks != null && belt.Marks.Length != 0) {
        Parts(belt.Marks[0], out s.MarkRel, out s.MarkGroups, s);
        for (int i = 1; i < belt.Marks.Length; i++) {
          s.Renderers.AddRange(belt.Marks[i].GetComponentsInChildren<MeshRenderer>(true));
        }
      }
      // The builds are drawn alike, so the first one stands for the rest. Its look is read on a
      // later draw: the game may not have given them their colours yet.
      s.LookFrom = s.Renderers.Count > 0 ? s.Renderers[0] : null;
      s.LookChanged = true;
      // Setting this one frame back lets the first draw that sees the spot read its look.
      s.LookSince = Time.frameCount - 1;
      // Only hide the old renderers while the new drawing is what is shown.
      if (On && !_old) foreach (var r in s.Renderers) r.enabled = false;
      const float radius = BeltPiece.PathRadius, distance = BeltPiece.RollerY;
      // The top end is lifted by distance + radius along the up column; the bottom end is flipped
      // and sits at distance - radius. These numbers must match the ones in Lay.
      var topEnd    = new Matrix4x4(s.C0, s.C1, s.C2, s.C1 * (distance + radius) + s.C3);
      var bottomEnd = new Matrix4x4(s.C0, -s.C1, -s.C2, s.C1 * (distance - radius) + s.C3);
      s.SlatTop    = Times(topEnd,    s.SlatRel);
      s.SlatBottom = Times(bottomEnd, s.SlatRel);
      if (s.MarkRel != null) {
        s.MarkTop    = Times(topEnd,    s.MarkRel);
        s.MarkBottom = Times(bottomEnd, s.MarkRel);
      }
      s.SlatWorld = new Matrix4x4[s.SlatRel.Length][];
      for (int g = 0; g < s.SlatWorld.Length; g++) s.SlatWorld[g] = new Matrix4x4[belt.Slats.Length];
    }

    private static Matrix4x4[] Times(Matrix4x4 m, Matrix4x4[] rel) {
      var result = new Matrix4x4[rel.Length];
      for (int i = 0; i < rel.Length; i++) result[i] = m * rel[i];
      return result;
    }

    private static void Parts(Transform root, out Matrix4x4[] rel, out DrawGroup[] groups, Spot s) {
      // This maps world space into the slat root's own frame, without its scale. Each part's pose
      // then becomes relative to the root and can be laid under the root's parent columns.
      var local = Matrix4x4.TRS(root.localPosition, root.localRotation, Vector3.one).inverse * root.parent.worldToLocalMatrix;
      var rels = new List<Matrix4x4>();
      var grps = new List<DrawGroup>();
      foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true)) {
        var mf = mr.GetComponent<MeshFilter>();
        if (!mf || !mf.sharedMesh) continue;
        var mats = mr.sharedMaterials;
        for (int sub = 0; sub < mats.Length && sub < mf.sharedMesh.subMeshCount; sub++) {
          if (!mats[sub]) continue;
          // One pose and one group per submesh, so the rel and group arrays stay the same length
          // and index alike.
          rels.Add(local * mr.localToWorldMatrix);
          grps.Add(DrawGroup.Of(mf.sharedMesh, sub, mats[sub], mr.gameObject.layer, mr.shadowCastingMode, mr.receiveShadows, null));
        }
        // The first slat's renderers are hidden too, since its parts are drawn from the groups.
        s.Renderers.Add(mr);
      }
      rel = rels.ToArray();
      groups = grps.ToArray();
    }

    /// <summary>True when the matrix has nothing off its diagonal and no offset, so its scale can be applied to the angle columns as is.</summary>
    private static bool IsScale(in Matrix4x4 m) =>
      m.m01 == 0 && m.m02 == 0 && m.m03 == 0 && m.m10 == 0 && m.m12 == 0 && m.m13 == 0 &&
      m.m20 == 0 && m.m21 == 0 && m.m23 == 0;

    /// <summary>
    /// Takes what was last drawn of an item and lets it fall away from where it was. The fall is
    /// gone again after a little while.
    /// </summary>
    internal static void Fall(RidingItem item, Vector3 velocity) {
      if (!On || item.Drawn == null || item.Groups == null) return;
      Falls.Add(new Falling {
        Kind = item.Kind.Name, Groups = item.Groups, Drawn = (Matrix4x4[])item.Drawn.Clone(),
        At = item.DrawnAt, Velocity = velocity, Until = Time.time + 0.4f,
      });
    }

    private static void MoveFalls() {
      float dt = Time.deltaTime;
      for (int i = Falls.Count - 1; i >= 0; i--) {
        var f = Falls[i];
        // The list is walked backwards so RemoveAt does not skip an entry.
        if (Time.time >= f.Until) { Falls.RemoveAt(i); continue; }
        f.Velocity += Physics.gravity * dt;
        var step = f.Velocity * dt;
        f.At += step;
        for (int k = 0; k < f.Drawn.Length; k++) {
          // Only the offsets move; the parts keep their turn while falling.
          f.Drawn[k].m03 += step.x; f.Drawn[k].m13 += step.y; f.Drawn[k].m23 += step.z;
        }
      }
    }

    /// <summary>Moves the belts and records what is ready to draw.</summary>
    internal static void Tick() {
      Camera play = Utils.GetMainCamera();
      // Without this drawing the belts animate themselves, as they always did.
      if (!On) { BeltAnimator.AnimateAll(true); return; }
      float now = Time.time;
      if (Falls.Count > 0) MoveFalls();
      if (BeltAnimator.Everywhere) {
        long begun = System.Diagnostics.Stopwatch.GetTimestamp();
        int every = BeltLook.ChevronEvery?.Value ?? 4;
        // A belt is moved once per tick whether anything will be drawn this frame or not.
        for (int i = 0; i < All.Count; i++) {
          var s = All[i];
          if (!s.Belt) continue;
          Move(s, now);
          if (s.Laid != s.Belt.Travel || s.Every != every) Lay(s, every);
        }
        long belts = System.Diagnostics.Stopwatch.GetTimestamp();
        // How far this frame is past the last physics step.
        float ahead = Mathf.Clamp(now - Time.fixedTime, 0f, Time.fixedDeltaTime);
        foreach (var s in All) {
          if (s.Paths) foreach (var path in s.Paths.Paths) {
            foreach (var it in path.Items) Show(it, ItemLook.Of(it.Kind), ahead, 0f);
          }
        }
        long items = System.Diagnostics.Stopwatch.GetTimestamp();
        BeltTicks += belts - begun;
        ItemTicks += items - belts;
      }
      // While comparing, the old slats are animated as well.
      if (Comparing) BeltAnimator.AnimateAll(false);
      ItemLook.ShowLights(play ? play.transform.position : Vector3.zero, !play);
    }

    private static void Move(Spot s, float now) {
      s.Belt.Advance(now - s.Advanced);
      s.Advanced = now;
    }

    public static int LastPieces, LastItems, LastCalls, LastCopies, Draws;
    /// <summary>
    /// Stopwatch ticks spent moving the belts, moving the items, and submitting the draws.
    /// </summary>
    public static long BeltTicks, ItemTicks, CallTicks;

    public static void DrawFor(Camera cam) {
      if (!On || _old || !cam || All.Count == 0) return;
      // Only game and reflection cameras draw the belts.
      switch (cam.cameraType) {
        case CameraType.Game:
        case CameraType.Reflection: {
        Draws++;
        long begun = System.Diagnostics.Stopwatch.GetTimestamp();
        long itemTime = 0;
        float now = Time.time;
        View(cam, out var eye, out float pixel, out float lod);
        bool everywhere = BeltAnimator.Everywhere;
        int every = BeltLook.ChevronEvery?.Value ?? 4;
        float ahead = Mathf.Clamp(now - Time.fixedTime, 0f, Time.fixedDeltaTime);
        int frame = Time.frameCount;
        int sights = 0, inFlight = 0;
        foreach (var cell in Cells.Values) {
          if (!Sees(cell.Min, cell.Max)) continue;
          foreach (var s in cell.Spots) {
            if (!Sees(s.Center)) continue;
            sights++;
            float range = Vector3.Distance(eye, s.Center);
            // When belts are drawn everywhere, pitch is zero, so any movement at all relays the
            // poses.
            float pitch = everywhere ? 0f : range * pixel;
            if (s.Belt && DrawSlats) {
              Move(s, now);
              if (s.LookChanged && frame > s.LookSince) ReadLook(s);
              // A spot's poses are laid again when the slats moved more than a pixel's worth or the
              // marker spacing changed.
              float moved = Mathf.Abs(s.Belt.Travel - s.Laid);
              // The distance is taken the short way round the loop, so a wrap from near LoopLength
              // back to 0 counts as a small move.
              moved = Mathf.Min(moved, s.Belt.LoopLength - moved);
              // The && binds first: a small move only relays a spot that is within 80 units or
              // when drawing everywhere. A first lay or a new marker spacing always relays.
              if (float.IsNaN(s.Laid) || s.Every != every || moved > pitch && (everywhere || range <= BeltAnimator.Far)) Lay(s, every);
              if (s.HasLook) {
                for (int g = 0; g < s.SlatOwn.Length; g++) s.SlatOwn[g].Add(s.SlatWorld[g], s.SlatWorld[g].Length, s.Min, s.Max);
                if (s.MarkWorld != null) for (int g = 0; g < s.MarkOwn.Length; g++)
                  s.MarkOwn[g].Add(s.MarkWorld[g], s.Marks, s.Min, s.Max);
              } else if (s.Dirty && s.InSlabs && !cell.Stale) {
                CopyIn(s.SlatIn, s.SlatAt, s.SlatWorld, s.Belt.Slats.Length);
                CopyIn(s.MarkIn, s.MarkAt, s.MarkWorld, s.Marks);
                s.Dirty = false;
              }
            }
            if (s.Paths && DrawItems) {
              long clock = System.Diagnostics.Stopwatch.GetTimestamp();
              foreach (var path in s.Paths.Paths) {
                foreach (var it in path.Items) {
                  var look = it.Kind.Look ?? ItemLook.Of(it.Kind);
                  if (look.CullOver > 0 && !everywhere) {
                    // The cull distance grows with the item's scale and the detail factor. An
                    // orthographic camera gets an infinite factor and never culls.
                    float limit = look.CullOver * it.Scale * lod;
                    // An item not yet posed is judged by the spot's centre.
                    Vector3 off = (it.ShownFrame >= 0 ? it.ShownAt : s.Center) - eye;
                    if (off.sqrMagnitude > limit * limit) continue;
                  }
                  Show(it, look, ahead, pitch);
                  if (it.Drawn != null) {
                    // The groups are looked up once and kept on the item.
                    var groups = it.Groups ?? (it.Groups = look.GroupsFor(it.Item));
                    for (int g = 0; g < groups.Length; g++) groups[g].Add(it.Drawn[g], s.Min, s.Max);
                    look.Glint(it, now);
                    inFlight++;
                  }
                }
              }
              itemTime += System.Diagnostics.Stopwatch.GetTimestamp() - clock;
            }
          }
          // The arrangement is rebuilt only when the cell changed.
          if (DrawSlats) {
            if (cell.Stale) Pack(cell);
            // Only slabs that hold something are queued. The queue is emptied after drawing.
            foreach (var slab in cell.Slabs) if (slab.Count > 0) Shown.Add(slab);
          }
        }
        if (DrawItems) foreach (var f in Falls) {
          if (!Sees(f.At)) continue;
          var half = Vector3.one * Reach;
          for (int g = 0; g < f.Groups.Length; g++)
            f.Groups[g].Add(f.Drawn[g], f.At - half, f.At + half);
        }
        // How long the slats and the items took, and what the last frame came to.
        long saw = System.Diagnostics.Stopwatch.GetTimestamp();
        // Without a graphics device nothing is submitted, but the counts are still kept.
        bool hasDevice = SystemInfo.graphicsDeviceType != Rendering.GraphicsDeviceType.Null;
        int calls = 0, baked = 0;
        foreach (var slab in Shown) {
          if (hasDevice) calls += slab.Group.Draw(cam, slab.Matrices, slab.Count, slab.Cell.Min, slab.Cell.Max);
          baked += slab.Count;
        }
        Shown.Clear();
        LastCalls = calls + DrawGroup.Submit(cam, hasDevice, out LastCopies);
        LastCopies += baked;
        LastPieces = sights;
        LastItems = inFlight;
        long done = System.Diagnostics.Stopwatch.GetTimestamp();
        // Item time is measured inside the spot loop and taken out of the belt time here.
        BeltTicks += saw - begun - itemTime;
        ItemTicks += itemTime;
        CallTicks += done - saw; return; }
        default: return;
      }
    }

    // The camera's planes, split up so the tests below read plain floats.
    private static readonly float[] Nx = new float[6], Ny = new float[6], Nz = new float[6], Nd = new float[6];
    // How far outside a plane a point may sit and still count, shadows included.
    private static readonly float[] Slack = new float[6];
    private static readonly Plane[] Planes = new Plane[6];
    private const float CellSize = 16f;
    private const float Reach = 4f;      // a placeable's furthest piece centre from its middle
    private const float ShadowReach = 8f;

    /// <summary>Reads the camera's planes, where it is, the size of a pixel at unit distance and the detail factor.</summary>
    private static void View(Camera cam, out Vector3 eye, out float pixel, out float lod) {
      eye = cam.transform.position;
      GeometryUtility.CalculateFrustumPlanes(cam, Planes);
      var pulled = Vector3.zero;
      var sun = EnvMan.instance ? EnvMan.instance.m_dirLight : null;
      if (sun && sun.shadows != LightShadows.None) {
        // A shadow may reach into view from this far along the light.
        pulled = sun.transform.forward * ShadowReach;
      }
      for (int i = 0; i < 6; i++) {
        var n = Planes[i].normal;
        Nx[i] = n.x; Ny[i] = n.y; Nz[i] = n.z; Nd[i] = Planes[i].distance;
        // Only planes that face along the light get the extra shadow reach. A dot product below
        // zero adds nothing.
        Slack[i] = Reach + Mathf.Max(0f, Vector3.Dot(n, pulled));
      }
      // height is the frustum's vertical size at unit distance.
      float height = cam.orthographic ? 2f * cam.orthographicSize
                                       : 2f * Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f);
      // Max(1, ...) avoids dividing by zero when the camera has no pixel height yet.
      pixel = height / Mathf.Max(1, cam.pixelHeight);
      lod = cam.orthographic ? float.PositiveInfinity : QualitySettings.lodBias / height;
    }

    private static bool Sees(Vector3 at) {
      for (int i = 0; i < 6; i++) {
        // A spot's centre may sit up to Reach outside a plane, or further toward the light, and
        // still have a piece or shadow in view.
        if (Nx[i] * at.x + Ny[i] * at.y + Nz[i] * at.z + Nd[i] < -Slack[i]) return false;
      }
      return true;
    }

    private static bool Sees(Vector3 min, Vector3 max) {
      for (int i = 0; i < 6; i++) {
        float x = Nx[i] >= 0 ? max.x : min.x, y = Ny[i] >= 0 ? max.y : min.y, z = Nz[i] >= 0 ? max.z : min.z;
        // The test uses the box corner furthest along the plane's normal. The cell bounds are
        // already widened by Reach per spot, so only the shadow part of the slack is left to allow
        // here.
        if (Nx[i] * x + Ny[i] * y + Nz[i] * z + Nd[i] < Reach - Slack[i]) return false;
      }
      return true;
    }

    // Poses an item for this frame and lays its matrices once it has a pose.
    private static void Show(RidingItem item, ItemLook look, float ahead, float still) {
      ItemLook.Pose(item, ahead, still);
      if (item.ShownFrame >= 0) look.Lay(item);
    }

    private static void Lay(Spot s, int every) {
      var belt = s.Belt;
      int count = belt.Slats.Length;
      bool marked = s.MarkRel != null && every > 0;
      if (s.MarkRel != null && every != s.Every) {
        // This is a ceiling division, so slat 0 always carries a marker. For example, 10 slats
        // with every 4 give 3 markers, on slats 0, 4 and 8.
        s.Marks = marked ? (count + every - 1) / every : 0;
        s.MarkWorld = new Matrix4x4[s.MarkRel.Length][];
        for (int g = 0; g < s.MarkRel.Length; g++) s.MarkWorld[g] = new Matrix4x4[s.Marks];
      }
      float loop = belt.LoopLength, spacing = loop / count, travel = belt.Travel, span = belt.Span;
      float half = span / 2, radius = BeltPiece.PathRadius, distance = BeltPiece.RollerY, turn = Mathf.PI * radius;
      var c0 = s.C0; var c1 = s.C1; var c2 = s.C2; var c3 = s.C3;
      var slats = s.SlatWorld;
      for (int i = 0; i < count; i++) {
        float at = travel + i * spacing;
        // One subtraction is enough while travel stays below the loop length, since i * spacing is
        // always below it.
        if (at >= loop) at -= loop;
        bool drawn = marked && i % every == 0;
        Matrix4x4[] slatRun = null, markRun = null;
        float along = 0, round = 0;
        // The loop runs as the top straight (span), the far wheel (pi * radius, about 0.534), the
        // bottom straight (span), then the near wheel.
        if (at < span) { slatRun = s.SlatTop; markRun = s.MarkTop; along = -half + at; }
        else if ((at -= span) < turn) round = at / radius;
        else if ((at -= turn) < span) { markRun = s.MarkBottom; slatRun = s.SlatBottom; along = half - at; }
        else round = Mathf.PI + (at - span) / radius;
        if (slatRun != null) {
          float ox = c2.x * along, oy = c2.y * along, oz = c2.z * along;
          for (int g = 0; g < slatRun.Length; g++) {
            ref var m = ref slats[g][i];
            m = slatRun[g];
            m.m03 += ox; m.m13 += oy; m.m23 += oz;
          }
          if (drawn) for (int g = 0; g < markRun.Length; g++) {
            ref var m = ref s.MarkWorld[g][i / every];
            m = markRun[g];
            m.m03 += ox; m.m13 += oy; m.m23 += oz;
          }
        } else {
          // Round the end wheels: the angle columns are turned by the slat's angle, without
          // Vector3 temporaries.
          float cos = Mathf.Cos(round), sin = Mathf.Sin(round);
          // At angle 0 this is 0.42 (distance + radius), the top's height; at pi it is 0.08, the
          // bottom's height. So the wheels meet both straights without a jump.
          float sx = distance + radius * cos, sz = (round < Mathf.PI ? half : -half) + radius * sin;
          var turnedY = c1 * cos + c2 * sin;
          var turnedZ = c2 * cos - c1 * sin;
          var origin = c1 * sx + c2 * sz + c3;
          var corner = new Matrix4x4(c0, turnedY, turnedZ, origin);
          for (int g = 0; g < s.SlatRel.Length; g++) {
            var m = s.SlatRel[g];
            // A pure-scale part can have its scale multiplied straight into the turned columns,
            // which saves a full matrix product per part.
            slats[g][i] = s.SlatScale[g]
              ? new Matrix4x4(c0 * m.m00, turnedY * m.m11, turnedZ * m.m22, origin)
              : corner * m;
          }
          if (drawn) for (int g = 0; g < s.MarkRel.Length; g++) s.MarkWorld[g][i / every] = corner * s.MarkRel[g];
        }
      }
      if (!marked) s.Marks = 0;
      // A first lay or a new marker spacing changes how many matrices the spot puts into the
      // slabs, so the cell must be repacked.
      if (float.IsNaN(s.Laid) || s.Every != every) s.Cell.Stale = true;
      s.Laid = travel;
      s.Every = every;
      // The new poses still have to reach the slabs. This happens in DrawFor or in Pack.
      s.Dirty = true;
      belt.Turn(belt.Spin);
    }

    /// <summary>
    /// Rebuilds the cell's arrangement: every laid belt without a look of its own gets its places
    /// in the cell's slabs, and its poses are copied in.
    /// </summary>
    private static void Pack(Cell cell) {
      cell.Stale = false;
      // The slabs are kept and their arrays reused; only their counts are emptied before the
      // places are handed out again.
      foreach (var slab in cell.Slabs) slab.Count = 0;
      foreach (var s in cell.Spots) {
        s.InSlabs = s.Belt && !s.HasLook && !float.IsNaN(s.Laid);
        if (!s.InSlabs) continue;
        Place(cell, s.SlatGroups, s.Belt.Slats.Length, ref s.SlatIn, ref s.SlatAt);
        Place(cell, s.MarkGroups, s.MarkWorld != null ? s.Marks : 0, ref s.MarkIn, ref s.MarkAt);
        CopyIn(s.SlatIn, s.SlatAt, s.SlatWorld, s.Belt.Slats.Length);
        CopyIn(s.MarkIn, s.MarkAt, s.MarkWorld, s.Marks);
        s.Dirty = false;
      }
    }

    private static void Place(Cell cell, DrawGroup[] groups, int count, ref Slab[] into, ref int[] at) {
      // Clearing this makes CopyIn skip a group set that has nothing placed.
      if (groups == null || count <= 0) { into = null; return; }
      // The spot's arrays are reused when their size still fits.
      if (into == null || into.Length != groups.Length) { into = new Slab[groups.Length]; at = new int[groups.Length]; }
      for (int i = 0; i < groups.Length; i++) {
        Slab slab = null;
        foreach (var s in cell.Slabs) if (s.Group == groups[i]) { slab = s; break; }
        if (slab == null) cell.Slabs.Add(slab = new Slab { Group = groups[i], Cell = cell });
        // The array grows to twice its size, or to the exact need if that is larger. For example,
        // with 64 slots and 100 needed it becomes 100; with 50 used and 40 more needed it becomes
        // 128.
        if (slab.Count + count > slab.Matrices.Length) Array.Resize(ref slab.Matrices, Mathf.Max(slab.Count + count, slab.Matrices.Length * 2));
        into[i] = slab; at[i] = slab.Count;
        slab.Count += count;
      }
    }

    private static void CopyIn(Slab[] into, int[] at, Matrix4x4[][] world, int count) {
      if (into == null) return;
      for (int g = 0; g < into.Length; g++) Array.Copy(world[g], 0, into[g].Matrices, at[g], count);
    }

    /// <summary>
    /// Runs after WearNTear's highlight, burn and snow setters: the slats are asked to look again
    /// from the next frame on.
    /// </summary>
    private static void LookChanged(WearNTear __instance) {
      // A second call before the read keeps the earlier frame.
      if (!__instance || !Spots.TryGetValue(__instance.gameObject, out var s) || s.LookChanged) return;
      s.LookChanged = true;
      // Marking the current frame makes the read wait until a later frame, after the rest of the
      // setter's changes have landed.
      s.LookSince = Time.frameCount;
    }

    /// <summary>
    /// Records what the spot is drawn like. A spot whose renderer carries its own colours, snow or
    /// burn is drawn with copies of its groups that use them; otherwise it is drawn with the cell.
    /// </summary>
    private static void ReadLook(Spot s) {
      s.LookChanged = false;
      // If there is no renderer to read from, the spot keeps its previous look.
      if (!s.LookFrom) return;
      s.LookFrom.GetPropertyBlock(Read);
      bool own = false;
      if (!Read.isEmpty) {
        if (s.Look == null) s.Look = new MaterialPropertyBlock();
        s.Look.Clear();
        foreach (int id in Colors) if (Read.HasColor(id)) { s.Look.SetColor(id, Read.GetColor(id)); own = true; }
        foreach (int id in Floats) if (Read.HasFloat(id)) { s.Look.SetFloat(id, Read.GetFloat(id)); own = true; }
      }
      // A spot that gains or loses its own look moves out of or into the cell's slabs, so the cell
      // must be packed again.
      if (s.HasLook != own) s.Cell.Stale = true;
      s.HasLook = own;
      // Copies of the groups are made once and keep using s.Look, which is refilled in place on
      // later reads.
      if (!own || s.SlatOwn != null) return;
      s.SlatOwn = Array.ConvertAll(s.SlatGroups, g => DrawGroup.Own(g, s.Look));
      if (s.MarkGroups != null) s.MarkOwn = Array.ConvertAll(s.MarkGroups, g => DrawGroup.Own(g, s.Look));
    }

    /// <summary>What is falling right now: kind, and where it is.</summary>
    public static IEnumerable<(string kind, Vector3 at)> Fallings() {
      foreach (var f in Falls) yield return (f.Kind, f.At);
    }

    /// <summary>
    /// The pose a slat or its marker is drawn with, for debugging. Zero when the spot is not a
    /// laid belt or the slat carries no marker.
    /// </summary>
    public static Matrix4x4 SlatPose(BeltAnimator belt, int slat, bool mark) {
      if (!belt || !Spots.TryGetValue(belt.gameObject, out var s) || s.Belt != belt || float.IsNaN(s.Laid)) return Matrix4x4.zero;
      // Dividing out the first part's relative pose gives the pose of the slat root itself.
      if (!mark) return s.SlatWorld[0][slat] * s.SlatRel[0].inverse;
      // Only every Every-th slat has a marker, at index slat / Every.
      if (s.MarkWorld == null || s.Every <= 0 || slat % s.Every != 0) return Matrix4x4.zero;
      return s.MarkWorld[0][slat / s.Every] * s.MarkRel[0].inverse;
    }
  }
}
