/*
 * Runs a powered grinder that catches non-player creatures inside a box over its deck, drags them
 * along its local z axis to a hold point and damages them at a fixed rate until they die. A static
 * table shared by every grinder records which grinder holds each creature, so two grinders never
 * work the same creature. Entries expire once the holding grinder stops seeing the creature. A
 * Harmony prefix on Character.OnDeath, installed through Patch, turns the victim's drops into
 * items placed on the belt. The local player standing inside is hurt separately, on a timer shared
 * by all grinders.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ConveyorBelts
{
    public class Grinder : MonoBehaviour
    {
        private const float HitShare = 0.25f;       // of max health, per hit
        /// <summary>
        /// The hit numbered HitsToKill deals a flat huge amount instead of a share, so whatever
        /// health is left after three quarter-share hits, the fourth finishes the creature.
        /// </summary>
        private const int HitsToKill = 4;
        /// <summary>
        /// Seconds between hits at Boost 1; Grind divides it by Boost, so Boost 2 gives 0.2 s.
        /// </summary>
        private const float HitInterval = 0.4f;
        private const float PlayerHitShare = 0.1f;  // of max health, per hit while a player is inside
        private const float PlayerHitInterval = 1f;
        /// <summary>
        /// Creatures stop at local z = HalfSize.z - 0.35, just short of the deck's far end.
        /// </summary>
        private const float HoldInset = 0.35f;
        /// <summary>
        /// Used twice: a held entry unseen for longer than this is pruned, and a death more than
        /// this long after the last hit is not credited with loot.
        /// </summary>
        private const float MarkGrace = 1f;
        private const float WheelSpeed = 240f;      // in degrees a second
        /// <summary>
        /// Creatures with a radius above this count as wide, and Catches gives them a larger catch
        /// box.
        /// </summary>
        private const float WideRadius = 1f;
        private const float GroundReach = 0.5f;
        /// <summary>
        /// Local centre of the catch box; Catches and InZone measure from it.
        /// </summary>
        private static readonly Vector3 ZoneCenter = new Vector3(0f, 0.74f, 0f);
        /// <summary>
        /// Shared overlap buffer; beyond 32 colliders in one step, the rest are ignored for that
        /// step.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];
        /// <summary>
        /// Static, so every grinder sees every claim; an entry's By tells which one holds it.
        /// </summary>
        private static readonly Dictionary<Character, Victim> Victims = new Dictionary<Character, Victim>();
        private static int _mask;
        /// <summary>
        /// Static, so a player inside several grinders still takes at most one hit per second in
        /// total.
        /// </summary>
        private static float _nextPlayerHit;
        public Vector3 HalfSize;
        public Transform[] Wheels;
        private ZNetView _nview;
        private PowerNode _power;
        private BeltMover _mover;
        private float _wheelAngle;
        private bool IsRunning => _power.Powered;
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _power = GetComponent<PowerNode>();
            _mover = GetComponent<BeltMover>();
            // Built once and then reused by every grinder.
            if (_mask == 0) _mask = LayerMask.GetMask("character", "character_net", "character_noenv");
        }
        private void Update()
        {
            if (!IsRunning) return;
            // Mathf.Repeat keeps the angle in [0, 360); at Boost 1 and a 0.02 s frame it advances
            // 4.8 degrees.
            _wheelAngle = Mathf.Repeat(_wheelAngle + WheelSpeed * _power.Boost * Time.deltaTime, 360f);
            Quaternion spin = Quaternion.Euler(_wheelAngle, 0f, 0f);
            foreach (Transform wheel in Wheels) wheel.localRotation = spin;
        }
        private void FixedUpdate()
        {
            if (!_nview || !_nview.IsValid() || !IsRunning) return;
            HurtLocalPlayer();
            int found = Physics.OverlapBoxNonAlloc(transform.TransformPoint(ZoneCenter), HalfSize, Hits, transform.rotation, _mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Rigidbody rb = Hits[i].attachedRigidbody;
                // Only living, unridden non-players whose root lies in the widened catch area; the
                // overlap alone is not enough.
                if (rb && rb.TryGetComponent(out Character who) && !who.IsPlayer() && !who.IsDead() && !who.HaveRider() && Catches(who))
                {
                    ZNetView view = who.GetComponent<ZNetView>();
                    // Only the client that owns the creature moves and damages it, so the creature
                    // is ground once and not once per client.
                    if (view && view.IsValid() && view.IsOwner()) Grind(who, rb);
                }
            }
            // Drops entries whose creature is destroyed, and entries held by this grinder or by a
            // destroyed one that have gone unseen past MarkGrace; entries of other live grinders
            // are left to them.
            foreach (KeyValuePair<Character, Victim> pair in Victims)
            {
                if (!pair.Key) _gone.Add(pair.Key);
                else if ((!pair.Value.By || pair.Value.By == this) && Time.time - pair.Value.LastSeen > MarkGrace) _gone.Add(pair.Key);
            }
            // Removal waits until after the loop because the dictionary cannot change while it is
            // enumerated.
            foreach (Character gone in _gone) Victims.Remove(gone);
            _gone.Clear();
        }
        // true while a grinder holds the creature
        public static bool Holds(Character creature) => Victims.TryGetValue(creature, out Victim mine) && mine.By && Time.time - mine.LastSeen <= 1.5f * Time.fixedDeltaTime;
        private bool Catches(Character creature)
        {
            // The box grows along x by half the radius on each side; a wide creature also grows
            // along z and may sit up to GroundReach below the grinder's origin. Radius 2 adds 1 on
            // each side.
            float radius = creature.GetRadius();
            bool wide = radius > WideRadius;
            Vector3 local = transform.InverseTransformPoint(creature.transform.position) - ZoneCenter;
            float below = wide ? ZoneCenter.y + GroundReach : HalfSize.y;
            return Mathf.Abs(local.x) <= HalfSize.x + GroundReach * radius
                && Mathf.Abs(local.z) <= HalfSize.z + (wide ? GroundReach * radius : 0f)
                && local.y >= -below && local.y <= HalfSize.y;
        }
        private void Grind(Character creature, Rigidbody body)
        {
            Vector3 local = transform.InverseTransformPoint(body.position);
            // The first contact creates the entry with a hit due at once.
            if (!Victims.TryGetValue(creature, out Victim mine))
            {
                mine = new Victim { NextHit = Time.time };
                Victims.Add(creature, mine);
            }
            else
            {
                if (mine.By != this && Holds(creature)) return; // another grinder's
                // Several colliders of one creature can each reach here in the same step; only the
                // first moves it.
                if (mine.By == this && mine.LastSeen == Time.time) return;
            }
            // On a new or taken-over claim, tracking starts from the current spot, with a lane
            // kept 0.2 inside each side.
            if (mine.By != this)
            {
                mine.By = this;
                mine.X = local.x;
                mine.LaneX = Mathf.Clamp(local.x, -HalfSize.x + 0.2f, HalfSize.x - 0.2f);
                mine.Z = local.z;
            }
            mine.LastSeen = Time.time;
            float holdAt = HalfSize.z - HoldInset;
            float speed = _mover ? _mover.Speed : BeltPiece.Speed;
            // The step is capped by the distance left to holdAt, and a creature already past it
            // gets 0. At speed 1 and a 0.02 s step it moves 0.02.
            float step = Mathf.Min(speed * Time.fixedDeltaTime, Mathf.Max(0f, holdAt - mine.Z));
            // A character ahead within the step blocks the move, so creatures queue without being
            // pushed into each other.
            if (step > 0f && body.SweepTest(transform.forward, out RaycastHit wall, step + 0.02f, QueryTriggerInteraction.Ignore) && wall.rigidbody && wall.rigidbody.GetComponent<Character>()) step = 0f;
            mine.Z += step;
            mine.X = Mathf.MoveTowards(mine.X, mine.LaneX, speed * Time.fixedDeltaTime);
            // Position is written from the tracked X and Z and keeps its current local height, so
            // belt motion stays exact.
            body.position = transform.TransformPoint(new Vector3(mine.X, local.y, mine.Z));
            Vector3 up = transform.up;
            // Only the velocity along the grinder's up axis is kept, so falling still works while
            // sideways drift is cancelled.
            body.linearVelocity = Vector3.Dot(body.linearVelocity, up) * up;
            if (Time.time < mine.NextHit) return;
            mine.NextHit = Time.time + HitInterval / _power.Boost;
            mine.Hits++;
            mine.LastHit = Time.time;
            // Hits below HitsToKill take a quarter of max health each.
            float damage = mine.Hits >= HitsToKill ? 1000000f : creature.GetMaxHealth() * HitShare;
            creature.Damage(new HitData { m_damage = { m_damage = damage }, m_point = creature.GetCenterPoint(), m_dir = transform.forward });
        }
        private void HurtLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            // Runs on each client for that client's own player only, using the exact box and not
            // the widened one.
            if (!player || player.IsDead() || !InZone(player.transform.position) || Time.time < _nextPlayerHit) return;
            _nextPlayerHit = Time.time + PlayerHitInterval;
            player.Damage(new HitData { m_damage = { m_damage = player.GetMaxHealth() * PlayerHitShare }, m_point = player.GetCenterPoint(), m_dir = transform.forward });
        }
        private bool InZone(Vector3 feet)
        {
            Vector3 local = transform.InverseTransformPoint(feet) - ZoneCenter;
            return Mathf.Abs(local.x) <= HalfSize.x && Mathf.Abs(local.y) <= HalfSize.y && Mathf.Abs(local.z) <= HalfSize.z;
        }
        // where a loot drop starts: a random spot on the deck
        private Vector3 LootSpot(Vector3 at)
        {
            Vector3 local = transform.InverseTransformPoint(at);
            // x lands within ±0.7 of the centre line; z lands within the deck less 0.2, plus up to
            // ±0.15; y is set to deck height.
            local.x = Mathf.Clamp(local.x, -0.4f, 0.4f) + Random.Range(-0.3f, 0.3f);
            local.z = Mathf.Clamp(local.z, -HalfSize.z + 0.2f, HalfSize.z - 0.2f) + Random.Range(-0.15f, 0.15f);
            local.y = 0.69f;
            return transform.TransformPoint(local);
        }
        /// <summary>
        /// Must run once at startup before grinders can take loot.
        /// </summary>
        public static void Patch(Harmony harmony) => harmony.Patch(AccessTools.Method(typeof(Character), "OnDeath"), prefix: new HarmonyMethod(typeof(Grinder), nameof(OnDeathPrefix)));
        private static void OnDeathPrefix(Character __instance)
        {
            // The entry is removed on any death, credited or not.
            if (__instance.IsPlayer() || !Victims.TryGetValue(__instance, out Victim mine)) return;
            Victims.Remove(__instance);
            Grinder by = mine.By;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Loot goes to the grinder only if the grinder still exists, its last hit came within
            // MarkGrace and this client owns the creature.
            if (!by || Time.time - mine.LastHit > MarkGrace || !view || !view.IsValid() || !view.IsOwner()) return;
            CharacterDrop drop = __instance.GetComponent<CharacterDrop>();
            if (drop)
            {
                List<KeyValuePair<GameObject, int>> which = drop.GenerateDropList();
                // The list is generated first, then normal drops are disabled, so the items are
                // not dropped twice.
                drop.SetDropsEnabled(false);
                bool cheated = view.GetZDO().GetBool(ZDOVars.s_cheated, false);
                foreach (var one in which)
                    for (int n = 0; n < one.Value; n++) by.Loot(one.Key, by.LootSpot(__instance.transform.position), cheated);
            }
            // A ragdoll death effect is replaced by that ragdoll's remove effects, so no body is
            // left on the deck; other effects stay.
            List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData effect in __instance.m_deathEffects.m_effectPrefabs)
            {
                Ragdoll ragdoll = effect.m_prefab ? effect.m_prefab.GetComponent<Ragdoll>() : null;
                if (ragdoll) effects.AddRange(ragdoll.m_removeEffect.m_effectPrefabs);
                else effects.Add(effect);
            }
            __instance.m_deathEffects = new EffectList { m_effectPrefabs = effects.ToArray() };
        }
        private void Loot(GameObject prefab, Vector3 pos, bool cheated)
        {
            Quaternion rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            BeltPaths belt = GetComponent<BeltPaths>();
            // The belt is tried first; a spawned world item is the fallback.
            if (prefab.TryGetComponent(out ItemDrop drop) && belt && belt.Paths.Length > 0)
            {
                ItemDrop.ItemData slot = drop.m_itemData.Clone();
                // The item's drop prefab comes from ObjectDB when available, else the given
                // prefab.
                slot.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab.name) : null;
                if (!slot.m_dropPrefab) slot.m_dropPrefab = prefab;
                slot.m_worldLevel = (byte)Game.m_worldLevel;
                slot.m_cheated = cheated;
                Path line = Runs.PathOf(belt, pos, out float at);
                // Moves the spot along the path to a free place that fits the item's length.
                at = BeltLoop.FreePlace(line, at, ItemKind.Of(slot.m_dropPrefab).Reach(Quaternion.identity, Vector3.forward));
                // A non-null result means the item rode off; otherwise it falls through to a world
                // spawn.
                if (Runs.PutOn(slot, line, at, pos, rotation, ZDOID.None, false) != null) return;
            }
            if (Object.Instantiate(prefab, pos, rotation).TryGetComponent(out ItemDrop item))
            {
                item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                item.m_itemData.m_cheated = cheated;
            }
        }
        /// <summary>
        /// Scratch list for FixedUpdate's pruning, cleared after each use.
        /// </summary>
        private readonly List<Character> _gone = new List<Character>();
        private class Victim
        {
            public Grinder By;          // which grinder holds it
            /// <summary>
            /// Position along the grinder's local axes, kept here and not read back from the body.
            /// </summary>
            public float X, Z;
            public float LaneX;
            public float NextHit;
            public int Hits;
            public float LastSeen;
            /// <summary>
            /// Starts at MinValue so a creature never hit by a grinder gets no loot credit.
            /// </summary>
            public float LastHit = float.MinValue;
        }
    }
}
