using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ConveyorBelts;

/// <summary>Runs of items laid end to end on connected stretches of belt, each <see cref="RidingItem"/> carried on one
/// <see cref="Path"/>.</summary>
internal static class Runs
{
    private static readonly List<BeltPaths> Pieces = new List<BeltPaths>();
    private static readonly Game _game = new Game();
    /// <summary>
    /// Static fields initialize in textual order, so _game must stay declared above Loop; otherwise
    /// the loop would be built with a null game.
    /// </summary>
    private static readonly BeltLoop Loop = new BeltLoop(_game);
    private static readonly Dictionary<int, RidingItem> ById = new Dictionary<int, RidingItem>();
    private static readonly Dictionary<long, List<BeltPaths>> Grid = new Dictionary<long, List<BeltPaths>>();
    private static readonly List<Vector3> Changed = new List<Vector3>();
    private static readonly HashSet<BeltPaths> Dirty = new HashSet<BeltPaths>();
    /// <summary>The pieces whose saved data lists each riding item's id.</summary>
    private static readonly Dictionary<int, List<BeltPaths>> SavedIn = new Dictionary<int, List<BeltPaths>>();
    internal static bool Landing = true;

    internal static IReadOnlyList<Run> AllRuns => Loop.All;
    internal static List<Wait> Waits => Loop.Waits;
    internal static IEnumerable<RidingItem> Items => ById.Values;
    internal static int Count => ById.Count;
    internal static RidingItem Find(int id) => ById.TryGetValue(id, out RidingItem item) ? item : null;
    internal static int IdOf(ZDOID source) => BySource.TryGetValue(source, out (int Id, long At) v) ? v.Id : 0;
    internal static IReadOnlyList<BeltPaths> AllPieces => Pieces;

    public static void Patch(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Destroy)),
            prefix: new HarmonyMethod(typeof(Runs), nameof(BeforeDestroy)));
        MethodInfo save = AccessTools.Method(typeof(ZNet), "SaveWorld");
        // The save hook is optional. Without it, belts are saved only by the paced and dirty saves
        // in Late.
        if (save != null)
        {
            harmony.Patch(save, prefix: new HarmonyMethod(typeof(Runs), nameof(SaveAll)));
        }
        else
        {
            Jotunn.Logger.LogWarning("ZNet.SaveWorld not found: a world save may hold riding items up to 10 s back.");
        }
        MethodInfo heard = AccessTools.Method(typeof(ZNet), "RPC_NetTime");
        if (heard != null)
        {
            harmony.Patch(heard, postfix: new HarmonyMethod(typeof(Runs), nameof(HeardTime)));
        }
        else
        {
            Jotunn.Logger.LogWarning("ZNet.RPC_NetTime not found: the belts' clock is ZNet's, which falls behind in a game that drops frames.");
        }
    }

    private static ZNet _clockOf;
    private static double _sent = -1;
    private static double _scaled;
    private static double _last;
    private static long _clock;

    /// <summary>The shared clock the stored timestamps and riding packets bear. On the server it is the game's. A
    /// client's game clock is its own frame time, so one that drops frames falls behind. A client keeps the server's
    /// time instead, anchored to when it was received and extrapolated since; the game's value is used until the
    /// first one is heard. It never runs backwards.</summary>
    internal static long Clock()
    {
        ZNet net = ZNet.instance;
        if (!net)
        {
            return 0;
        }
        Join(net);
        // After a server time is heard, a client takes that time plus the scaled real seconds
        // accrued since. For example, a server time of 100 s, 2 s already accrued and 0.5 s since
        // the last accrual at time scale 1 give 102.5 s, in ticks.
        long game = net.IsServer() || _sent < 0 ? net.GetTime().Ticks
            : (long)((_sent + _scaled + (Time.realtimeSinceStartupAsDouble - _last) * Time.timeScale) * TimeSpan.TicksPerSecond);
        // Keeps the clock from running backwards when a new server time arrives lower than the
        // value already extrapolated.
        _clock = Math.Max(_clock, game);
        return _clock;
    }

    /// <summary>Restart the session clock from the server's announcement of its own time.</summary>
    private static void HeardTime(ZNet __instance, double time)
    {
        Join(__instance);
        // Accrual restarts from zero at the moment the server time arrives; PassRealTime adds to
        // it from here.
        _sent = time;
        _scaled = 0;
        _last = Time.realtimeSinceStartupAsDouble;
    }

    /// <summary>The session clock accrues real seconds, scaled by the game's time scale, counted in step with the
    /// belts.</summary>
    internal static void PassRealTime()
    {
        double now = Time.realtimeSinceStartupAsDouble;
        // Real seconds are scaled by Time.timeScale, so a paused or slowed game also slows this
        // clock.
        _scaled += (now - _last) * Time.timeScale;
        _last = now;
    }

    /// <summary>Starts the clock over when the session has changed.</summary>
    private static void Join(ZNet net)
    {
        if (net == _clockOf)
        {
            return;
        }
        _clockOf = net;
        _sent = -1;
        // The stamp is reset with the clock, so stamps from a previous session cannot stay ahead
        // of the new one.
        _clock = _stamp = 0;
    }

    /// <summary>Forgets a belt that is being destroyed, running while its components still stand.</summary>
    private static void BeforeDestroy(GameObject go)
    {
        if (go && go.TryGetComponent(out BeltPaths piece))
        {
            piece.TakenDown();
        }
        if (go && go.TryGetComponent(out KitchenLink link))
        {
            link.TakenDown();
        }
        ChestPortal.HostGone(go);
    }

    /// <summary>Writes every belt owned here that has moved or changed, before the world is saved.</summary>
    public static void SaveAll()
    {
        foreach (BeltPaths piece in Pieces)
        {
            // Only pieces owned here are written, and only those whose items moved or that were
            // marked dirty.
            if (piece && piece.Owner && (piece.Moved || Dirty.Contains(piece)))
            {
                piece.Save();
            }
        }
        // Pieces not owned here are dropped from the set too; their owner saves them.
        Dirty.Clear();
    }

    public const float JoinReach = 0.1f;
    private const float StartNear = 0.3f;

    private static int _saveTurn;
    private static float _landAt;
    private const float LandEvery = 0.05f;
    private const float CheckEvery = 5;
    private const float SaveEvery = 30;
    private const float SoonAfter = 3;
    /// <summary>How far round a changed position the ends of belts are looked at again.</summary>
    private const float Around = 6;
    /// <summary>The grid's cell size.</summary>
    private const float Cell = 4;

    internal static long Now;
    internal static float Lost;
    private static float _goneSweep;

    /// <summary>The last stamp handed out, bumped in step with the clock, so that two things decided within one tick
    /// of it are still ordered.</summary>
    private static long _stamp;
    /// <summary>
    /// With the clock still at 100 and the last stamp at 100, the next stamp is 101. This keeps
    /// stamps strictly increasing within a session.
    /// </summary>
    internal static long Stamp() => _stamp = Math.Max(Clock(), _stamp + 1);

    internal static int CopyAdded;
    internal static int CopyMoved;
    /// <summary>Copies that arrived later than <see cref="LateMost"/> seconds.</summary>
    internal static int CopyOld;
    /// <summary>Items dropped at an end.</summary>
    internal static int EndDropped;
    /// <summary>Items turned away because their destruction is already known of.</summary>
    internal static int Stale;
    /// <summary>Items merged into another.</summary>
    internal static int Merges;

    private sealed class Game : ILoopGame
    {
        public bool Speaks(Path path) => Sync.Speaks(path.Piece);
        public void Look(Run run) => Runs.Look(run);
        public void Stacked(RidingItem item)
        {
            Dirty.Add(item.Path.Piece);
            Sync.SendStack(item.Path.Piece, item.Id, item.Item.m_stack);
        }
        public void Merged(RidingItem item, RidingItem into)
        {
            Riding.Merged?.Invoke(item.Id, into.Id);
            Merges++;
            Sync.SendOff(item.Path.Piece, item.Id);
            Remove(item);
            Riding.WentOff?.Invoke(item.Id, null);
        }
        public void Dropped(RidingItem item)
        {
            EndDropped++;
            Remove(item);
            Riding.WentOff?.Invoke(item.Id, null);
        }
        public void Fell(RidingItem item, Run run, Vector3 velocity)
        {
            // A powered bin takes the item: it is shown falling and then deleted. Otherwise a real
            // drop is made with the item's velocity.
            if (run.Bin && run.Bin.Powered)
            {
                StandIns.Fall(item, velocity);
                CheapDraw.Fall(item, velocity);
                Delete(item);
            }
            else
            {
                MakeReal(item, velocity, false);
            }
        }
        public void Crossed(RidingItem item, Path from) => Runs.Crossed(item, from.Piece);
        public void Ease(RidingItem item, Vector3 off) => Runs.Ease(item, off);
    }

    /// <summary>Touches a position the changed placement grid should include.</summary>
    internal static void Touch(Vector3 at) => Changed.Add(at);

    /// <summary>The grid cell a coordinate falls in. Floor, which truncation is not for a negative coordinate.</summary>
    private static int CellOf(float v) => Mathf.FloorToInt(v / Cell);
    /// <summary>
    /// x goes in the high 32 bits, and z is cast to uint so a negative z cannot sign-extend over x.
    /// For example, x = 1 and z = -1 give 0x00000001_FFFFFFFF.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) | (uint)z;

    /// <summary>Remembers where a belt's pieces are.</summary>
    internal static void Register(BeltPaths piece)
    {
        Pieces.Add(piece);
        Loop.Belts.Add(piece.Belt);
        CheapDraw.Add(piece);
        Bounds box = piece.ZoneBounds();
        for (int x = CellOf(box.min.x); x <= CellOf(box.max.x); x++)
        {
            for (int z = CellOf(box.min.z); z <= CellOf(box.max.z); z++)
            {
                if (!Grid.TryGetValue(Key(x, z), out List<BeltPaths> cell))
                {
                    Grid[Key(x, z)] = cell = new List<BeltPaths>();
                }
                cell.Add(piece);
            }
        }
        Changed.Add(piece.Middle);
    }

    internal static void Unregister(BeltPaths piece)
    {
        foreach (Path path in piece.Paths)
        {
            foreach (RidingItem item in path.Items)
            {
                Forget(item);
            }
            path.Items.Clear();
        }
        Unlist(piece);
        Pieces.Remove(piece);
        Loop.Belts.Remove(piece.Belt);
        CheapDraw.Remove(piece);
        Dirty.Remove(piece);
        Bounds box = piece.ZoneBounds();
        for (int x = CellOf(box.min.x); x <= CellOf(box.max.x); x++)
        {
            for (int z = CellOf(box.min.z); z <= CellOf(box.max.z); z++)
            {
                if (Grid.TryGetValue(Key(x, z), out List<BeltPaths> cell))
                {
                    cell.Remove(piece);
                    if (cell.Count == 0)
                    {
                        Grid.Remove(Key(x, z));
                    }
                }
            }
        }
        Changed.Add(piece.Middle);
    }

    private const float LateMost = 5;

    private const float EaseUnder = 2;
    private const float EaseTime = 0.5f;

    private static readonly List<BeltPaths> Found = new List<BeltPaths>();

    private static List<BeltPaths> Near(Vector3 at, float reach)
    {
        Found.Clear();
        for (int x = CellOf(at.x - reach); x <= CellOf(at.x + reach); x++)
        {
            for (int z = CellOf(at.z - reach); z <= CellOf(at.z + reach); z++)
            {
                if (!Grid.TryGetValue(Key(x, z), out List<BeltPaths> cell))
                {
                    continue;
                }
                foreach (BeltPaths piece in cell)
                {
                    // A piece spanning several cells appears in each of them, so it is added only
                    // once. Found is shared and is overwritten by the next call, so callers must
                    // use it before calling Near again.
                    if (piece && !Found.Contains(piece))
                    {
                        Found.Add(piece);
                    }
                }
            }
        }
        return Found;
    }

    /// <summary>Every item riding now whose middle is within reach, read from the grid rather than walking every
    /// belt's paths.</summary>
    internal static void ItemsNear(Vector3 at, float reach, List<RidingItem> into)
    {
        into.Clear();
        foreach (BeltPaths piece in Near(at, reach))
        {
            foreach (Path path in piece.Paths)
            {
                foreach (RidingItem item in path.Items)
                {
                    // Compares squared distances against reach squared to avoid a square root per
                    // item.
                    if ((item.RideMiddle - at).sqrMagnitude <= reach * reach)
                    {
                        into.Add(item);
                    }
                }
            }
        }
    }

    /// <summary>The path of another piece nearest this point, and how far along it, skipping a path whose end the
    /// point already lies past.</summary>
    internal static Path PathAt(Vector3 at, BeltPaths not, out float place, float over = 1.25f)
    {
        place = 0;
        Path best = null;
        float offBest = float.MaxValue;
        foreach (BeltPaths piece in Near(at, 0))
        {
            // A reach of 0 reads only the grid cell the point lies in.
            if (piece == not || !piece.InZone(at, 0, over))
            {
                continue;
            }
            foreach (Path path in piece.Paths)
            {
                float rode = path.Nearest(at, out float off);
                if (off >= offBest)
                {
                    continue;
                }
                // Skips a path whose end the point has gone past, meaning more than 0.02 ahead
                // along the end's tangent. This keeps an item just off an end from being placed on
                // that end.
                if (rode >= path.Length - 0.001f && Vector3.Dot(at - path.Point(path.Length), path.Tangent(path.Length)) > 0.02f)
                {
                    continue;
                }
                offBest = off;
                best = path;
                place = rode;
            }
        }
        return best;
    }

    /// <summary>Puts the ends together again after the pieces change, and marks where mergers stand over the belts.
    /// Reads the grid, and only round the positions that moved.</summary>
    private static void Build()
    {
        // Only the paths that could meet what moved need their ends looked at again.
        var possible = new HashSet<BeltPaths>();
        foreach (Vector3 at in Changed)
        {
            foreach (BeltPaths piece in Near(at, Around))
            {
                possible.Add(piece);
            }
        }
        Changed.Clear();
        foreach (BeltPaths piece in possible)
        {
            foreach (Path path in piece.Paths)
            {
                path.End = JoinOf(path);
                path.Holds.Clear();
            }
        }
        foreach (Merger merger in Merger.All)
        {
            if (!merger)
            {
                continue;
            }
            Path path = Under(merger.transform.position, out float place);
            // Holds are cleared only on the rebuilt pieces, so only those get their mergers placed
            // again. Holds elsewhere stay as they were.
            if (path != null && possible.Contains(path.Piece))
            {
                path.Holds.Add(new Hold { Arch = merger.Arch, At = place });
            }
        }
        // Runs are chained again after every end has been set, and then all runs are looked at,
        // not just the changed ones.
        Loop.Chain();
        foreach (Run run in Loop.All)
        {
            Look(run);
        }
    }

    /// <summary>What a path's end gives way to, if anything: the start of another piece's path running on the same
    /// way, or the side of one it meets.</summary>
    private static Join JoinOf(Path path)
    {
        Vector3 at = path.Point(path.Length);
        Vector3 along = path.Tangent(path.Length);
        Path beyond = PathAt(at + along * JoinReach, path.Piece, out float beyondAt);
        if (beyond == null)
        {
            return null;
        }
        // A join counts as a straight continuation only when it lands within StartNear (0.3) of
        // the next path's start and the two directions are within 60 degrees (dot above 0.5).
        // Anything else joins the side of the path at the place found.
        if (beyondAt <= StartNear && Vector3.Dot(along, beyond.Tangent(0)) > 0.5f)
        {
            // Carried across as the piece's own path 0 where it has more than one.
            return new Join { To = beyond.Piece.Paths.Length > 1 ? beyond.Piece.Paths[0] : beyond, Place = 0 };
        }
        return new Join { To = beyond, Place = beyondAt, Side = true };
    }

    /// <summary>The path of the belt a point is standing over, with how far along it.</summary>
    private static Path Under(Vector3 at, out float place)
    {
        place = 0;
        Path best = null;
        // Only a path within 0.36 of the point counts as being under it.
        float bestOff = 0.36f;
        foreach (BeltPaths piece in Near(at, 1f))
        {
            foreach (Path path in piece.Paths)
            {
                float rode = path.Nearest(at, out float off);
                if (off < bestOff)
                {
                    bestOff = off;
                    best = path;
                    place = rode;
                }
            }
        }
        return best;
    }

    private static void Look(Run run)
    {
        // The next check falls between 2.5 s and 7.5 s from now, so runs built together do not all
        // look again in the same frame.
        run.CheckAt = Time.time + CheckEvery * (0.5f + (float)rng.NextDouble());
        run.Bin = null;
        // A loop has no end to look at.
        if (run.Loop)
        {
            return;
        }
        Path last = run.Paths[run.Paths.Count - 1];
        if (last.End != null)
        {
            run.Kind = End.Join;
            return;
        }
        Vector3 ahead = last.Point(last.Length);
        // Flattened to the horizontal, so a sloping belt's end casts its rays level.
        Vector3 along = Vector3.ProjectOnPlane(last.Tangent(last.Length), Vector3.up).normalized;
        if (Unloaded(ahead + along * JoinReach))
        {
            run.Kind = End.Unloaded;
            return;
        }
        if (wallMask == 0)
        {
            wallMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "terrain", "vehicle");
        }
        float wall = float.MaxValue;
        // Looked for at three heights; surfaces facing mostly up or down, bins and belts do not count as walls.
        foreach (float height in new[] { 0.05f, 0.25f, 0.45f })
        {
            // Each ray starts StartNear behind the end, so a wall touching or just past the end is
            // still hit and not started inside.
            Vector3 from = ahead + last.Up * height - along * StartNear;
            int count = Physics.RaycastNonAlloc(from, along, Hits, PastWall + StartNear, wallMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                // Distances are measured from the end itself. A hit behind the end counts as
                // distance 0 where wall is set below.
                float d = hit.distance - StartNear;
                if (d >= wall)
                {
                    continue;
                }
                // A horizontal part of the normal shorter than 0.5 means the surface faces mostly
                // up or down, like floor or ceiling, and is not a wall.
                if (Vector3.ProjectOnPlane(hit.normal, Vector3.up).magnitude < 0.5f ||
                    hit.collider.GetComponentInParent<TrashBin>() || hit.collider.GetComponentInParent<BeltPaths>())
                {
                    continue;
                }
                wall = Mathf.Max(d, 0);
            }
        }
        // An end is a wall end only if the wall is nearer than PastWall (0.6); otherwise items
        // fall off, into a bin if one stands there.
        run.Kind = wall < PastWall ? End.Wall : End.Air;
        run.Wall = wall;
        if (run.Kind == End.Air)
        {
            run.Bin = TrashBin.At(ahead + along * StartNear);
        }
    }

    /// <summary>Whether an end reaches ground whose zone is not loaded, or a belt piece there that is not.</summary>
    private static bool Unloaded(Vector3 at)
    {
        ZNetScene scene = ZNetScene.instance;
        if (!scene || ZNet.instance == null || scene.OutsideActiveArea(at))
        {
            return true;
        }
        if (pieceHashes == null)
        {
            pieceHashes = new HashSet<int>();
            foreach (string name in BeltPiece.PieceNames)
            {
                pieceHashes.Add(name.GetStableHashCode());
            }
        }
        zdos.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(0, 0, false), zdos, null);
        foreach (ZDO zdo in zdos)
        {
            // Only belt prefabs are considered, matched by stable name hash. Any other object in
            // the zone is ignored.
            if (!pieceHashes.Contains(zdo.GetPrefab()))
            {
                continue;
            }
            // A belt within 3 m (9 squared) that has data but no instance yet means the end's
            // neighbour has not loaded.
            if ((zdo.GetPosition() - at).sqrMagnitude < 9f && !scene.FindInstance(zdo))
            {
                return true;
            }
        }
        return false;
    }

    private static readonly Dictionary<int, long> GoneAt = new Dictionary<int, long>();
    private static readonly Dictionary<ZDOID, (int Id, long At)> BySource = new Dictionary<ZDOID, (int, long)>();

    /// <summary>A new item's number: any non-zero int not already riding.</summary>
    private static int NewId()
    {
        int id;
        do
        {
            // The upper bound of Next is exclusive, so int.MaxValue never comes out. Zero is
            // refused because 0 stands for "no id", as in New and IdOf.
            id = rng.Next(int.MinValue, int.MaxValue);
        } while (id == 0 || ById.ContainsKey(id));
        return id;
    }

    /// <summary>Adds a riding item at a position on a path, from saved or copied data.</summary>
    internal static void Load(int id, ItemDrop.ItemData data, ZDOID from, Path path, float place, long stamp, long local)
    {
        // An item whose destruction is known at or after the copy's local time is not brought
        // back.
        if (WentOffAfter(id, local))
        {
            return;
        }
        if (ById.TryGetValue(id, out RidingItem existing))
        {
            // An existing item with the same or a newer stamp wins. Otherwise the older one is
            // taken off its path and replaced.
            if (existing.Stamp >= stamp)
            {
                return;
            }
            existing.Path.Items.Remove(existing);
            Forget(existing);
        }
        RidingItem item = new RidingItem { Id = id, Item = data, From = from, Kind = ItemKind.Of(data.m_dropPrefab), Stamp = stamp };
        item.Scale = Scale(data);
        // A saved place is clamped to at most JoinReach past the path's end.
        BeltLoop.Put(item, path, Mathf.Min(place, path.Length + JoinReach), Now);
        item.Pose = item.Kind.Resting(id);
        item.Measure();
        ItemLook.Came(item);
        ById[id] = item;
        // The piece now matches what was saved, so it is not counted as moved.
        path.Piece.Moved = false;
    }

    /// <summary>Tells whether a destruction of a riding item is already known at or after <paramref name="stamp"/>.</summary>
    internal static bool WentOffAfter(int id, long stamp) =>
        GoneAt.TryGetValue(id, out long at) && at >= stamp;

    /// <summary>Records a riding item as destroyed now.</summary>
    internal static void Gone(int id) => GoneAt[id] = Stamp();

    private static void Forget(RidingItem item)
    {
        // Removes the id only if it still maps to this object, so an item loaded to replace it
        // under the same id is kept.
        if (ById.TryGetValue(item.Id, out RidingItem registered) && registered == item)
        {
            ById.Remove(item.Id);
        }
        StandIns.Give(item);
        ItemLook.Forget(item);
    }

    private static float Scale(ItemDrop.ItemData data)
    {
        Vector3 scale = data.GetScale();
        return (scale.x + scale.y + scale.z) / 3;
    }

    /// <summary>Takes a piece off the lists of the ids it saved.</summary>
    internal static void Unlist(BeltPaths piece)
    {
        foreach (int id in piece.SavedIds)
        {
            if (SavedIn.TryGetValue(id, out List<BeltPaths> holders))
            {
                holders.Remove(piece);
                if (holders.Count == 0)
                {
                    SavedIn.Remove(id);
                }
            }
        }
    }

    /// <summary>Puts a piece on the lists of the ids it saved.</summary>
    internal static void List(BeltPaths piece)
    {
        foreach (int id in piece.SavedIds)
        {
            if (!SavedIn.TryGetValue(id, out List<BeltPaths> holders))
            {
                SavedIn[id] = holders = new List<BeltPaths>(1);
            }
            if (!holders.Contains(piece))
            {
                holders.Add(piece);
            }
        }
    }

    /// <summary>How many seconds before now a time on the shared clock was.</summary>
    internal static float Late(long local) => Mathf.Max(0, (Now - local) / (float)TimeSpan.TicksPerSecond);

    /// <summary>A peer's stamp on this clock.</summary>
    internal static long Local(long stamp, long peer) => stamp;

    /// <summary>An item crossing from one piece onto another: where it left one owned here for one owned elsewhere,
    /// the new owner is told of it.</summary>
    private static void Crossed(RidingItem item, BeltPaths left)
    {
        item.EnteredAt = Now;
        BeltPaths piece = item.Path.Piece;
        // The new owner is told only when the item leaves a piece owned here for a piece with
        // another owner. Pieces with no owner are not told.
        if (!left.Owner || piece.Owner || !piece.HasOwner)
        {
            return;
        }
        Dirty.Add(left);
        Sync.SendOn(item, item.Position, item.Rotation);
    }

    /// <summary>An item a peer says came onto a path, carried on by how long the message took.</summary>
    internal static RidingItem Heard(int id, Path path, float place, float speed, ZDOID from, ZDOID source, Vector3 position, Quaternion turn, long stamp, long sender, ItemDrop.ItemData data)
    {
        long local = Local(stamp, sender);
        if (WentOffAfter(id, local))
        {
            Stale++;
            return null;
        }
        // Catch-up is capped at LateMost (5 s). For example, a speed of 2 with 8 s of lateness
        // carries the item 10, not 16.
        float travel = speed * Mathf.Min(Late(local), LateMost);
        if (ById.TryGetValue(id, out RidingItem known))
        {
            // A known item keeps the newer of the two stamps. It is moved only when the peer puts
            // it on a different piece.
            known.Stamp = Math.Max(known.Stamp, stamp);
            if (known.Path != null && known.Path.Piece != path.Piece)
            {
                MoveTo(known, path, Mathf.Min(place + travel, path.Length));
            }
            Dirty.Add(path.Piece);
            return known;
        }
        RidingItem item = New(data, path, place, position, turn, from, id, pick: false);
        float moved = BeltLoop.MoveOn(item.Path, item.Place, item.Half, travel);
        // Shifting the offset by the change in ride middle keeps the item shown where it was while
        // its ride place jumps ahead.
        item.Offset += item.RideMiddle;
        item.Place = moved;
        item.Offset -= item.RideMiddle;
        item.Stamp = stamp;
        item.Source = source;
        On(item);
        return item;
    }

    /// <summary>Moves a riding item to a place on a path, easing what is shown across a short jump.</summary>
    private static void MoveTo(RidingItem item, Path path, float place)
    {
        Vector3? was = item.Path != null ? item.RideMiddle : (Vector3?)null;
        if (item.Path != null)
        {
            item.Path.Items.Remove(item);
            item.Path.Piece.Moved = true;
        }
        BeltLoop.Put(item, path, place, Now);
        item.Settled = false;
        if (!was.HasValue)
        {
            return;
        }
        Vector3 off = was.Value - item.RideMiddle;
        // Jumps of 2 or more are shown at once, without easing.
        if (off.magnitude < EaseUnder)
        {
            Ease(item, off);
        }
    }

    /// <summary>Shows an item offset from where it rides, easing back over time.</summary>
    private static void Ease(RidingItem item, Vector3 off)
    {
        // An offset with no ease speed is being held in place. It keeps that state, and only the
        // offset is replaced.
        bool held = item.Offset != Vector3.zero && item.EaseSpeed <= 0;
        item.Offset = ItemLook.Left(item) + off;
        if (item.Turned)
        {
            Quaternion turn = ItemLook.Turn(item);
            Vector3 center = item.Kind.Center * item.Scale;
            item.ShownAt += item.ShownTurn * center - turn * center;
            item.ShownTurn = turn;
        }
        item.ShownTime = Time.time;
        if (!held)
        {
            // The ease takes about EaseTime (0.5 s), with at least 0.05 per second. For example,
            // an offset of 1 eases at 2 per second.
            item.EaseSpeed = Mathf.Max(item.Offset.magnitude / EaseTime, 0.05f);
        }
        item.Settled = false;
    }

    /// <summary>Puts a grabbed drop onto the path it was laid on, keeping its link; the drop goes from the world.</summary>
    internal static RidingItem MakeRiding(ItemDrop drop, ZNetView view, Path path, float place)
    {
        // The drop's data is cloned before the drop is destroyed below.
        ItemDrop.ItemData data = drop.m_itemData.Clone();
        if (!data.m_dropPrefab)
        {
            data.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(drop.gameObject));
        }
        RidingItem item = New(data, path, place, drop.transform.position, drop.transform.rotation, view.GetZDO().GetZDOID("conveyorbelts_linkfrom"));
        item.Source = view.GetZDO().m_uid;
        On(item);
        Sync.SendOn(item, drop.transform.position, drop.transform.rotation);
        Riding.CameOn?.Invoke(drop, item.Id);
        // The drop is destroyed last, after the peers and listeners have been told and given its
        // id.
        ZNetScene.instance.Destroy(drop.gameObject);
        return item;
    }

    /// <summary>Puts an item on a path, wherever <paramref name="position"/> puts it, and says so. Null for anything
    /// with no prefab, anything the belt does not take, and, with <paramref name="room"/>, anything there is no room
    /// for.</summary>
    internal static RidingItem PutOn(ItemDrop.ItemData data, Path path, float place, Vector3 position, Quaternion turn, ZDOID from, bool room = false)
    {
        if (!data.m_dropPrefab)
        {
            return null;
        }
        RidingItem item = New(data, path, place, position, turn, from);
        if (!item.Path.Belt.Takes(item))
        {
            return null;
        }
        if (room)
        {
            // Moved to where the belt has room for it, keeping where it is shown.
            float want = item.Place;
            // Refused when the belt has no room, or when the only room lies before the path's
            // start.
            if (!BeltLoop.RideRoom(item.Path, ref want, item.Half) || want < 0)
            {
                return null;
            }
            item.Offset += item.RideMiddle;
            item.Place = want;
            item.Offset -= item.RideMiddle;
        }
        On(item);
        Sync.SendOn(item, position, turn);
        Riding.CameOn?.Invoke(null, item.Id);
        return item;
    }

    /// <summary>Where an item laid on a path by hand would ride, measured without putting it on: its half extent
    /// along the path.</summary>
    internal static float HalfOf(GameObject prefab, ItemDrop.ItemData data, Path path, float place, Quaternion turn)
    {
        RidingItem item = new RidingItem { Item = data, Kind = ItemKind.Of(prefab), Scale = Scale(data), Path = path, Place = Mathf.Max(place, 0) };
        item.SetPose(turn);
        return item.Half;
    }

    private static RidingItem New(ItemDrop.ItemData data, Path path, float place, Vector3 position, Quaternion turn, ZDOID from, int id = 0, bool pick = true)
    {
        RidingItem item = new RidingItem { Id = id != 0 ? id : NewId(), Item = data, Kind = ItemKind.Of(data.m_dropPrefab), Stamp = Stamp() };
        item.Scale = Scale(data);
        if (!from.IsNone())
        {
            item.From = from;
        }
        // A position before a path's start is carried back onto the paths before it in the run, round a loop too.
        Run bring = path.Run;
        // A negative place walks back through earlier paths in the run. For example, -0.4 on a
        // run's second path with a first path of length 2 becomes 1.6 on the first path. A path
        // that starts a run stops the walk unless the run is a loop.
        while (place < 0 && bring != null && (path.RunIndex > 0 || bring.Loop))
        {
            // The modulo wraps from path 0 to the run's last path, which matters only for a loop.
            path = bring.Paths[(path.RunIndex + bring.Paths.Count - 1) % bring.Paths.Count];
            place += path.Length;
        }
        item.Path = pick ? BeltLoop.Pick(path, place, item) : path;
        // Anything still before the start is clamped to 0.
        item.Place = Mathf.Max(place, 0);
        item.SetPose(turn);
        Vector3 middle = position + turn * (item.Kind.Center * item.Scale);
        item.Offset = middle - item.RideMiddle;
        item.ShownTurn = turn;
        item.Turned = true;
        return item;
    }

    private static void On(RidingItem item)
    {
        item.EnteredAt = Now;
        if (!item.Source.IsNone())
        {
            BySource[item.Source] = (item.Id, Now);
        }
        // New only set Path and Place. The item joins the path's list here.
        BeltLoop.Put(item, item.Path, item.Place, Now);
        ItemLook.Came(item);
        item.Step = Loop.StepCount;
        ById[item.Id] = item;
        Dirty.Add(item.Path.Piece);
        // An item arriving sets a save 3 s ahead unless one is already pending, so a burst of
        // arrivals does not keep pushing the save back.
        if (item.Path.Piece.Owner && item.Path.Piece.SoonAt <= 0)
        {
            item.Path.Piece.SoonAt = Time.time + SoonAfter;
        }
    }

    /// <summary>Destroys a riding item, telling the peers too when asked.</summary>
    internal static void Delete(RidingItem item, bool tell = false)
    {
        BeltPaths piece = item.Path?.Piece;
        Remove(item);
        if (piece && (tell || Sync.Speaks(piece)))
        {
            Sync.SendOff(piece, item.Id);
        }
        Riding.WentOff?.Invoke(item.Id, null);
    }

    internal static void SetStack(RidingItem item, int stack, bool tell = true)
    {
        item.Item.m_stack = stack;
        if (item.Path == null)
        {
            return;
        }
        Dirty.Add(item.Path.Piece);
        if (tell)
        {
            Sync.SendStack(item.Path.Piece, item.Id, stack);
        }
    }

    /// <summary>The path of a piece nearest a position, and how far along it.</summary>
    internal static Path PathOf(BeltPaths piece, Vector3 at, out float place)
    {
        place = 0;
        Path best = null;
        float bestOff = float.MaxValue;
        foreach (Path path in piece.Paths)
        {
            float rode = path.Nearest(at, out float off);
            if (off >= bestOff)
            {
                continue;
            }
            bestOff = off;
            best = path;
            place = rode;
        }
        return best;
    }

    /// <summary>Puts a real item back where a riding one is: dropped at the riding item's middle with its rotation,
    /// given its link and velocity, the riding item removed and the peers told.</summary>
    internal static ItemDrop MakeReal(RidingItem item, Vector3 velocity, bool asShown)
    {
        Quaternion rotation = item.Rotation;
        Vector3 middle = asShown ? item.Middle : item.RideMiddle;
        ItemDrop drop = ItemDrop.DropItem(item.Item, 0, middle - rotation * (item.Kind.Center * item.Scale), rotation);
        if (!item.From.IsNone())
        {
            drop.GetComponent<ZNetView>().GetZDO().Set("conveyorbelts_linkfrom", item.From);
        }
        if (drop.TryGetComponent(out Rigidbody body))
        {
            body.linearVelocity = velocity;
        }
        BeltPaths piece = item.Path?.Piece;
        Remove(item);
        if (piece)
        {
            Sync.SendOff(piece, item.Id);
        }
        Riding.WentOff?.Invoke(item.Id, drop);
        return drop;
    }

    internal static void Remove(RidingItem item)
    {
        if (item.Path != null)
        {
            item.Path.Items.Remove(item);
            Dirty.Add(item.Path.Piece);
        }
        // A piece that saved this item must save again; otherwise a reload would bring the item
        // back.
        if (SavedIn.TryGetValue(item.Id, out List<BeltPaths> holders))
        {
            // Every piece that saved this item saves again without it.
            foreach (BeltPaths holder in holders)
            {
                if (holder)
                {
                    Dirty.Add(holder);
                }
            }
        }
        // The destruction time lets late copies and messages about this id be turned away.
        GoneAt[item.Id] = Stamp();
        Forget(item);
    }

    /// <summary>Forgets destruction records older than thirty seconds, and sources older than a minute; looked at
    /// every ten seconds.</summary>
    private static void Sweep()
    {
        if (Time.time < _goneSweep)
        {
            return;
        }
        _goneSweep = Time.time + 10f;
        // Destruction records are kept 30 s. Sources are kept 60 s (span plus extra).
        const long span = 30L * TimeSpan.TicksPerSecond;
        const long extra = 30L * TimeSpan.TicksPerSecond;
        var due = new List<int>();
        foreach (KeyValuePair<int, long> pair in GoneAt)
        {
            if (pair.Value < Now - span)
            {
                due.Add(pair.Key);
            }
        }
        foreach (int id in due)
        {
            GoneAt.Remove(id);
        }
        long born = Now - span - extra;
        var lost = new List<ZDOID>();
        foreach (KeyValuePair<ZDOID, (int Id, long At)> pair in BySource)
        {
            if (pair.Value.At < born)
            {
                lost.Add(pair.Key);
            }
        }
        foreach (ZDOID s in lost)
        {
            BySource.Remove(s);
        }
    }
    private static readonly HashSet<int> Listed = new HashSet<int>();
    private static readonly HashSet<int> Flips = new HashSet<int>();
    private static readonly List<(int Run, float At, float Place)> Guesses = new List<(int, float, float)>();
    private static readonly List<float> Places = new List<float>();

    /// <summary>A riding item as a belt's saved or copied data holds it.</summary>
    internal struct Record { public int Id, Path; public int Prefab; public float Place; public bool Moving; public ZDOID From; public ItemDrop.ItemData Data; }

    /// <summary>Takes a belt's copy of the items it carries: each is added where it is new here, moved where it is
    /// elsewhere or too far off, and given the copy's stamp and stack.</summary>
    internal static void Copy(BeltPaths piece, long stamp, long owner, List<Record> records)
    {
        // Places are moved on by belt speed times the lateness, capped at 5 s.
        long sent = Local(stamp, owner);
        float late = Late(sent);
        if (late > LateMost)
        {
            CopyOld++;
        }
        Listed.Clear();
        // Each place carried on by how far the belt ran since the copy was sent.
        CopyPlaces.MoveOn(records, piece.Speed * Mathf.Min(late, LateMost), Places);
        // Where each item is now, for spotting which have swapped places; negative ids are the index within the copy
        // for items not on that path here.
        Guesses.Clear();
        for (int i = 0; i < records.Count; i++)
        {
            Path onNow = piece.Paths[Mathf.Clamp(records[i].Path, 0, piece.Paths.Length - 1)];
            bool known = ById.TryGetValue(records[i].Id, out RidingItem seen) && seen.Path == onNow;
            // An item already on the same path here is keyed by that path's index and its place
            // here. Any other item gets a negative key from its position in the copy, so it
            // matches nothing here.
            Guesses.Add((known ? onNow.Index : -1 - i, known ? seen.Place : 0, Mathf.Min(Places[i], onNow.Length)));
        }
        CopyPlaces.Flipped(Guesses, Flips);
        for (int i = 0; i < records.Count; i++)
        {
            Record record = records[i];
            Listed.Add(record.Id);
            Path path = piece.Paths[Mathf.Clamp(record.Path, 0, piece.Paths.Length - 1)];
            float place = Mathf.Min(Places[i], path.Length);
            if (!ById.TryGetValue(record.Id, out RidingItem item))
            {
                if (WentOffAfter(record.Id, sent))
                {
                    Stale++;
                    continue;
                }
                CopyAdded++;
                Load(record.Id, record.Data, record.From, path, place, stamp, sent);
            }
            else if (item.Path != null)
            {
                if (item.Path.Piece != piece)
                {
                    // The item came onto its current piece after this copy was sent, so the copy
                    // is out of date for it.
                    if (item.EnteredAt > sent)
                    {
                        // It came onto its piece after this copy was sent.
                        continue;
                    }
                    CopyMoved++;
                    MoveTo(item, path, place);
                }
                else if (!ReferenceEquals(item.Path, path) ||
                         (Math.Abs(item.Place - place) > 0.01f &&
                          (!CopyPlaces.Near(item.Place, place, piece.Speed) || Flips.Contains(i))))
                {
                    // Only corrections larger than StartNear are counted as moves.
                    if (Math.Abs(item.Place - place) > Runs.StartNear)
                    {
                        CopyMoved++;
                    }
                    MoveTo(item, path, place);
                }
                item.Stamp = Math.Max(item.Stamp, stamp);
                if (item.Item.m_stack != record.Data.m_stack)
                {
                    item.Item.m_stack = record.Data.m_stack;
                }
            }
        }
        // The piece's saved ids are replaced by exactly the ids in this copy, and the id-to-piece
        // lists are rebuilt from them.
        Unlist(piece);
        piece.SavedIds.Clear();
        piece.SavedIds.AddRange(Listed);
        List(piece);
    }

    /// <summary>Marks a belt to be saved again.</summary>
    internal static void Fresh(BeltPaths piece)
    {
        Dirty.Add(piece);
    }

    /// <summary>Puts any loose item owned here that lies over a belt onto it.</summary>
    private static void Land()
    {
        if (!Landing || Pieces.Count == 0 || !ZNetScene.instance || !ObjectDB.instance)
        {
            return;
        }
        Looked.Clear();
        // A copy is needed because MakeRiding destroys drops, which changes the game's list during
        // the loop.
        Looked.AddRange(Instances());
        foreach (ItemDrop drop in Looked)
        {
            if (!drop || drop.IsPiece())
            {
                continue;
            }
            ZNetView view = DropView(drop);
            // Only drops this peer owns are taken, so two peers never take the same drop.
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                continue;
            }
            GameObject prefab = drop.m_itemData.m_dropPrefab;
            if (!prefab)
            {
                continue;
            }
            ItemKind kind = ItemKind.Of(prefab);
            Transform drift = drop.transform;
            float scale = Scale(drop.m_itemData);
            Vector3 at = drift.position + drift.rotation * (kind.Center * scale);
            // Its reach below its middle as it lies now widens how far over the belt it may be.
            float reach = kind.Reach(drift.rotation, Vector3.up) * scale;
            // A drop may be 0.65 plus its downward reach off the belt and still land.
            Path landing = PathAt(at, null, out float place, 0.65f + reach);
            if (landing != null && landing.Belt.Takes(kind, drop.m_itemData))
            {
                MakeRiding(drop, view, landing, place);
            }
        }
    }

    internal static void Step()
    {
        // The ends are rebuilt before stepping, so items never ride across joins that were
        // removed.
        if (Changed.Count > 0)
        {
            Build();
        }
        Now = Clock();
        // One fixed step, plus at most one more of what earlier frames could not step.
        float step = Time.fixedDeltaTime + CatchUp(ref Lost, Time.fixedDeltaTime);
        foreach (BeltPaths piece in Pieces)
        {
            // A belt moves only when its mover is enabled, it is powered, and its object is valid
            // and owned by someone. Otherwise its speed is 0.
            piece.Speed = (piece.Mover && piece.Mover.enabled && piece.Power && piece.Power.Powered && piece.View.IsValid() && piece.View.GetZDO().HasOwner()) ? piece.Mover.Speed : 0;
        }
        Loop.Merging = BeltMerge.On;
        Loop.Step(step, Time.time, Now);
        if (Time.time >= _landAt)
        {
            _landAt = Time.time + LandEvery;
            Land();
        }
    }

    /// <summary>Takes off what a time-dilated frame built up: at most one step's worth, whatever is waiting the rest
    /// (see <see cref="Lost"/>).</summary>
    internal static float CatchUp(ref float lost, float step)
    {
        float assumed = Mathf.Min(lost, step);
        lost -= assumed;
        return assumed;
    }

    /// <summary>The belts' work done once per rendered frame: the network's housekeeping and the saves.</summary>
    internal static void Late()
    {
        Sync.Poll();
        Sweep();
        if (Dirty.Count > 0)
        {
            // Dirty pieces are saved every frame, before the paced pass.
            foreach (BeltPaths piece in Dirty)
            {
                if (piece)
                {
                    piece.Save();
                }
            }
            Dirty.Clear();
        }
        if (Pieces.Count > 0)
        {
            // Enough pieces are visited each frame to cover them all in about SaveEvery (30 s),
            // plus one. For example, 600 pieces at 0.016 s per frame visit ceil(0.32) + 1 = 2
            // pieces.
            int paced = Mathf.Min(Pieces.Count, Mathf.CeilToInt(Pieces.Count * Time.deltaTime / SaveEvery) + 1);
            for (int i = 0; i < paced; i++)
            {
                _saveTurn = (_saveTurn + 1) % Pieces.Count;
                BeltPaths piece = Pieces[_saveTurn];
                if (piece && piece.Moved)
                {
                    // A moved piece is saved when its last save is 30 s old or its pending save
                    // time has come.
                    if (Time.time - piece.SavedAt >= SaveEvery ||
                        (piece.SoonAt > 0 && Time.time >= piece.SoonAt))
                    {
                        piece.Save();
                    }
                }
            }
        }
        // Every item is drawn in full when the cheap drawing is off or being compared.
        if (!CheapDraw.On || CheapDraw.Comparing)
        {
            StandIns.ShowAll(ById.Values);
        }
    }

    private static readonly System.Random rng = new System.Random();

    private static readonly RaycastHit[] Hits = new RaycastHit[16];
    private static readonly List<ZDO> zdos = new List<ZDO>();
    private static HashSet<int> pieceHashes;
    private static int wallMask;
    private static readonly AccessTools.FieldRef<List<ItemDrop>> Instances = AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));
    private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DropView = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");

    /// <summary>The drops looked at for landing, copied from the game's list before any is taken off it.</summary>
    private static readonly List<ItemDrop> Looked = new List<ItemDrop>();

    /// <summary>How far ahead of an end a wall stops items rather than letting them fall off.</summary>
    private const float PastWall = 0.6f;
    }
