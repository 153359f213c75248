/*
 * Drops chosen creatures through a powered tile by turning off collisions between their colliders
 * and the tile's own. Every 0.2 seconds FixedUpdate checks a box 2 by 1 by 2 units just above the
 * tile. Falls then decides for each body whether it should fall, stay up or be left alone, and
 * SetFalling applies that choice. Any body that falls keeps the flaps open for another second, and
 * Update animates them. Awake must run first, since it gathers the tile's colliders and fills the
 * shared layer masks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts;

/// A powered floor tile that lets creatures of one age (and, for the young, eggs) fall through,
/// opening its flaps while they do.
public class DropFloor : MonoBehaviour
{
    private const float ScanInterval = 0.2f;
    private const float HoldOpen = 1f;
    private const float OpenAngle = 80f;
    private const float FlapSpeed = 400f;
    private static readonly Vector3 ZoneCenter = new Vector3(0f, 0.45f, 0f);
    private static readonly Vector3 ZoneHalf = new Vector3(1f, 0.5f, 1f);
    private static int _creatureMask;
    private static int _itemMask;
    private static readonly Collider[] Hits = new Collider[64];
    private static readonly List<Collider> Parts = new List<Collider>();

    private ZNetView _nview;
    private PowerNode _power;
    private Collider[] _tile;
    private float _nextScan;
    private float _openUntil;
    private float _angle;

    public bool Young;
    public Transform[] Flaps;
    public float[] FlapSign;
    private static readonly HashSet<Rigidbody> Seen = new HashSet<Rigidbody>();

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _power = GetComponent<PowerNode>();
        var own = new List<Collider>();
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger) own.Add(c);
        _tile = own.ToArray();
        // The random offset spreads the first scans across one interval, so tiles placed together
        // do not all scan on the same frame.
        _nextScan = Time.time + Random.value * ScanInterval;
        // The masks are static, so the first tile to wake fills them once for all tiles.
        if (_creatureMask != 0) return;
        _creatureMask = LayerMask.GetMask("character", "character_net", "character_noenv");
        _itemMask = LayerMask.GetMask("item");
    }

    private void FixedUpdate()
    {
        if (!_nview || !_nview.IsValid() || !_power.Powered) return;
        if (Time.time < _nextScan) return;
        _nextScan = Time.time + ScanInterval;

        // Items are scanned only on the young floor, where eggs may fall.
        int mask = _creatureMask | (Young ? _itemMask : 0);
        int n = Physics.OverlapBoxNonAlloc(transform.TransformPoint(ZoneCenter), ZoneHalf,
                                           Hits, transform.rotation, mask,
                                           QueryTriggerInteraction.Ignore);
        // A body with several colliders is hit several times, so Seen makes sure each body is
        // judged only once per scan.
        Seen.Clear();
        for (int i = 0; i < n; i++)
        {
            Rigidbody body = Hits[i].attachedRigidbody;
            if (!body || !Seen.Add(body)) continue;
            bool? falls = Falls(body);
            // A null result leaves the body's collisions as they were.
            if (falls == null) continue;
            SetFalling(body, falls.Value);
            if (falls.Value) _openUntil = Time.time + HoldOpen;
        }
    }

    private bool? Falls(Rigidbody body)
    {
        if (body.TryGetComponent(out Character c))
        {
            // Players and dead bodies are left untouched.
            if (c.IsPlayer() || c.IsDead()) return null;
            // A creature carrying a rider stays on the floor.
            if (c.HaveRider()) return false;
            // The growth component is what tells the young apart.
            return (c.GetComponent<Growup>() != null) == Young;
        }
        // An incubating egg falls through the young's floor like the young it will be.
        if (Young && body.TryGetComponent(out ItemDrop egg) && egg.GetComponent<EggGrow>()) return true;
        return null;
    }

    private void SetFalling(Rigidbody body, bool ignore)
    {
        body.GetComponentsInChildren(Parts);
        foreach (Collider c in Parts)
        {
            if (c.isTrigger) continue;
            // Each non-trigger part is paired with each tile collider, so a body with 3 parts on a
            // tile with 4 colliders makes 12 calls. Passing false restores the collisions.
            foreach (Collider t in _tile) Physics.IgnoreCollision(c, t, ignore);
        }
        // Waking makes a resting body start to fall now that the tile no longer holds it.
        if (ignore) body.WakeUp();
    }

    private void Update()
    {
        float want = Time.time < _openUntil ? OpenAngle : 0f;
        // MoveTowards lands exactly on its target, so this equality test stops the work once the
        // flaps are still. At 400 degrees per second the flaps cover the full 80 degrees in 0.2
        // seconds.
        if (_angle == want) return;
        _angle = Mathf.MoveTowards(_angle, want, FlapSpeed * Time.deltaTime);
        // FlapSign mirrors the rotation, so the two flaps swing in opposite directions about their
        // hinges.
        for (int i = 0; i < Flaps.Length; i++)
            Flaps[i].localRotation = Quaternion.Euler(0f, 0f, FlapSign[i] * _angle);
    }
}
