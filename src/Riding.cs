using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ConveyorBelts;

/// <summary>What rides the belts, and counts about it.</summary>
public static class Riding
{
    /// <summary>Called when something comes onto or off a belt.</summary>
    public static Action<ItemDrop, int> CameOn;
    public static Action<int, ItemDrop> WentOff;

    /// <summary>Called when two riding items join into one.</summary>
    public static Action<int, int> Merged;

    /// <summary>The current riding items.</summary>
    public static IEnumerable<RidingItem> All => Runs.Items;
    public static int Count => Runs.Count;
    public static RidingItem Find(int id) => Runs.Find(id);
    public static int IdOf(ZDOID real) => Runs.IdOf(real);

    public static int EventsSent => Sync.Sent;
    public static int EventsHeard => Sync.Heard;
    public static int CopiesRead => Sync.Copies;

    /// <summary>The belt speeds in use, each with how many pieces run at it.</summary>
    public static string Speeds
    {
        get
        {
            SortedDictionary<float, int> counts = new();
            foreach (BeltPaths piece in Runs.AllPieces)
            {
                if (!piece) continue;
                // Speeds are rounded to hundredths before they are counted, so that float noise
                // does not split one speed into many entries. For example, 1.004 and 0.996 both
                // count as 1.00.
                float speed = Mathf.Round(piece.Speed * 100f) / 100f;
                counts[speed] = counts.TryGetValue(speed, out int count) ? count + 1 : 1;
            }
            return string.Join(", ", counts.Select(p => $"{p.Key:0.00} m/s x{p.Value}"));
        }
    }

    public static string CopyWork =>
        $"copies added {Runs.CopyAdded}, moved over 0.3 m {Runs.CopyMoved}, came over 5 s late {Runs.CopyOld}; " +
        $"dropped at an open end with no off {Runs.EndDropped}; stale events or records {Runs.Stale}; merges {Runs.Merges}";

    public static bool Landing
    {
        get => Runs.Landing;
        set => Runs.Landing = value;
    }

    public static void SaveAll() => Runs.SaveAll();

    public static void Delete(int id)
    {
        RidingItem item = Runs.Find(id);
        if (item != null)
            Runs.Delete(item, true);
    }

    public static int RunCount => Runs.AllRuns.Count;

    /// <summary>Every run with a path starting within reach of a point, described.</summary>
    public static IEnumerable<string> RunsNear(Vector3 at, float reach)
    {
        foreach (Run run in Runs.AllRuns)
        {
            // Only the start of each path (Point(0f)) is tested against the reach, so a run that
            // passes near the point without any path starting there is not listed. Comparing
            // squared distances avoids a square root.
            if (run.Paths.Exists(p => (p.Point(0f) - at).sqrMagnitude < reach * reach))
                yield return "[" + string.Join(" > ", run.Paths.ConvertAll(p => $"{Utils.GetPrefabName(p.Piece.gameObject)}#{p.Index}")) + "] " + Describe(run);
        }
    }

    /// <summary>
    /// An item that is on no path, or on a path with no run, is described as "no run" rather than
    /// throwing.
    /// </summary>
    public static string RunOf(RidingItem item) => Describe(item?.Path?.Run);

    private static string Describe(Run run)
    {
        if (run == null) return "no run";
        // A looped run has no end, so it is not described by its Kind. Wall adds how far along the
        // wall sits, and Join adds whether it meets the side or the start of its target.
        return $"{run.Paths.Count} paths, {run.Total:0.00} m, " + (run.Loop ? "a loop"
            : $"ends at {run.Kind}" + (run.Kind == End.Wall ? $" {run.Wall:0.00} m on" : run.Kind == End.Join ? $" {(run.Join.Side ? "the side of" : "the start of")} {run.Join.To}" : ""));
    }
}

/// <summary>One thing riding a belt.</summary>
public sealed class RidingItem
{
    public int Id { get; internal set; }
    public ItemDrop.ItemData Item { get; internal set; }

    internal Path Path;
    internal float Place;
    internal long Stamp;
    internal int Step;
    internal float Speed;
    internal RidingItem WaitsOn;

    // Where the copy came from.
    internal ZDOID From = ZDOID.None;

    // How it lies relative to the belt, the scale it is drawn at, and how far it
    // reaches forward and up from its middle.
    internal Quaternion Pose = Quaternion.identity;
    internal float Scale = 1f;
    internal float Half;
    internal float Rest;
    internal ZDOID Source = ZDOID.None;

    internal ItemKind Kind;
    internal float EndSince = -1f;
    public string Prefab => Kind.Name;

    public int Stack => Item.m_stack;
    public int Quality => Item.m_quality;

    /// <summary>The piece it is on.</summary>
    public ZNetView Piece => Path?.Piece.View;

    /// <summary>Where it is, 0 at the start of its piece and 1 at the end.</summary>
    public float PlaceOnPiece => Place;

    /// <summary>Which path of the piece it is on, -1 when it is on none.</summary>
    public int PathIndex => Path?.Index ?? -1;

    /// <summary>The speed it moved at last.</summary>
    public float LastSpeed => Speed;

    /// <summary>The id of the riding item it waits on, 0 when there is none.</summary>
    public int WaitsOnId => WaitsOn?.Id ?? 0;

    /// <summary>How far it reaches along its path from its middle.</summary>
    public float HalfLength => Half;

    /// <summary>"moves", "stands", "held" or "waits".</summary>
    public string State => Speed > .001f ? "moves"
        : Path == null || Path.Belt.Speed <= 0f ? "stands"
        : Held ? "held"
        : "waits";

    internal bool AtJoin;
    // The arch that is holding it or let it go, and when.
    internal Arch HeldBy, LeftBy;
    internal float HeldAt;
    internal long EnteredAt;

    /// <summary>Whether the arch holding it is standing.</summary>
    public bool Held => HeldBy != null && HeldBy.Stands;

    /// <summary>Where its middle is on its path.</summary>
    public Vector3 RideMiddle => Path.Point(Place) + Path.Up * Rest;

    /// <summary>How it is turned on its path.</summary>
    public Quaternion RideTurn => Quaternion.LookRotation(Path.Tangent(Place), Path.Up) * Pose;

    /// <summary>
    /// -1 and -10 mark an item that has never been shown. ShownNow needs ShownFrame to be this
    /// frame or the last one, so -10 always reads as not shown.
    /// </summary>
    internal float ShownPlace = -1f, ShownShrink = 1f;
    internal int ShownFrame = -10;

    internal Vector3 Offset = Vector3.zero, Size = Vector3.one;
    internal float EaseSpeed;

    internal Vector3 Hub;

    // What was drawn for them last.
    internal Matrix4x4[] Drawn;
    internal Vector3 DrawnAt;
    internal Quaternion DrawnTurn;
    internal float DrawnShrink = 1f;
    internal DrawGroup[] Groups;

    internal float NextGlint = -1f;
    internal GameObject Lit;
    internal GameObject StandIn;

    /// <summary>
    /// If the item was shown this frame or the last, Middle, Position and Rotation use the shown
    /// transform. Otherwise they are worked out again from its place on the path.
    /// </summary>
    private bool ShownNow => ShownFrame >= Time.frameCount - 1;

    /// <summary>The middle of the item in the world.</summary>
    public Vector3 Middle => ShownNow ? ShownAt + ShownTurn * (Kind.Center * Scale) : RideMiddle + ItemLook.Left(this);

    /// <summary>Where the item is in the world.</summary>
    public Vector3 Position => ShownNow ? ShownAt : Middle - Rotation * (Kind.Center * Scale);

    /// <summary>How the item is turned in the world.</summary>
    public Quaternion Rotation => ShownNow ? ShownTurn : ItemLook.Turn(this);

    internal void SetPose(Quaternion world)
    {
        // What turns it with the belt is the world rotation taken relative to the belt's surface.
        Quaternion along = Quaternion.Inverse(Quaternion.LookRotation(Path.Tangent(Place), Path.Up)) * world;
        // Kinds that turn are laid along the belt. Any other kind keeps the exact turn it had
        // relative to the belt.
        Pose = Kind.Turns ? Kind.LaidAlong(along) : along;
        // Half and Rest depend on Pose, so they have to be measured again after every pose change.
        Measure();
    }

    internal void Measure()
    {
        // How far the body reaches along the piece, and how far above its middle,
        // by the scale it is drawn at.
        Half = Kind.Reach(Pose, Vector3.forward) * Scale;
        Rest = Kind.Reach(Pose, Vector3.up) * Scale;
    }

    internal Quaternion ShownTurn;
    internal bool Turned;

    internal bool Settled;
    internal Path ShownPath;
    internal float ShownTime;
    internal Vector3 ShownAt;
}
