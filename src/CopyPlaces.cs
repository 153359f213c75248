using System;
using System.Collections.Generic;

namespace ConveyorBelts;

/// Where a copied load goes next frame, from positions this frame only.
internal static class CopyPlaces
{
    /// <summary>
    /// Tolerance as a fraction of the speed: with speed 2 a copy within 0.5 of its guess counts as
    /// in place.
    /// </summary>
    public const float Error = 0.25f;

    private static readonly List<int> Order = new List<int>();

    /// Runs sorted furthest ahead first on each path: each moves on no further than the one ahead of it.
    public static void MoveOn(List<Runs.Record> records, float way,
                              List<float> into)
    {
        into.Clear();
        for (int i = 0; i < records.Count; i++) into.Add(records[i].Place);
        Order.Clear();
        for (int i = 0; i < records.Count; i++) Order.Add(i);
        // Groups records by path, ascending, and within a path puts the largest place first, so
        // each record is visited right after the one ahead of it.
        Order.Sort((a, b) => records[a].Path == records[b].Path
            ? records[b].Place.CompareTo(records[a].Place)
            : records[a].Path.CompareTo(records[b].Path));
        int path = -1;
        float ahead = 0f;
        foreach (int i in Order)
        {
            Runs.Record r = records[i];
            float go = r.Moving ? way : 0f;
            // A run may not move further than the run ahead moved this frame, so copies never
            // overtake or close a gap the leader did not open; a stopped leader holds everything
            // behind it.
            if (r.Path == path && go > ahead) go = ahead;
            path = r.Path;
            ahead = go;
            // Written back at the record's own index, so the output lines up with the input list
            // whatever the sort order.
            into[i] = r.Place + go;
        }
    }

    /// The copy is in place when it lies within a fraction of a step of the guess; no exact
    /// comparison is trusted.
    public static bool Near(float guess, float copy, float speed) =>
        Math.Abs(guess - copy) < speed * Error;

    /// Pairs on the same run whose order by at and by place disagree.
    public static void Flipped(List<(int run, float at, float place)> items, HashSet<int> into)
    {
        into.Clear();
        for (int i = 0; i < items.Count; i++)
        for (int j = i + 1; j < items.Count; j++)
        {
            var a = items[i];
            var b = items[j];
            // Equal places are never flipped; a pair counts only when the sign of the difference
            // in at and in place disagree, and both members are added.
            if (a.run != b.run || a.place == b.place ||
                ((a.at - b.at > 0f) == (a.place - b.place > 0f))) continue;
            into.Add(i);
            into.Add(j);
        }
    }
}
