using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConveyorBelts
{
    // A conveyor needs a power mill in the same network to work.
    // A network is every conveyor in contact with the others, joined by links.
    // The whole grid is taken apart and put together again whenever a node appears
    // or goes away, which happens when a piece is built or broken.
    internal static class PowerNetwork
    {
        // How close a snap point has to be to another one to count as touching.
        // Pieces that meet are often not exactly flush.
        public const float Touch = 0.1f;

        // Between changes, look again in case a piece was broken some way we did not
        // hear about.
        private const float SafetyInterval = 3f;

        private static bool _dirty;
        private static float _nextRebuild;

        private static readonly List<PowerNode> Nodes = new List<PowerNode>();
        private static readonly List<Vector3[]> Points = new List<Vector3[]>();
        private static readonly Dictionary<PowerNode, int> Index = new Dictionary<PowerNode, int>();

        public static void Add(PowerNode node) { Nodes.Add(node); _dirty = true; }
        public static void Remove(PowerNode node) { if (Nodes.Remove(node)) _dirty = true; }
        public static void MarkDirty() => _dirty = true;

        public static void Tick()
        {
            if (!_dirty && Time.time < _nextRebuild) return;
            Rebuild();
        }

        // Boosts are given before the power is added up, since what a mill
        // gives depends on its boost.
        private static void Rebuild()
        {
            _dirty = false;
            // Even a rebuild that was forced by a change pushes the next safety rebuild back a
            // full interval.
            _nextRebuild = Time.time + SafetyInterval;
            // Unity destroyed objects compare false, so this drops nodes that were destroyed
            // without Remove being called.
            Nodes.RemoveAll(n => !n);
            Points.Clear();
            Index.Clear();
            for (int i = 0; i < Nodes.Count; i++)
            {
                Points.Add(Nodes[i].SnapPositions());
                Index[Nodes[i]] = i;
            }
            // Pieces joined by a link or touching are one group.
            var touching = Touching(Points);
            var group = Group(Points.Count, touching);
            var neighbours = new List<int>[Nodes.Count];
            for (int i = 0; i < Nodes.Count; i++) neighbours[i] = new List<int>();
            foreach (var (a, b) in touching)
            {
                neighbours[a].Add(b);
                neighbours[b].Add(a);
            }
            // Linked pieces are joined whatever the distance between their snap points.
            for (int i = 0; i < Nodes.Count; i++)
            {
                foreach (var other in Nodes[i].Links)
                {
                    // A link to a piece that is destroyed or not registered is skipped, so it
                    // never joins two groups.
                    if (!other || !Index.TryGetValue(other, out var j)) continue;
                    Union(group, i, j);
                    neighbours[i].Add(j);
                    neighbours[j].Add(i);
                }
            }
            // Drop floors that touch each other form one platform. Only the first
            // one in each platform uses power.
            Points.Clear();
            var drops = new List<int>();
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (Nodes[i].Kind != PowerKind.DropFloor) continue;
                drops.Add(i);
                Points.Add(Nodes[i].SnapPositions());
            }
            var floors = Group(Points);
            var billed = new HashSet<int>();
            for (int i = 0; i < drops.Count; i++)
                if (floors[i] == i) billed.Add(drops[i]);
            GiveBoosts(neighbours);
            var networks = new Dictionary<int, Network>();
            for (int i = 0; i < Nodes.Count; i++)
            {
                int g = Find(group, i);
                if (!networks.TryGetValue(g, out var network)) networks[g] = network = new Network();
                var node = Nodes[i];
                // Drop floors that are not billed add nothing to Used, but they still join the
                // network and read its state.
                if (node.Kind != PowerKind.DropFloor || billed.Contains(i))
                    network.Used += PowerConfig.CostOf(node) * node.CostScale;
                if (node.Kind == PowerKind.PowerMill)
                {
                    network.Given += node.Output * node.Boost;
                    network.Mills++;
                }
                node.Net = network;
            }
        }

        // Which pieces an upgrader can boost.
        public static bool TakesBoost(PowerKind kind) =>
            kind == PowerKind.Belt || kind == PowerKind.Ramp || kind == PowerKind.Corner ||
            kind == PowerKind.ItemFilter || kind == PowerKind.Grinder ||
            kind == PowerKind.Link || kind == PowerKind.PowerMill;

        // Each piece is boosted by the nearest upgrader that still has room, the
        // level is shown by a mark it carries, and boosts do not stack.
        private static void GiveBoosts(List<int>[] neighbours)
        {
            var upgraders = new List<int>();
            // The old boost is kept so that belt speeds and marks are only touched on nodes whose
            // value actually changed.
            var was = new float[Nodes.Count];
            for (int i = 0; i < Nodes.Count; i++)
            {
                var node = Nodes[i];
                was[i] = node.Boost;
                node.Boost = 1f;
                node.BoostedBy = null;
                node.Steps = 0;
                node.Boosting = 0;
                if (node.Kind == PowerKind.Upgrader) upgraders.Add(i);
            }
            if (upgraders.Count > 0) Pick(neighbours, upgraders);
            for (int i = 0; i < Nodes.Count; i++)
            {
                var node = Nodes[i];
                if (node.Boost != was[i]) node.SetSpeed();
                var level = node.BoostedBy ? node.BoostedBy.Level : 0;
                if (level != node.MarkLevel) UpgraderLook.SetMark(node, level);
            }
        }

        // Nearest first, and things further off only count the pieces that were not
        // reached from anywhere nearer.
        private static void Pick(List<int>[] neighbours, List<int> upgraders)
        {
            var at = new Vector3[Nodes.Count];
            for (int i = 0; i < Nodes.Count; i++) at[i] = Nodes[i].transform.position;
            var reach = new List<(int Steps, float Off, int Node, int By)>();
            var steps = new int[Nodes.Count];
            var queue = new Queue<int>();
            foreach (int by in upgraders)
            {
                // A fresh breadth-first search from each upgrader. Steps is the hop count through
                // neighbours, and -1 means not yet reached.
                for (int i = 0; i < steps.Length; i++) steps[i] = -1;
                steps[by] = 0;
                queue.Enqueue(by);
                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
                    foreach (int next in neighbours[current])
                        if (steps[next] < 0) { steps[next] = steps[current] + 1; queue.Enqueue(next); }
                    // Pieces that cannot take a boost still pass the search on, so an upgrader can
                    // reach past them.
                    if (TakesBoost(Nodes[current].Kind))
                        reach.Add((steps[current], Vector3.Distance(at[current], at[by]), current, by));
                }
            }
            // Ordering: fewest hops first, then the shorter straight-line distance, then position.
            // Given the same layout, the same upgrader always wins.
            reach.Sort((a, b) =>
            {
                int c = a.Steps.CompareTo(b.Steps);
                if (c == 0) c = a.Off.CompareTo(b.Off);
                // Two upgraders an equal way away do not depend on which was placed
                // first, so the boost does not change after things are rebuilt.
                if (c == 0) c = ComparePosition(at[a.Node], at[b.Node]);
                if (c == 0) c = ComparePosition(at[a.By], at[b.By]);
                return c;
            });
            int cap = UpgraderConfig.Pieces.Value;
            foreach (var (hops, off, node, by) in reach)
            {
                var target = Nodes[node];
                var source = Nodes[by];
                // The first entry in sorted order wins. An upgrader that is already full at cap
                // skips every later candidate, so that piece can fall to a further upgrader.
                if (target.BoostedBy || source.Boosting >= cap) continue;
                target.BoostedBy = source;
                target.Boost = UpgraderConfig.Boost(source.Level);
                target.Steps = hops;
                source.Boosting++;
            }
        }

        internal static int ComparePosition(Vector3 a, Vector3 b)
        {
            int c = a.x.CompareTo(b.x);
            if (c == 0) c = a.y.CompareTo(b.y);
            if (c == 0) c = a.z.CompareTo(b.z);
            return c;
        }

        // Which group each piece belongs to, given its snap points.
        public static int[] Group(IList<Vector3[]> points) => Group(points.Count, Touching(points));

        private static int[] Group(int count, List<(int, int)> touching)
        {
            var parent = new int[count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            foreach (var (a, b) in touching) Union(parent, a, b);
            // Every entry is flattened to its root, so callers can compare the results directly
            // without calling Find.
            for (int i = 0; i < parent.Length; i++) parent[i] = Find(parent, i);
            return parent;
        }

        private static List<(int, int)> Touching(IList<Vector3[]> points)
        {
            var touching = new List<(int, int)>();
            var pairs = new HashSet<long>();
            // Cells are Touch wide, so looking only at the points in neighbouring
            // cells covers everything within Touch.
            var index = new Dictionary<Vector3Int, List<KeyValuePair<int, Vector3>>>();
            for (int i = 0; i < points.Count; i++)
            {
                foreach (var p in points[i])
                {
                    // Dividing by Touch makes each cell Touch wide. Two points within Touch of
                    // each other can then be at most one cell apart on each axis.
                    var cell = Vector3Int.FloorToInt(p / Touch);
                    for (int x = -1; x <= 1; x++)
                        for (int y = -1; y <= 1; y++)
                            for (int z = -1; z <= 1; z++)
                            {
                                if (!index.TryGetValue(cell + new Vector3Int(x, y, z), out var near)) continue;
                                foreach (var other in near)
                                {
                                    if (other.Key == i) continue;
                                    if ((other.Value - p).sqrMagnitude > Touch * Touch) continue;
                                    // Each unordered pair is recorded once, keyed by the earlier
                                    // index times the count plus the later one, so a pair whose
                                    // points touch at more than one spot still gives one entry.
                                    if (pairs.Add((long)other.Key * points.Count + i)) touching.Add((other.Key, i));
                                }
                            }
                    // A point goes into the index only after it has been compared, so it is never
                    // matched against itself or against points from its own piece that came later.
                    if (!index.TryGetValue(cell, out var list)) index[cell] = list = new List<KeyValuePair<int, Vector3>>();
                    list.Add(new KeyValuePair<int, Vector3>(i, p));
                }
            }
            return touching;
        }

        private static int Find(int[] parent, int i)
        {
            // Path halving: each step points a node at its grandparent, which keeps later lookups
            // short.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            a = Find(parent, a);
            b = Find(parent, b);
            // The smaller index always becomes the root, so a group is named after its lowest
            // member. The drop floor billing relies on this when it checks floors[i] == i.
            if (a != b) parent[Mathf.Max(a, b)] = Mathf.Min(a, b);
        }

        // Pieces 0, 1 and 3 touch, one of them slightly off the join, and must end up
        // in one group. Pieces 2 and 4 lie just too far apart to touch.
        public static string SelfTest()
        {
            var parts = new List<Vector3[]>
            {
                new[] { new Vector3(-1, -0.1f, -1), new Vector3(1, -0.1f, -1), new Vector3(0, -0.1f, 1), new Vector3(1, -0.1f, 1) },
                new[] { new Vector3(0, -0.1f, 1), new Vector3(1, -0.1f, 1), new Vector3(1, -0.1f, 3) },
                new[] { new Vector3(10, -0.1f, 10) },
                new[] { new Vector3(1.0004f, -0.1f, 2.9998f), new Vector3(2, -0.1f, 3) },
                new[] { new Vector3(10.15f, -0.1f, 10) }
            };
            var result = Group(parts);
            var ok = result[0] == result[1] && result[1] == result[3] &&
                     result[2] != result[0] && result[4] != result[2];
            // A null result means the test passed. Otherwise it returns the group array for
            // diagnosis.
            return ok ? null : "groups " + string.Join(",", result);
        }

        public class Network
        {
            public float Used;
            public float Given;
            public int Mills;

            /// <summary>
            /// The 0.001 slack keeps float rounding from stopping a network whose supply exactly
            /// matches its use.
            /// </summary>
            public bool Powered => Given >= Used - 0.001f;
        }
    }
}
