using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ConveyorBelts;

/// <summary>
/// Moves the items on a belt.
///
/// Every item knows which strip of belt it is on and how far along it is (measured from the strip's
/// entry, in meters). Strips whose ends meet are chained into one run, and a run whose last strip
/// feeds its first is a loop; each run is moved as a whole, its items queued behind one another.
/// </summary>
internal sealed class BeltLoop
{
    /// <summary>
    /// Meters kept free between a waiting item and the item in front of it.
    /// </summary>
    public const float Gap = 0.1f;

    /// <summary>
    /// Meters an item may ride past the end of an open run before it falls off.
    /// </summary>
    public const float EndReach = 0.1f;

    /// <summary>Seconds an item is held at a merger before it goes on.</summary>
    private const float HoldFor = 30f;

    /// <summary>
    /// The game side: told what happens to the items and asked whether a strip may hand them on.
    /// </summary>
    private readonly ILoopGame _game;
    /// <summary>
    /// Steps since this loop was built; an item that already moved in this step carries it.
    /// </summary>
    private int _step;
    /// <summary>The time of the step being made now.</summary>
    private float _now;
    /// <summary>The clock of the step being made now.</summary>
    private long _clock;

    /// <summary>
    /// The belts this loop ticks, in the order it makes them.
    /// </summary>
    internal readonly List<Belt> Belts = new();
    /// <summary>
    /// The runs every belt has, rebuilt when any belt's paths change.
    /// </summary>
    internal readonly List<Run> All = new();
    /// <summary>
    /// Turns the merger hold on, so the loop's items can be held at a merger and stacked together.
    /// </summary>
    internal bool Merging = true;
    /// <summary>
    /// Gates closed this tick. Filled by the game before each step, read within it: an item can
    /// not see a changed gate in the same tick it was already looking.
    /// </summary>
    internal readonly List<Wait> Waits = new();

    internal BeltLoop(ILoopGame game)
    {
        _game = game;
    }

    /// <summary>
    /// The loop's steps so far.
    /// </summary>
    internal int StepCount => _step;

    /// <summary>
    /// Links the belts' paths into runs: a path whose end is no side join and has no filter,
    /// feeding a path that is fed by nothing else, and not going onto a narrow belt from a wide
    /// one. Every run, loops included, is measured from its first path: a run's length is the
    /// sum of its paths' lengths, and a loop's seam sits where its first path starts.
    /// </summary>
    internal void Chain()
    {
        Path? Next(Path t)
        {
            Join? a = t.End;
            // Only a plain end with no filter, feeding a strip with exactly one feeder, is
            // chained; a side join, a filter or a merge point of two feeders ends the run there.
            if (a == null || a.Side || a.Filter != null || a.To.Feeders != 1) return null;
            // Going from a wide belt onto a narrow one also ends the run, so that hand-over goes
            // through HandOver with its room checks.
            if (a.To.Belt.Narrow && !t.Belt.Narrow) return null;
            return a.To;
        }
        // Whose next this is, counted across every path, so each run is chained
        // from its first path rather than from wherever the belt walk started.
        var feeder = new Dictionary<Path, Path>();
        // A strip is stepped back over only when its belt has a single path, it has one feeder,
        // and that feeder really chains into it; otherwise it starts a run.
        Path? Prev(Path u) => u.Belt.Paths.Length == 1 && u.Feeders == 1 && feeder.TryGetValue(u, out Path v) && Next(v) == u
            ? v
            : null;
        // Feeder counts are rebuilt from zero each time, so a removed join leaves no stale count
        // behind.
        foreach (Belt belt in Belts) foreach (Path path in belt.Paths) path.Feeders = 0;
        foreach (Belt belt in Belts) foreach (Path path in belt.Paths.Where(p => p.End != null && !p.End.Side))
        {
            // A join always feeds the first path of the belt it points at, whatever strip the join
            // names.
            Path feed = path.End!.To.Belt.Paths[0];
            feed.Feeders++;
            feeder[feed] = path;
        }
        All.Clear();
        HashSet<Path> done = new();
        foreach (Belt belt in Belts) foreach (Path path in belt.Paths)
        {
            // A path already placed in a run is skipped, so each path belongs to exactly one run.
            if (done.Contains(path)) continue;
            // Walks backwards to the path nothing feeds, or round and back to this path where
            // there is none: the loop is then read from this path.
            Path first = path;
            bool loop = false;
            // The cap bounds the backward walk should a chain of feeders never return to the start
            // path.
            for (int i = 0; i < 100000; i++)
            {
                Path? below = Prev(first);
                if (below == null) break;
                // Coming back round to the start path means the chain is a loop; it is then read
                // from the start path itself.
                if (below == path)
                {
                    loop = true;
                    first = path;
                    break;
                }
                first = below;
            }
            var run = new Run { Loop = loop };
            // The done check stops a loop from being walked a second time once it wraps back to
            // its first path.
            for (Path? p = first; p != null && !done.Contains(p); p = Next(p))
            {
                done.Add(p);
                p.Run = run;
                p.RunIndex = run.Paths.Count;
                run.Paths.Add(p);
            }
            run.Offsets = new float[run.Paths.Count];
            for (int i = 0; i < run.Paths.Count; i++)
            {
                run.Offsets[i] = run.Total;
                // Merger holds are copied into run meters: a hold 0.5 m into a path that starts at
                // offset 3 sits at 3.5 on the run.
                foreach (Hold hold in run.Paths[i].Holds) run.Holds.Add(new Hold { Arch = hold.Arch, At = run.Total + hold.At });
                run.Total += run.Paths[i].Length;
            }
            // A run whose last path points back at its first is a loop: the seam between them
            // is where the loop is measured from, not an exit to step off.
            if (!run.Loop && Next(run.Paths[run.Paths.Count - 1]) == run.Paths[0]) run.Loop = true;
            All.Add(run);
        }
    }

    /// <summary>
    /// Moves the items of every run by one step. Gates are settled first, then each run is moved
    /// from its front item backwards, so every item is measured against where the item ahead of it
    /// already is in this step.
    /// </summary>
    internal void Step(float dt, float now, long clock)
    {
        ++_step;
        _now = now;
        _clock = clock;
        // A gate is set only once per step, before any run moves, so every item in the step sees
        // the same gate state; a gate on a path with no run is left off.
        foreach (Wait wait in Waits) wait.On = wait.Path.Run != null && !FrontRides(wait);
        foreach (Run run in All)
        {
            // An open run's end is looked at again once its check time has come.
            if (!run.Loop && run.Kind != End.Join && now >= run.CheckAt) _game.Look(run);
            Move(run, dt);
        }
    }

    private void Move(Run run, float dt)
    {
        int paths = run.Paths.Count;
        RidingItem? ahead = null;
        float aheadAt = 0f;
        if (run.Loop)
        {
            // Seed from the item that comes first along the run, one loop length further on, so
            // the last item of the loop queues behind it across the seam.
            for (int i = 0; i < paths && ahead == null; i++) if (run.Paths[i].Items.Count > 0)
            {
                ahead = run.Paths[i].Items[0];
                aheadAt = run.Offsets[i] + ahead.Place + run.Total;
            }
            // An empty loop has nothing to move.
            if (ahead == null) return;
        }
        // Paths are walked from the last back to the first, and items from front to back, so each
        // item is limited by the item ahead after that one has already moved.
        for (int index = paths - 1; index >= 0; index--)
        {
            Path path = run.Paths[index];
            List<RidingItem> items = path.Items;
            if (items.Count == 0) continue;
            float at = run.Offsets[index];
            float speed = path.Belt.Speed;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                // Earlier iterations can remove items from this list through merging, so an index
                // past the end is skipped.
                if (i >= items.Count) continue;
                RidingItem item = items[i];
                float was = at + item.Place;
                // On a loop the seeded front item is met again at the end; it has already moved,
                // so it only marks the place behind.
                if (item.Step == _step)
                {
                    // This item already moved in this step: it only serves as the place behind,
                    // where it now rests.
                    ahead = item;
                    aheadAt = was;
                    continue;
                }
                item.Step = _step;
                float want = was + speed * dt;
                item.WaitsOn = null;
                item.AtJoin = false;
                // An item counts as alone when nothing is ahead of it, or when a loop's only item
                // sees itself ahead across the seam.
                bool alone = ahead == null || ahead == item;
                if (!alone)
                {
                    // An item that would stack onto a held item ahead of it closes up without a gap
                    // and merges into it once it reaches it.
                    bool joins = ahead.Held && Joins(item, ahead);
                    // Two items 0.2 and 0.3 wide stop 0.25 (their half widths) plus Gap behind
                    // the item ahead; with no gap when it will merge into a held stack.
                    float limit = aheadAt - (ahead.Half + item.Half + (joins ? 0f : Gap));
                    if (want > limit || (joins && want >= limit))
                    {
                        // A merge is tried only where the game side allows it for this path; a
                        // full merge removes the item, so the loop goes on to the next one.
                        if (joins && _game.Speaks(item.Path) && Merge(item, ahead)) continue;
                        want = limit;
                        item.WaitsOn = ahead;
                    }
                }
                // Only the first path of a filter belt shares its first meter with the other path.
                if (index == 0 && path.Belt.IsFilter) want = Sibling(path, item, want);
                // With no holds on the run, the held and left marks are cleared so a hold from an
                // earlier chaining cannot linger.
                if (run.Holds.Count > 0) want = HoldAt(run, item, was, want, index, i);
                else { item.HeldBy = null; item.LeftBy = null; }
                if (Waits.Count > 0) want = WaitAt(run, item, was, want);
                // The front item announces itself to a filter at the run's end once it is near it.
                {
                    if (alone && !run.Loop && run.Kind == End.Join)
                    {
                        Belt? filter = run.Join!.Filter;
                        // Within 0.4 m of the end, measured from the item's front edge, the filter
                        // at the end is told which item is coming and when.
                        if (filter != null && run.Total - want - item.Half <= 0.4f)
                        {
                            filter.Coming = item;
                            filter.ComingAt = _now;
                        }
                    }
                    if (alone && !run.Loop && want > EndLimit(run, item))
                    {
                        if (run.Kind == End.Join)
                        {
                            // The part of the step past the end is carried onto the next belt; if
                            // the hand-over fails the item waits at the join.
                            if (HandOver(item, run.Join!, want - run.Total)) continue;
                            item.AtJoin = true;
                        }
                        else if (run.Kind == End.Air && want > run.Total + EndReach && !_game.Speaks(path))
                        {
                            // An open end that won't take the item keeps it at the edge; after a
                            // few seconds there it is dropped.
                            want = run.Total + EndReach;
                            // EndSince below zero means the item has not yet been waiting at the
                            // edge; after 3 seconds there it is dropped.
                            if (item.EndSince < 0f) item.EndSince = _now;
                            else if (_now - item.EndSince > 3f)
                            {
                                _game.Dropped(item);
                                continue;
                            }
                        }
                        else if (run.Kind == End.Air && want > run.Total + EndReach)
                        {
                            item.Speed = speed;
                            _game.Fell(item, run, path.Tangent(path.Length) * speed);
                            continue;
                        }
                        // Walled and other ends stop the item at its end limit; an Air end may go
                        // up to EndReach past the end.
                        if (run.Kind != End.Air) want = EndLimit(run, item);
                    }
                }
                // An item is never moved backwards, even if an item ahead or a gate now sits
                // behind it.
                if (want < was) want = was;
                // Speed is measured from the actual move, so an item held back reads slower; Rides
                // uses this speed.
                item.Speed = (want - was) / dt;
                if (want != was) path.Belt.Moved = true;
                float into = want - at;
                // Past the end of this path, an item goes onto the next path of the run, or round
                // a loop; on the last path of an open run it stays as it is.
                if (into > path.Length)
                {
                    if (index < paths - 1 || run.Loop)
                    {
                        items.RemoveAt(i);
                        Vector3 mid = item.RideMiddle;
                        // Every path the item passes in this step is stepped over, and the item
                        // lands on the one where what is left of the step ends.
                        int route = index;
                        // A step long enough to cross several short paths is walked path by path;
                        // the walk stops on coming back to the starting path.
                        do
                        {
                            into -= run.Paths[route].Length;
                            route = (route + 1) % paths;
                        } while (into > run.Paths[route].Length && route != index);
                        item.Path = run.Paths[route];
                        item.Place = into;
                        // An item that arrives from behind is the last in order, so it goes at the
                        // front of the list.
                        item.Path.Items.Insert(0, item);
                        item.Path.Belt.Moved = true;
                        // Moving to another belt is a crossing; staying on the same belt is just
                        // to keep going.
                        if (item.Path.Belt != path.Belt)
                        {
                            _game.Crossed(item, path);
                            // Eases the item over the small jump between the two belts' lines.
                            Vector3 bump = mid + path.Tangent(path.Length) * (want - was) - item.RideMiddle;
                            // A jump between 0.005 m and 0.3 m is eased; a smaller one is not
                            // worth it, and a larger one is not eased over.
                            if (bump.sqrMagnitude > 0.000025f && bump.sqrMagnitude < 0.09f) _game.Ease(item, bump);
                        }
                        ahead = item;
                        aheadAt = want;
                        continue;
                    }
                }
                item.Place = into;
                ahead = item;
                aheadAt = want;
            }
        }
    }

    /// <summary>
    /// Stops the item short of every closed gate on its run that it would pass in this step.
    /// </summary>
    private float WaitAt(Run run, RidingItem item, float at, float to)
    {
        foreach (Wait wait in Waits)
        {
            // Open gates drop out whole: the items move the same as on a belt without one.
            if (!wait.On || wait.Path.Run != run) continue;
            // The item stops its half width, the gate's half width and Gap short of the gate,
            // minus a further 0.001 so it rests just clear.
            float rest = run.Offsets[wait.Path.RunIndex] + wait.Place - (wait.Half + item.Half + BeltLoop.Gap) - 0.001f;
            // On a loop, a gate behind the item is moved one loop length on, so the item still
            // sees it ahead of it.
            if (run.Loop && rest < at - 0.0001f) rest += run.Total;
            // Only a gate the item is short of and would pass in this step stops it, and never
            // further back than where it is.
            if (at <= rest + 0.0001f && to > rest) to = Mathf.Max(at, rest);
        }
        return to;
    }

    /// <summary>
    /// True when every item standing just ahead of the gate, within reach of it, is riding on.
    /// False when one of them is stopped there, and the gate holds the items behind it.
    /// </summary>
    private static bool FrontRides(Wait wait)
    {
        Near(wait.Path, wait.Place, 4f, Nearby);
        foreach ((RidingItem other, float dist) in Nearby)
            if (dist >= 0f && dist < other.Half + wait.Half + Gap && !Rides(other)) return false;
        return true;
    }

    /// <summary>
    /// Where an item stops at the end of the run: the run's end, or for a walled end short of the
    /// wall by as much as the item is wider than the room left there.
    /// </summary>
    private static float EndLimit(Run run, RidingItem item) =>
        run.Kind != End.Wall ? run.Total : run.Total + Mathf.Min(0f, run.Wall - item.Half);

    /// <summary>
    /// Where the item may stop on a filter belt's first meter, given the items on the belt's
    /// other path: the first of them ahead of it is queued behind.
    /// </summary>
    private static float Sibling(Path path, RidingItem item, float to)
    {
        // Past the first meter the two paths of a filter belt no longer share space.
        if (item.Place >= 1f) return to;
        foreach (RidingItem other in path.Belt.Paths[1 - path.Index].Items)
        {
            // The list is ordered by place, so after the first item fully past the first meter
            // none later can share it.
            if (other.Place - other.Half >= 1f) break;
            // Only the items ahead of it count. A tie goes to the item with the lower id.
            if (other.Place < item.Place || (other.Place == item.Place && other.Id < item.Id)) continue;
            // The item stops half widths plus Gap behind the first item ahead on the other path.
            float room = other.Place - (other.Half + item.Half + BeltLoop.Gap);
            if (to <= room) break;
            to = room;
            item.WaitsOn = other;
            break;
        }
        return to;
    }

    /// <summary>
    /// The strip the item is at: on a filter belt's first meter, the side the filter sends the
    /// item to; elsewhere the strip itself.
    /// </summary>
    internal static Path Pick(Path path, float place, RidingItem item) =>
        path.Belt.IsFilter && place < 1f ? path.Belt.Paths[path.Belt.Choose(item)] : path;

    /// <summary>
    /// Holds an item at the first merger it reaches in this step while it has room in its stack
    /// and the item behind it would stack onto it, for at most <see cref="HoldFor"/> seconds.
    /// Once let go, the item is not held at the same merger again.
    /// </summary>
    private float HoldAt(Run run, RidingItem item, float at, float to, int i, int k)
    {
        Hold? hold = null;
        float holdAt = 0f;
        float wants = Mathf.Max(at, to);
        foreach (Hold held in run.Holds)
        {
            float heldAt = held.At;
            // On a loop, a hold behind the item is moved one loop length on so it counts as ahead.
            if (run.Loop && heldAt < at - 0.001f) heldAt += run.Total;
            // A hold counts only when the item is at it or not yet past it, and would reach it in
            // this step.
            if (at > heldAt + 0.001f || wants < heldAt) continue;
            hold = held;
            holdAt = heldAt;
            break;
        }
        if (hold == null || !hold.Arch.Stands || !Merging)
        {
            item.HeldBy = null;
            // The left mark is cleared only when no hold is in reach, so an item released at a
            // merger is not held there again while still on it.
            if (hold == null) item.LeftBy = null;
            return to;
        }
        // The same item at the same merger is not held a second time.
        if (hold.Arch == item.LeftBy) return to;
        float now = _now;
        if (item.HeldBy != hold.Arch)
        {
            item.HeldBy = null;
            RidingItem? behind = Behind(run, i, k);
            // A hold starts only when the stack has room and the item behind would stack onto it.
            if (!HasRoom(item) || !Joins(behind, item)) return to;
            item.HeldBy = hold.Arch;
            item.HeldAt = now;
        }
        else if (!HasRoom(item) || now - item.HeldAt >= HoldFor || !Joins(Behind(run, i, k), item))
        {
            // Done holding: it goes, and will not be held again on this same merger.
            item.HeldBy = null;
            item.LeftBy = hold.Arch;
            return to;
        }
        // A held item goes no further than the merger, and never backwards.
        return Mathf.Max(at, Mathf.Min(to, holdAt));
    }

    /// <summary>
    /// The item behind the given one along the run: the one before it on its path, or the last
    /// item of the nearest path behind that carries any.
    /// </summary>
    private static RidingItem? Behind(Run run, int i, int k)
    {
        List<RidingItem> items = run.Paths[i].Items;
        if (k > 0) return items[k - 1];
        int n = run.Paths.Count;
        for (int step = 1; step <= n; step++)
        {
            int j = i - step;
            if (j < 0)
            {
                if (!run.Loop) return null;
                j += n;
            }
            List<RidingItem> behind = run.Paths[j].Items;
            // On a loop the search can come round to the item itself; it is then alone and nothing
            // is behind it.
            if (behind.Count > 0) return behind[behind.Count - 1] == items[k] ? null : behind[behind.Count - 1];
        }
        return null;
    }

    private static bool HasRoom(RidingItem item) =>
        item.Item.m_stack < item.Item.m_shared.m_maxStackSize;

    /// <summary>
    /// Whether the item would stack onto the other: same kind, quality and world level, the
    /// stack not yet full and both coming from the same source.
    /// </summary>
    private bool Joins(RidingItem? item, RidingItem stack)
    {
        // Nothing stacks onto itself, and with merging off no two items stack.
        if (item == null || item == stack || !Merging) return false;
        ItemDrop.ItemData split = item.Item;
        ItemDrop.ItemData onto = stack.Item;
        return split.m_shared.m_maxStackSize > 1 && split.m_shared.m_name == onto.m_shared.m_name
            && split.m_quality == onto.m_quality && split.m_worldLevel == onto.m_worldLevel
            && onto.m_stack < onto.m_shared.m_maxStackSize && item.From == stack.From;
    }

    /// <summary>
    /// Adds the item into the stack it sits on; what does not fit stays on the item.
    /// </summary>
    private bool Merge(RidingItem item, RidingItem into)
    {
        ItemDrop.ItemData onto = into.Item;
        // Only as many as fit move over: 30 onto a stack of 80 with a limit of 100 moves 20 and
        // leaves 10 on the item.
        int moved = Mathf.Min(onto.m_shared.m_maxStackSize - onto.m_stack, item.Item.m_stack);
        onto.m_stack += moved;
        // A stack that grows is held again for its full time.
        into.HeldAt = _now;
        _game.Stacked(into);
        if (moved < item.Item.m_stack)
        {
            item.Item.m_stack -= moved;
            _game.Stacked(item);
            return false;
        }
        Path strip = item.Path;
        _game.Merged(item, into);
        strip.Items.Remove(item);
        return true;
    }

    /// <summary>
    /// Carries an item over the join onto the next belt, when that belt takes it and there is
    /// room for it there. A filter at the join decides which of its strips the item goes on.
    /// </summary>
    private bool HandOver(RidingItem item, Join join, float over)
    {
        Path strip = join.To;
        // Without a filter, the item lands as far past the join's place as it overran the end.
        float place = join.Place + Mathf.Max(over, 0f);
        Belt? filter = join.Filter;
        if (filter != null)
        {
            // The filter's choice is clamped to a valid path index, and the item starts at that
            // path's beginning.
            strip = filter.Paths[Mathf.Clamp(filter.Choose(item), 0, filter.Paths.Length - 1)];
            place = Mathf.Max(over, 0f);
        } else strip = Pick(strip, place, item);
        // An overrun longer than the strip is held to the strip's end.
        place = Mathf.Min(place, strip.Length);
        if (!strip.Belt.Takes(item) || !Room(strip, place, item.Half, item)) return false;
        // On a filter belt's first meter the other strip must be clear there too.
        if (strip.Belt.IsFilter && place < 1f && !Clear(strip.Belt.Paths[1 - strip.Index], place, item.Half, item)) return false;
        Vector3 mid = item.RideMiddle;
        Path runway = item.Path;
        runway.Items.Remove(item);
        runway.Belt.Moved = true;
        Put(item, strip, place, _clock);
        // The item has moved in this step; its drawn place is kept where it was, so it eases
        // over to the new strip's line.
        item.Step = _step;
        // The offset keeps the drawn item where it was, so it eases over to the new strip's line.
        item.Offset += mid - item.RideMiddle;
        if (strip.Belt != runway.Belt) _game.Crossed(item, runway);
        return true;
    }

    /// <summary>
    /// Whether an item of that width may come onto the strip at that meter, clear of every item
    /// near it along the run.
    /// </summary>
    internal static bool Room(Path path, float place, float half, RidingItem? not = null)
    {
        Run? run = path.Run;
        if (run == null) return Clear(path, place, half, not);
        float at = run.Offsets[path.RunIndex] + place;
        for (int i = 0; i < run.Paths.Count; i++)
        {
            float start = run.Offsets[i];
            // Only paths within 6 m of the place are checked for items in the way.
            if (start + run.Paths[i].Length >= at - 6f && start <= at + 6f && !Clear(run.Paths[i], at - start, half, not)) return false;
            // A loop's seam isn't a wall: an opening near it looks across it.
            if (run.Loop && (!Clear(run.Paths[i], at - start + run.Total, half, not) || !Clear(run.Paths[i], at - start - run.Total, half, not))) return false;
        }
        return true;
    }

    private static bool Clear(Path path, float place, float half, RidingItem? not)
    {
        foreach (RidingItem other in path.Items)
            if (other != not && Mathf.Abs(other.Place - place) < other.Half + half + Gap)
                return false;
        return true;
    }

    /// <summary>
    /// Sets the item onto the path, ordered by its place.
    /// </summary>
    internal static void Put(RidingItem item, Path path, float place, long clock)
    {
        // Records when the item came onto this belt; moving between paths of the same belt
        // keeps it.
        if (item.Path == null || item.Path.Belt != path.Belt) item.EnteredAt = clock;
        item.Path = path;
        item.Place = place;
        List<RidingItem> items = path.Items;
        int i = items.Count;
        while (i > 0 && items[i - 1].Place > place) i--;
        items.Insert(i, item);
        path.Belt.Moved = true;
    }

    /// <summary>
    /// How far ahead the ride would take the item, without waiting for anything.
    /// </summary>
    internal static float MoveOn(Path path, float place, float half, float way)
    {
        float ahead = Mathf.Min(place + way, path.Length);
        RidingItem? front = null;
        foreach (RidingItem other in path.Items)
            if (other.Place > place && (front == null || other.Place < front.Place)) front = other;
        if (front != null) ahead = Mathf.Min(ahead, front.Place - (front.Half + half + Gap));
        // The result is never behind the item's own place.
        return Mathf.Max(ahead, place);
    }

    /// <summary>
    /// The nearest meter on the strip, searching outward from <paramref name="place"/>, that
    /// would fit the item; the place itself when nothing is free.
    /// </summary>
    internal static float FreePlace(Path path, float place, float half)
    {
        // Places are tried every 0.05 m, alternately below and above, out to the strip's length on
        // either side.
        for (int i = 0; i * 0.05f <= path.Length; i++)
        {
            float down = place - i * 0.05f;
            float up = place + i * 0.05f;
            if (down >= 0f && Room(path, down, half)) return down;
            if (up <= path.Length && Room(path, up, half)) return up;
        }
        return place;
    }

    private static readonly List<(RidingItem item, float dist)> Nearby = new();

    /// <summary>
    /// Pulls the place back to where an item of that width stays clear of the riding items just
    /// ahead of it. False when one of those is stopped, or when the place pulled back to is
    /// taken by an item behind.
    /// </summary>
    internal static bool RideRoom(Path path, ref float place, float half)
    {
        // Only items within 4 m are looked at.
        Near(path, place, 4f, Nearby);
        float back = 0f;
        foreach ((RidingItem other, float dist) in Nearby)
        {
            if (dist < 0f || dist >= other.Half + half + BeltLoop.Gap) continue;
            if (!Rides(other)) return false;
            // Back is zero or below: the place is pulled back by the largest overlap with a riding
            // item ahead.
            back = Mathf.Min(back, dist - (other.Half + half + BeltLoop.Gap));
        }
        // If the place pulled back to is taken by an item behind, there is no room.
        foreach ((RidingItem other, float dist) in Nearby)
            if (dist < 0f && Mathf.Abs(dist - back) < other.Half + half + BeltLoop.Gap) return false;
        place += back;
        return true;
    }

    /// <summary>
    /// True while an item rides its running belt at no less than half the belt's speed.
    /// </summary>
    private static bool Rides(RidingItem item)
    {
        Belt belt = item.Path.Belt;
        // A stopped belt never counts as carrying an item.
        return belt.Speed > 0f && item.Speed >= 0.5f * belt.Speed;
    }

    /// <summary>
    /// Gathers into <paramref name="found"/> the items within <paramref name="reach"/> meters of the
    /// meter, with their signed distance along the run; a loop's distances are measured across the
    /// seam the shorter way.
    /// </summary>
    internal static void Near(Path path, float place, float reach, List<(RidingItem item, float dist)> found)
    {
        found.Clear();
        Run? run = path.Run;
        if (run == null)
        {
            foreach (RidingItem other in path.Items)
                if (Mathf.Abs(other.Place - place) < reach) found.Add((other, other.Place - place));
            return;
        }
        float at = run.Offsets[path.RunIndex] + place;
        for (int i = 0; i < run.Paths.Count; i++)
            foreach (RidingItem other in run.Paths[i].Items)
            {
                float dist = run.Offsets[i] + other.Place - at;
                // A loop's distances are signed across the seam, whichever way is shorter.
                if (run.Loop && dist > run.Total / 2f) dist -= run.Total;
                else if (run.Loop && dist < -run.Total / 2f) dist += run.Total;
                if (Mathf.Abs(dist) < reach) found.Add((other, dist));
            }
    }
}
