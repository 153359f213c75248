using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace ConveyorBelts
{
    /// <summary>
    /// Ropes between rope-drive posts. Two posts are tied when each has saved
    /// the other, and a tied pair links their power nodes, so power fed into
    /// either post reaches the network of the other.
    /// </summary>
    internal static class RopeDrive
    {
        /// <summary>
        /// What a post saved about its first rope when there was still only one.
        /// Kept so the owner can clear it from posts saved by older builds.
        /// </summary>
        public const string OldPartnerKey = "vcb_rope_partner";
        /// <summary>
        /// The position saved beside the old single partner, cleared together with it so no half of
        /// the old pair is left behind.
        /// </summary>
        public const string OldPartnerPosKey = "vcb_rope_partner_pos";

        // One key per rope; a post can carry three.
        public static readonly string[] PartnerKeys =
        {
            "vcb_rope_0", "vcb_rope_1", "vcb_rope_2",
        };
        /// <summary>
        /// Slot i of these keys belongs with slot i of PartnerKeys: the Top of the partner saved
        /// there, read back to tell whether that partner still stands where it stood.
        /// </summary>
        public static readonly string[] PartnerPosKeys =
        {
            "vcb_rope_pos_0", "vcb_rope_pos_1", "vcb_rope_pos_2",
        };

        /// <summary>
        /// Wheel-to-wheel length in metres, kept between 1 and 50 and set only by an admin. A
        /// change redecides every rope at the next tick, so posts now too far apart lose theirs.
        /// </summary>
        public static ConfigEntry<float> Range;

        /// <summary>
        /// The post waiting for the second one of a rope being tied. Local only:
        /// a placement belongs to one player.
        /// </summary>
        public static RopeDrivePost Waiting;

        // How often the network is redecided. Posts can be built, destroyed and
        // move between zones, and every peer has to reach the same network.
        private const float Interval = 1f;

        // A rope is grey until its other end saves it back. How long a player can
        // wait for a rope they are still lifting, on either side.
        private const float OneSidedGrace = 10f;

        // How long a partner in a loaded zone may be missing before its rope is
        // dropped.
        private const float MissingGrace = 30f;

        // Scratch list of the objects searched in PostAt, kept so the search
        // does not allocate a new one each time.
        private static readonly List<ZDO> Near = new List<ZDO>();

        /// <summary>
        /// Set by anything that can change the ropes, so the next tick redecides at once instead of
        /// waiting out the interval.
        /// </summary>
        private static bool _dirty;
        private static float _next;

        /// <summary>
        /// Prefab hash a ZDO must carry to count as a rope-drive post. A rebuilt post keeps it
        /// under a new ZDOID.
        /// </summary>
        private static readonly int PostHash = "piece_ropedrivepost".GetStableHashCode();

        public static void Bind(ConfigFile config)
        {
            Range = config.Bind(
                "Power",
                "RopeDriveRange",
                16f,
                new ConfigDescription(
                    "Longest rope between two rope-drive posts, in metres, wheel to wheel.",
                    new AcceptableValueRange<float>(1f, 50f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // A shorter range has to cut ropes that are now too long without waiting for the next
            // interval.
            Range.SettingChanged += (s, e) => MarkDirty();
        }

        public static void MarkDirty()
        {
            _dirty = true;
        }

        public static void Tick()
        {
            // Runs at most once a second unless something marked the ropes dirty; the dirty flag
            // is cleared before the work so a mark made during it is kept for the next tick.
            if (!_dirty && Time.time < _next)
            {
                return;
            }
            _dirty = false;
            _next = Time.time + Interval;

            // Posts whose view was destroyed without OnDestroy running are dropped here, before
            // they can be read as live partners.
            All.RemoveAll(p => p == null || !p.NView.IsValid());
            if (All.Count == 0) return;

            Refresh();
        }

        private static List<RopeDrivePost> All => RopeDrivePost.All;

        private static void Refresh()
        {
            // Keyed by ZDOID so a saved partner can be matched to a loaded post; a post not found
            // here is in a zone that is not loaded, or gone.
            var byId = new Dictionary<ZDOID, RopeDrivePost>();
            foreach (var q in All) byId[q.Id] = q;

            // What every post has saved now, before anything is repaired, so
            // that the handshake is decided on the same data by every peer.
            var saved = new Dictionary<ZDOID, List<KeyValuePair<ZDOID, Vector3>>>();
            // Read once, before the owner repairs anything, so every later step works on the same
            // data.
            foreach (var q in All) saved[q.Id] = q.Saved();

            // The owner repairs its own ZDOs: a post saved the position its
            // partner had, and the partner has been rebuilt or gone missing
            // since. Nobody else writes these keys.
            float range = Range.Value;
            foreach (var p in All)
            {
                if (!p.NView.IsOwner()) continue;

                var list = new List<KeyValuePair<ZDOID, Vector3>>(saved[p.Id]);
                bool changed = false;
                // Walks from the end so that RemoveAt leaves the entries not yet visited in place.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var entry = list[i];
                    ZDO zdo = ZDOMan.instance.GetZDO(entry.Key);
                    // The partner still stands on its saved Top under the same ZDOID: nothing to
                    // repair.
                    if (IsPostAt(zdo, entry.Value)) continue;

                    // The partner is still there, under another ZDOID: it was
                    // rebuilt in the same spot, and the rope follows it.
                    var id = PostAt(entry.Value);
                    if (id != ZDOID.None)
                    {
                        // The new ZDOID may already be saved in another slot, and then this entry
                        // would be a second rope to the same post, so it is removed instead.
                        if (!list.Exists(e => e.Key == id)) list[i] = new KeyValuePair<ZDOID, Vector3>(id, entry.Value);
                        else list.RemoveAt(i);
                        changed = true;
                        Logger.LogInfo($"Rope-drive post {p.Id}: partner {entry.Key} is post {id} now");
                    }
                }

                // Count before the drops, so the save below runs only when something was dropped
                // or repaired.
                int before = list.Count;
                list.RemoveAll(e =>
                {
                    if (byId.TryGetValue(e.Key, out var partner) &&
                        IsPostAt(partner.NView.GetZDO(), e.Value))
                    {
                        p.MissingSince.Remove(e.Key);

                        // Itself, or out of range because someone pulled the
                        // posts apart: the rope is dropped.
                        if (partner == p || Vector3.Distance(p.Top.position, partner.Top.position) > range + 0.01f)
                        {
                            Logger.LogInfo($"Rope-drive post {p.Id}: partner {e.Key} is itself or out of range, rope dropped");
                            return true;
                        }

                        // A half-made rope is kept while the partner has time
                        // to save it back. It does not drive until both posts
                        // save each other.
                        if (saved[partner.Id].Exists(x => x.Key == p.Id))
                        {
                            p.OneSidedSince.Remove(e.Key);
                            return false;
                        }

                        if (!p.OneSidedSince.TryGetValue(e.Key, out float since))
                        {
                            // First pass that finds the rope one-sided starts its clock; the rope
                            // is kept for OneSidedGrace seconds, 10 s, after that.
                            p.OneSidedSince[e.Key] = since = Time.time;
                        }
                        if (Time.time - since <= OneSidedGrace) return false;

                        p.OneSidedSince.Remove(e.Key);
                        Logger.LogInfo($"Rope-drive post {p.Id}: partner {e.Key} saved it not for {OneSidedGrace:0} s " +
                            $"(it saves {string.Join(", ", saved[partner.Id].ConvertAll(x => x.Key.ToString()))}), rope dropped");
                        return true;
                    }

                    // Another zone. It may just not be loaded, and the network
                    // must not fall apart every time someone looks away.
                    if (IsPostAt(ZDOMan.instance.GetZDO(e.Key), e.Value) ||
                        !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(e.Value)))
                    {
                        p.MissingSince.Remove(e.Key);
                        return false;
                    }
                    // The zone is loaded but no post stands at the saved Top. The clock starts
                    // once and the rope goes only after MissingGrace, 30 s.
                    if (!p.MissingSince.TryGetValue(e.Key, out float missing))
                    {
                        p.MissingSince[e.Key] = missing = Time.time;
                        Logger.LogInfo($"Rope-drive post {p.Id}: partner {e.Key} is missing, the rope waits {MissingGrace:0} s for it");
                    }
                    if (Time.time - missing <= MissingGrace) return false;

                    p.MissingSince.Remove(e.Key);
                    Logger.LogInfo($"Rope-drive post {p.Id}: partner {e.Key} missing for {MissingGrace:0} s, rope dropped");
                    return true;
                });

                // Only the owner reaches here, so only the owner ever writes the rope keys of its
                // ZDO.
                if (changed || list.Count != before) p.Save(list);
            }

            // Who each post is really tied to, from the saves as they were read,
            // counting only partners that still stand where they were saved.
            var of = new Dictionary<ZDOID, List<ZDOID>>();
            foreach (var q in saved)
            {
                // A partner that has moved or been rebuilt is left out here, even on the owner,
                // until its repaired save is read on a later pass.
                of[q.Key] = q.Value
                    .FindAll(e => IsPostAt(ZDOMan.instance.GetZDO(e.Key), e.Value))
                    .ConvertAll(e => e.Key);
            }

            var ropes = new Dictionary<RopeDrivePost, List<RopeDrivePost>>();
            foreach (var p in All) ropes[p] = new List<RopeDrivePost>();
            // Ropes keeps only pairs saved both ways, and only between posts in byId, so a pair
            // with an end outside it would throw here.
            foreach (var r in Ropes(of))
            {
                var a = byId[r.Key];
                var b = byId[r.Value];
                ropes[a].Add(b);
                ropes[b].Add(a);
            }

            bool structure = false;
            foreach (var p in All)
            {
                var want = ropes[p];

                // A post's ropes are redrawn only when its list of partners or their order has
                // changed.
                bool same = want.Count == p.Ropes.Count;
                for (int i = 0; same && i < want.Count; i++) same = want[i] == p.Ropes[i];
                if (!same) p.SetRopes(want);

                var links = want.ConvertAll(q => q.Node);
                // Power links are compared in the same order, so the power network is rebuilt only
                // when a link really changed.
                bool sameLinks = links.Count == p.Node.Links.Count;
                for (int i = 0; sameLinks && i < links.Count; i++) sameLinks = links[i] == p.Node.Links[i];
                if (sameLinks) continue;

                p.Node.Links.Clear();
                p.Node.Links.AddRange(links);
                structure = true;
            }
            if (structure) PowerNetwork.MarkDirty();
        }

        /// <summary>
        /// Every pair in which each post saved the other: one rope per pair.
        /// The result is in an order every peer agrees on, because
        /// PowerNetwork.Rebuild has to be deterministic.
        /// </summary>
        public static List<KeyValuePair<ZDOID, ZDOID>> Ropes(Dictionary<ZDOID, List<ZDOID>> lists)
        {
            // For each of a post's saved partners, a rope exists only when that partner's list
            // names the post back.
            var ropes = new List<KeyValuePair<ZDOID, ZDOID>>();
            foreach (var p in lists)
            {
                foreach (var other in p.Value)
                {
                    // Saved both ways, and counted once: from the lower of the
                    // two ZDOIDs. ZDOID compares both parts, so the order is the
                    // same on every peer.
                    if (p.Key.CompareTo(other) >= 0 || !lists.TryGetValue(other, out var back)) continue;
                    if (back.Contains(p.Key)) ropes.Add(new KeyValuePair<ZDOID, ZDOID>(p.Key, other));
                }
            }
            // Sorted by lower ZDOID and then by higher, so the order does not hang on dictionary
            // order and is the same on every peer.
            ropes.Sort((x, y) => x.Key != y.Key ? x.Key.CompareTo(y.Key) : x.Value.CompareTo(y.Value));
            return ropes;
        }

        // A post whose ZDO prefab is the post's, and which still has its Top
        // within ten centimetres of a saved Top. The top of the pole is the
        // anchor of its rope, so a post that was moved is a new anchor.
        private static bool IsPostAt(ZDO zdo, Vector3 top)
        {
            // Top is 2.55 m up the post's own up axis, so a tilted post is checked at its tilted
            // Top. 0.01 is a squared distance: within 0.1 m.
            return zdo != null && zdo.GetPrefab() == PostHash &&
                (zdo.GetPosition() + zdo.GetRotation() * new Vector3(0f, RopeDrivePostPiece.TopY, 0f) - top).sqrMagnitude < 0.01f;
        }

        // The post whose Top is at this spot, searched in the zone of the spot.
        private static ZDOID PostAt(Vector3 top)
        {
            Near.Clear();
            // Searches only the zone the saved Top lies in, so a post rebuilt across a zone border
            // is not found here.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(top), new SimulationDistance(0, 0, false), Near, null);
            foreach (var zdo in Near)
            {
                if (IsPostAt(zdo, top)) return zdo.m_uid;
            }
            return ZDOID.None;
        }

        /// <summary>
        /// Adds the other post to a save. False if it is there already or there
        /// is no room for it.
        /// </summary>
        public static bool TryAdd(List<KeyValuePair<ZDOID, Vector3>> list, ZDOID other, Vector3 otherPos)
        {
            // The full-post check counts every saved rope, so a duplicate tie of an existing
            // partner fails before the count matters.
            if (list.Exists(e => e.Key == other) || list.Count >= RopeDrivePost.MaxRopes) return false;
            list.Add(new KeyValuePair<ZDOID, Vector3>(other, otherPos));
            return true;
        }

        /// <summary>
        /// Unity-free test of which pairs are ropes, and of a full post taking
        /// no more. Null when it passes.
        /// </summary>
        public static string SelfTest()
        {
            // The first part of each ZDOID sorts first, so a, b and c come before d, and the
            // expected ropes are a-b, a-c, a-d in that order.
            var a = new ZDOID(1, 1); var b = new ZDOID(1, 2); var c = new ZDOID(1, 3);
            var d = new ZDOID(2, 1); var e = new ZDOID(2, 2); var f = new ZDOID(2, 3);
            var g = new ZDOID(3, 1);

            var of = new Dictionary<ZDOID, List<ZDOID>>
            {
                [d] = new List<ZDOID> { a },
                [a] = new List<ZDOID> { b, c, d },     // a full post: three ropes at once
                [b] = new List<ZDOID> { a },
                [c] = new List<ZDOID> { a, e },        // c saves e, e does not save c: not a rope
                [e] = new List<ZDOID>(),
                [f] = new List<ZDOID> { a },           // a does not save f: not a rope
                [g] = new List<ZDOID> { new ZDOID(9, 9) },
            };

            var r = Ropes(of);
            // Three ropes: a-b, a-c and a-d. c-e, f-a and g are left out.
            bool ok = r.Count == 3 && r[0].Key == a && r[0].Value == b && r[1].Value == c && r[2].Value == d;

            var list = new List<KeyValuePair<ZDOID, Vector3>>();
            // b twice, then c and d fill the post's three slots, so f is refused for room.
            ok &= TryAdd(list, b, Vector3.zero) &&
                  !TryAdd(list, b, Vector3.zero) &&
                  TryAdd(list, c, Vector3.zero) &&
                  TryAdd(list, d, Vector3.zero) &&
                  !TryAdd(list, f, Vector3.zero) &&
                  list.Count == RopeDrivePost.MaxRopes;

            // Null means the test passed; otherwise the counts found are returned to be reported.
            return ok ? null : $"{r.Count} ropes, {list.Count} saved on a full post";
        }
    }
}
