using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ConveyorBelts;

// A smelter whose output point is over a belt puts its output onto that belt. What the
// belt can't take yet is held in the smelter's ZDO and put on later, one at a time,
// and the smelter doesn't count as active while it holds anything.
internal static class BeltFull
{
    private static readonly AccessTools.FieldRef<Smelter, ZNetView> View
        = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
    private static readonly HashSet<Smelter> Holding = new();

    // What each waiting smelter was last seen holding, so the tick below can keep
    // Wait.Half up to date without doing the recipe lookup on every frame.
    private sealed class Spotted
    {
        public string Held;
        public readonly Wait Wait = new();
    }
    private static readonly Dictionary<Smelter, Spotted> Spots = new();
    private static readonly List<Smelter> Gone = new();
    private static readonly List<Smelter> Looked = new();
    private static readonly RaycastHit[] Below = new RaycastHit[16];

    private const string HeldKey = "conveyorbelts_held";
    private const string HeldCountKey = "conveyorbelts_heldn";

    // When ground is this far under the center of the output point, it is under it.
    private const float BeltBelow = 4f;

    // Said before the first line break of the hover text.
    public const string HoverText = "Belt full: waiting";

    private static readonly SpawnCall Spawn
        = AccessTools.MethodDelegate<SpawnCall>(AccessTools.Method(typeof(Smelter), "Spawn"));
    private delegate void SpawnCall(Smelter smelter, string ore, int stack);

    private static readonly ConversionCall Conversion
        = AccessTools.MethodDelegate<ConversionCall>(AccessTools.Method(typeof(Smelter), "GetItemConversion"));
    private delegate Smelter.ItemConversion ConversionCall(Smelter smelter, string ore);

    private static bool _dropping;
    private static int _groundMask;

    public static void Patch(Harmony harmony)
    {
        _groundMask = ~LayerMask.GetMask("item", "character", "character_net",
            "character_noenv", "character_trigger", "character_ghost", "viewblock",
            "WaterVolume", "Water", "smoke");
        harmony.Patch(AccessTools.Method(typeof(Smelter), "UpdateSmelter"),
            prefix: new HarmonyMethod(typeof(BeltFull), nameof(BeforeUpdate)));
        harmony.Patch(AccessTools.Method(typeof(Smelter), "Spawn"),
            prefix: new HarmonyMethod(typeof(BeltFull), nameof(BeforeSpawn)));
        harmony.Patch(AccessTools.Method(typeof(Smelter), "DropAllItems"),
            postfix: new HarmonyMethod(typeof(BeltFull), nameof(DropHeld)));
        harmony.Patch(AccessTools.Method(typeof(Smelter), "IsActive"),
            postfix: new HarmonyMethod(typeof(BeltFull), nameof(NotActive)));
        harmony.Patch(AccessTools.Method(typeof(Smelter), "OnHoverAddOre"),
            postfix: new HarmonyMethod(typeof(BeltFull), nameof(Hover)));
        harmony.Patch(AccessTools.Method(typeof(Smelter), "OnHoverAddFuel"),
            postfix: new HarmonyMethod(typeof(BeltFull), nameof(Hover)));
    }

    // Whether this smelter holds output the belt hasn't taken yet.
    public static bool Waiting(Smelter smelter)
    {
        ZNetView nview = View(smelter);
        return nview && nview.IsValid() && nview.GetZDO().GetInt(HeldCountKey, 0) > 0;
    }

    // Before Smelter.UpdateSmelter: with no belt under the output point anything held
    // drops to the ground; with one, the smelter is queued for Step and its start time
    // is kept at now while it waits.
    private static void BeforeUpdate(Smelter __instance)
    {
        ZNetView nview = View(__instance);
        // Skips a spawn-stack smelter, whose output is left to the game's own spawning;
        // BeforeSpawn lets those through too.
        if (!nview || !nview.IsValid() || __instance.m_spawnStack) return;

        Path path;
        float place;
        bool taken = Spot(__instance, out path, out place);

        if (!taken)
        {
            Spots.Remove(__instance);
        }
        else
        {
            // Remembered for the tick below.
            if (!Spots.TryGetValue(__instance, out Spotted spot)) Spots[__instance] = spot = new Spotted();
            // A moved output point makes the cached bar fill stale, so clearing Held forces Holds
            // to look it up again.
            if (spot.Wait.Path != path || spot.Wait.Place != place) spot.Held = null;
            spot.Wait.Path = path;
            spot.Wait.Place = place;
        }

        // Only the ZDO owner changes what is held; other clients only keep Spots for the bar.
        if (!nview.IsOwner()) return;
        List<string> held = Held(nview.GetZDO());
        if (held.Count == 0) return;

        if (!taken)
        {
            // Without a belt under it nothing can take the held output, so it all drops at once
            // and the store is emptied.
            foreach (string ore in held) DropReal(__instance, ore);
            SetHeld(nview.GetZDO(), new List<string>());
            return;
        }

        Holding.Add(__instance);
        // Keeping the start time at now stops the smelter from counting time spent waiting as
        // smelting time.
        nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    // Fills Runs.Waits with the waiting smelters whose held output has a bar to show.
    internal static void Holds()
    {
        List<Wait> waits = Runs.Waits;
        waits.Clear();
        if (Spots.Count == 0) return;

        Gone.Clear();
        foreach (KeyValuePair<Smelter, Spotted> pair in Spots)
        {
            Smelter smelter = pair.Key;
            Spotted spot = pair.Value;
            ZNetView nview = smelter ? View(smelter) : null;
            if (!nview || !nview.IsValid())
            {
                // Destroyed or unloaded smelters are collected here and removed after the loop,
                // since Spots can't change while it is being walked.
                Gone.Add(smelter);
                continue;
            }
            ZDO zdo = nview.GetZDO();
            if (zdo.GetInt(HeldCountKey, 0) <= 0) continue;

            // Only looked up again when what it holds has changed.
            string held = zdo.GetString(HeldKey, "");
            // Held holds the whole joined string, so a change anywhere in the queue, not only in
            // its first entry, brings a new lookup.
            if (held != spot.Held)
            {
                spot.Held = held;
                spot.Wait.Half = Half(smelter, held, spot.Wait);
            }
            // A zero fill means there is no conversion or no bar to draw, and such a smelter is
            // left out.
            if (spot.Wait.Half > 0f) waits.Add(spot.Wait);
        }
        foreach (Smelter gone in Gone) Spots.Remove(gone);
    }

    /// <summary>
    /// Feeds each holding smelter's first held item onto its belt, at most one per smelter per
    /// call, in the order they were held.
    /// </summary>
    internal static void Step()
    {
        if (Holding.Count == 0) return;

        Looked.Clear();
        // Holding is copied first because the loop removes smelters from it.
        Looked.AddRange(Holding);
        foreach (Smelter smelter in Looked)
        {
            ZNetView nview = smelter ? View(smelter) : null;
            // Smelters that are gone or no longer owned here are dropped from the queue; their
            // held output stays in the ZDO for whoever owns them.
            if (!nview || !nview.IsValid() || !nview.IsOwner()) { Holding.Remove(smelter); continue; }

            List<string> held = Held(nview.GetZDO());
            if (held.Count > 0 && Spot(smelter, out Path path, out float place)
                && PutOn(smelter, held[0], path, place))
            {
                held.RemoveAt(0);
            }
            else if (held.Count > 0) continue;
            SetHeld(nview.GetZDO(), held);
            if (held.Count == 0) Holding.Remove(smelter);
        }
    }

    // Output over a belt goes onto it; whatever doesn't fit, or comes after something
    // already held, is held too.
    private static bool BeforeSpawn(Smelter __instance, string ore, int stack)
    {
        // Lets DropReal's own call and spawn-stack smelters through to the game's spawn untouched.
        if (_dropping || __instance.m_spawnStack) return true;

        ZNetView nview = View(__instance);
        if (!nview || !nview.IsValid() || !nview.IsOwner()) return true;
        if (!Spot(__instance, out Path path, out float place)) return true;

        List<string> held = Held(nview.GetZDO());
        for (int i = 0; i < stack; i++)
        {
            // Once anything is held, later items queue behind it even if the belt has room, so
            // output keeps its order.
            if (held.Count > 0 || !PutOn(__instance, ore, path, place)) held.Add(ore);
        }
        if (held.Count > 0)
        {
            SetHeld(nview.GetZDO(), held);
            Holding.Add(__instance);
        }
        // Returning false skips the game's spawn, since every item is now either on the belt or
        // held.
        return false;
    }

    // A smelter that lets its items go lets what it holds go with them.
    private static void DropHeld(Smelter __instance)
    {
        ZNetView nview = View(__instance);
        if (!nview || !nview.IsValid()) return;
        List<string> held = Held(nview.GetZDO());
        foreach (string ore in held) DropReal(__instance, ore);
        if (held.Count > 0) SetHeld(nview.GetZDO(), new List<string>());
        Holding.Remove(__instance);
    }

    /// <summary>
    /// A waiting smelter is reported as inactive.
    /// </summary>
    private static void NotActive(Smelter __instance, ref bool __result)
    {
        if (__result && Waiting(__instance)) __result = false;
    }

    private static void Hover(Smelter __instance, ref string __result)
    {
        // The yellow note goes before the first line break, or at the end when there is none.
        if (__result == null || !Waiting(__instance)) return;
        int end = __result.IndexOf('\n');
        string line = " <color=yellow>" + HoverText + "</color>";
        __result = end < 0 ? __result + line : __result.Insert(end, line);
    }

    // The smelter's own spawn, without being caught by BeforeSpawn.
    private static void DropReal(Smelter smelter, string ore)
    {
        // The flag is cleared in finally so a throwing spawn can't leave BeforeSpawn turned off
        // for good.
        _dropping = true;
        try { Spawn(smelter, ore, 1); }
        finally { _dropping = false; }
    }

    // Puts one of what the ore becomes on the belt at the output point. False when the
    // belt has no room for it yet.
    private static bool PutOn(Smelter smelter, string ore, Path path, float place)
    {
        Smelter.ItemConversion conversion = Conversion(smelter, ore);
        // With no conversion there is nothing to put on, and true means the item is counted as
        // handled and leaves the queue.
        if (conversion == null || !conversion.m_to) return true;

        GameObject prefab = conversion.m_to.gameObject;
        Transform point = smelter.m_outputPoint;
        ItemDrop.ItemData data = conversion.m_to.m_itemData.Clone();
        // The drop prefab comes from ObjectDB by name when it is there, and falls back to the
        // conversion's own prefab.
        data.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab.name) : null;
        if (!data.m_dropPrefab) data.m_dropPrefab = prefab;
        data.m_stack = 1;
        ZDO zdo = View(smelter).GetZDO();
        data.m_worldLevel = (byte)Game.m_worldLevel;
        data.m_cheated = (zdo.GetBool(ZDOVars.s_cheatedQueued) || zdo.GetBool(ZDOVars.s_cheated))
                         && !PlayerProfile.s_bypassCheatChecks;
        // What the belt doesn't take drops as it would have.
        if (!path.Belt.Takes(ItemKind.Of(data.m_dropPrefab), data))
        {
            DropReal(smelter, ore);
            // An item the belt refuses drops on the ground and counts as handled, so it never
            // blocks the queue.
            return true;
        }
        // A null result means the belt has no room at that place yet; the caller keeps the item
        // held.
        if (Runs.PutOn(data, path, place, point.position, point.rotation, ZDOID.None,
                true) == null)
            return false;

        smelter.m_produceEffects.Create(smelter.transform.position,
            smelter.transform.rotation, null, 1.0f);
        return true;
    }

    // The bar's fill for the first of what the smelter holds.
    private static float Half(Smelter smelter, string held, Wait wait)
    {
        // Only the first name in the joined list is looked up.
        int at = held.IndexOf(';');
        Smelter.ItemConversion conversion = Conversion(smelter, at < 0 ? held : held.Substring(0, at));
        if (conversion == null || !conversion.m_to) return 0f;
        return Runs.HalfOf(conversion.m_to.gameObject, conversion.m_to.m_itemData,
            wait.Path, wait.Place, smelter.m_outputPoint.rotation);
    }

    // The belt path under the output point, and where on it, or false when the nearest
    // ground under it isn't a belt.
    private static bool Spot(Smelter smelter, out Path path, out float place)
    {
        path = null;
        place = 0f;
        Transform point = smelter.m_outputPoint;
        if (!point) return false;

        int hits = Physics.RaycastNonAlloc(point.position, Vector3.down, Below,
            BeltBelow, _groundMask, QueryTriggerInteraction.Ignore);
        // The nearest hit that isn't the smelter itself; the hits come in no set order.
        float bestLen = float.MaxValue;
        Collider ground = null;
        Vector3 groundPoint = Vector3.zero;
        for (int i = 0; i < hits; i++)
        {
            if (Below[i].distance >= bestLen) continue;
            // Colliders of this smelter are skipped so its own body can't stand in for the ground.
            if (Below[i].collider.GetComponentInParent<Smelter>() == smelter) continue;
            bestLen = Below[i].distance;
            ground = Below[i].collider;
            groundPoint = Below[i].point;
        }
        if (!ground) return false;

        BeltPaths beltPaths = ground.GetComponentInParent<BeltPaths>();
        if (!beltPaths || beltPaths.Paths.Length == 0 || !beltPaths.Frame) return false;
        // A hit more than 0.74 up in the frame's local space is taken as not on the belt surface.
        if (beltPaths.Frame.InverseTransformPoint(groundPoint).y > 0.74f) return false;
        path = Runs.PathOf(beltPaths, groundPoint, out place);
        return path != null;
    }

    // The held names, joined with ';', and their count.
    private static List<string> Held(ZDO zdo)
    {
        // The count is kept apart from the string; missing entries repeat the last name, so "a;b"
        // with count 3 reads as a, b, b.
        int count = zdo.GetInt(HeldCountKey, 0);
        var held = new List<string>(count);
        if (count <= 0) return held;
        string[] all = zdo.GetString(HeldKey, "").Split(';');
        // An empty or zero count gives an empty list, so "" never becomes a held name.
        for (int i = 0; i < count; i++) held.Add(i < all.Length ? all[i] : all[all.Length - 1]);
        return held;
    }

    private static void SetHeld(ZDO zdo, List<string> held)
    {
        zdo.Set(HeldKey, string.Join(";", held));
        zdo.Set(HeldCountKey, held.Count);
    }
}
