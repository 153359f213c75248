using BepInEx.Configuration;
using HarmonyLib;
using Logger = Jotunn.Logger;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ConveyorBelts
{
    /// A cooking station and the fire under it snap into place beside a kitchen link and turn to
    /// its chef, like a belt. Vanilla only snaps a placed piece against one already down, and only
    /// to the same kind, so there is nothing to click onto.
    internal static class StationSnap
    {
        /// <summary>
        /// Read on every snap query; left null when the config is never bound, and the null check
        /// in SnapToPlace then lets snapping run.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        private const float SnapReach = 1f;
        private const string GhostPoint = "ConveyorBelts_StationPoint";
        private const string PlacePoint = "ConveyorBelts_StationPlace";

        // Player's own list of pieces in reach of the ghost. Read through AccessTools so a moved
        // list degrades to no snapping.
        private static AccessTools.FieldRef<Player, List<Piece>> _nearPieces;

        // Links already tried in one snap query. The query runs on the main thread only and
        // clears it before returning, so a shared buffer is safe.
        private static readonly HashSet<Piece> Seen = new HashSet<Piece>();

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Building", "SnapToKitchenLinks", true,
                "A cooking station, iron cooking station, oven, fermenter, cauldron, mead ketill " +
                "or food preparation table, and the fire under it, snap into place beside a kitchen " +
                "link and turn to its chef. Off: they place freely there too.");
        }

        public static void Patch(Harmony harmony)
        {
            // The full parameter list picks the one overload the postfix's ref a and b match; if
            // the shape differs, the patch is skipped rather than applied to the wrong method.
            MethodInfo find = AccessTools.Method(typeof(Player), "FindClosestSnapPoints",
                new[] { typeof(Transform), typeof(float), typeof(Transform).MakeByRefType(),
                        typeof(Transform).MakeByRefType(), typeof(List<Piece>) });
            FieldInfo buffer = AccessTools.Field(typeof(Player), "m_tempPieces");
            if (find == null || find.ReturnType != typeof(bool) ||
                buffer == null || buffer.FieldType != typeof(List<Piece>))
            {
                Logger.LogWarning("StationSnap: Player.FindClosestSnapPoints or m_tempPieces not found. Food stations will not snap to kitchen links.");
                return;
            }

            // A field ref reads the private list without reflection cost on each query.
            _nearPieces = AccessTools.FieldRefAccess<Player, List<Piece>>(buffer);
            harmony.Patch(find,
                postfix: new HarmonyMethod(typeof(StationSnap), nameof(SnapToPlace)) { priority = 600 });
        }

        // A station or its fire may land beside any link on which its kind has a place, and turn
        // to the link's chef. The nearest free place wins; a place where the same piece already
        // stands is skipped. The fire needs a place for a station carrying it.
        private static void SnapToPlace(Player __instance, Transform ghost,
                                        ref Transform a, ref Transform b, ref bool __result, bool __runOriginal)
        {
            // When a prefix skipped the original, its result is left alone.
            if (!__runOriginal || Enabled?.Value == false || !ghost) return;

            string prefab = Utils.GetPrefabName(ghost.gameObject);
            // A fire yields the stations it can carry; an empty list means the ghost is a station
            // itself or something that never snaps here.
            List<string> under = StationPlace.StationsOfFire(prefab).ToList();
            if (under.Count == 0 && !Food(prefab)) return;

            KitchenLink best = null;
            StationPlace.Spot spot = default;
            // Starting at SnapReach keeps any place 1 m or more across from winning, so a far link
            // never pulls the ghost.
            float nearest = SnapReach;
            Seen.Clear();
            List<Piece> near = _nearPieces(__instance);
            foreach (Piece link in near)
            {
                // Seen.Add skips a piece listed twice, so no link is weighed twice.
                if (!link || !Seen.Add(link) || !link.TryGetComponent(out KitchenLink kitchen)) continue;
                string station = under.Count == 0 ? prefab : StationFor(kitchen, under, near, ghost.position);
                if (station == null || !kitchen.PlaceOf(station, out StationPlace.Spot place)) continue;

                Vector3 mark = kitchen.transform.TransformPoint(place.Position);
                // Only horizontal distance counts, so a ghost held above or below the place still
                // finds it.
                float across = Flat(mark, ghost.position);
                // A strict test keeps the first of two equally near places.
                if (across >= nearest || Taken(near, prefab, mark)) continue;
                nearest = across;
                best = kitchen;
                spot = place;
            }
            Seen.Clear();
            if (!best) return;

            // The ghost turns before the pair is returned, so the game's position alignment keeps
            // this angle.
            ghost.rotation = best.transform.rotation * spot.Rotation;
            a = Child(ghost, GhostPoint);   // vanilla's pair aligns its two positions: both sit on the place
            // Zero offset puts the ghost's own point at its pivot, so the pivot lands on the
            // place.
            a.localPosition = Vector3.zero;
            b = Child(best.transform, PlacePoint);
            // Reset each time because the kept child is shared by every spot on the same link.
            b.localPosition = spot.Position;
            __result = true;
        }

        /// The station a fire goes under on this link: one of its kinds already standing on its
        /// place here, failing that the kind whose place is nearest the ghost.
        private static string StationFor(KitchenLink kitchen, List<string> under, List<Piece> near,
                                         Vector3 ghost)
        {
            string closest = null;
            float across = float.MaxValue;
            foreach (string name in under)
            {
                if (!kitchen.PlaceOf(name, out StationPlace.Spot place)) continue;

                foreach (Piece piece in near)
                {
                    // A finite Miss means the standing station sits on its place, so the fire
                    // follows it over a nearer kind.
                    if (piece && Utils.GetPrefabName(piece.gameObject) == name
                        && !float.IsInfinity(place.Miss(kitchen.transform.InverseTransformPoint(
                            piece.transform.position)))) return name;
                }
                float distance = Flat(kitchen.transform.TransformPoint(place.Position), ghost);
                // Ties keep the kind listed first.
                if (distance >= across) continue;
                across = distance;
                closest = name;
            }
            return closest;
        }

        private static float Flat(Vector3 p, Vector3 q) =>
            Vector2.Distance(new Vector2(p.x, p.z), new Vector2(q.x, q.z));

        private static bool Food(string prefab)
        {
            // No scene means no prefab to look at, and the ghost is then treated as not food.
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            return go && FoodStation.On(go);
        }

        // True when the same piece already stands where the ghost would.
        private static bool Taken(List<Piece> near, string name, Vector3 place)
        {
            foreach (Piece piece in near)
            {
                if (piece && Utils.GetPrefabName(piece.gameObject) == name &&
                    Vector3.Distance(piece.transform.position, place) < 0.05f) return true;
            }
            return false;
        }

        /// A kept child of its wanted place, so the transform the game reads for the position and
        /// this one for the angle always move together.
        private static Transform Child(Transform parent, string name)
        {
            // Found by name, so repeated snaps reuse one child rather than adding a new one each
            // query.
            Transform found = parent.Find(name);
            if (found) return found;

            found = new GameObject(name).transform;
            found.SetParent(parent, false);
            return found;
        }
    }
}
