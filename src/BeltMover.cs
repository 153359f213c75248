using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts;

/// <summary>
/// Makes a placed belt carry the creatures standing on it, by pushing any creature in the
/// box-shaped zone above it along the belt each physics step. Configured with the belt's
/// half-size, direction and turn (0 = straight, ±1 = a corner turning left/right), so one
/// script moves creatures on both straight belts and corners.
/// </summary>
public class BeltMover : MonoBehaviour
{
    /// <summary>
    /// The transform whose local space HalfSize/Direction/Turn are expressed in, and whose top
    /// face is the belt's surface; every creature on the box is carried along it.
    /// </summary>
    public Transform Frame = null!;

    /// <summary>
    /// Half-size of the belt (the carry zone) in the frame's local space.
    /// </summary>
    public Vector3 HalfSize;

    /// <summary>
    /// Which way along <c>Frame.forward</c> the belt carries: +1 forward, -1 backward.
    /// </summary>
    public float Direction = 1f;

    /// <summary>
    /// 0 for a straight belt, ±1 for a corner turning left/right. Selects between the straight
    /// push and the corner's sweeping turn.
    /// </summary>
    public int Turn;

    /// <summary>
    /// Whether creatures ride this belt at all.
    /// </summary>
    public bool Creatures = true;

    /// <summary>
    /// A narrow belt.
    /// </summary>
    public bool Narrow;

    /// <summary>
    /// Meters a second the belt carries a creature.
    /// </summary>
    public float Speed = BeltPiece.Speed;

    private const float LanePull = 1.5f;
    private const float WallSkin = 0.02f;
    private const float HeadOn = 0.8f;
    private const float ExitReach = 0.3f;
    private static int _creatureMask;
    private static int _groundMask;
    private const float NearFor = 5f;
    private const float NearReach = 5f;
    private const int IdleEvery = 5;
    /// <summary>
    /// Seconds a belt that just had a creature on it keeps checking every step, along with the
    /// belts near it.
    /// </summary>
    private const float AwakeFor = 0.5f;
    private static int _step;
    private float _awakeUntil;
    private int _idleTurn;
    private ZNetView? _nview;
    private ItemFilter? _filter;
    private PowerNode? _power;

    private readonly List<BeltMover> _near = new();
    private float _nearAt = -1f;
    private float _wokeNearAt = -1f;

    private static readonly Vector3 ZoneCenter = new(0f, 0.74f, 0f);
    private static readonly Collider[] Hits = new Collider[32];
    private static readonly HashSet<BeltMover> All = new();
    private static readonly HashSet<Character> Pushed = new();
    private static float _pushedStep = -1f;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _filter = GetComponent<ItemFilter>();
        _power = GetComponent<PowerNode>();
        if (_creatureMask != 0) return;
        // The layers creatures are on, and the layers the ground and built pieces are on.
        _creatureMask = LayerMask.GetMask("character", "character_net", "character_noenv");
        _groundMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "terrain");
    }

    private void Start()
    {
        if (_nview != null && _nview.IsValid()) All.Add(this);
        // Each belt gets one of five turns from its instance id, so idle belts check creatures on
        // different steps; the mask keeps the id non-negative.
        _idleTurn = (GetInstanceID() & int.MaxValue) % IdleEvery;
    }

    /// <summary>
    /// Stops carrying creatures, or starts again.
    /// </summary>
    public void Stop(bool stop)
    {
        enabled = !stop;
    }

    private void OnDestroy()
    {
        All.Remove(this);
    }

    private void FixedUpdate()
    {
        if (_nview == null || !_nview.IsValid() || !_power!.Powered || !Creatures) return;
        // The first belt to run in a new physics step clears the shared pushed set and counts the
        // step.
        if (UnityEngine.Time.fixedTime != _pushedStep)
        {
            Pushed.Clear();
            _pushedStep = UnityEngine.Time.fixedTime;
            _step++;
        }
        // An idle belt checks only on one step in five; a woken belt checks every step.
        if (UnityEngine.Time.fixedTime >= _awakeUntil && _step % IdleEvery != _idleTurn) return;

        Transform frame = Frame != null ? Frame : transform;
        Vector3 center = frame.TransformPoint(ZoneCenter);
        // The zone is widened by ExitReach at the sides and ends, so a creature just off the belt
        // is still found.
        int n = Physics.OverlapBoxNonAlloc(center, HalfSize + new Vector3(ExitReach, 0f, ExitReach), Hits, frame.rotation, _creatureMask, QueryTriggerInteraction.Ignore);
        if (n > 0) Wake();
        for (int k = 0; k < n; k++)
        {
            Rigidbody? body = Hits[k].attachedRigidbody;
            if (body && body.TryGetComponent(out Character ch)) CarryCreature(frame, ch, body);
        }
    }

    /// <summary>
    /// A creature was just found on this belt: keep checking this belt and its neighbors every
    /// step for a moment instead of only on this belt's own turn.
    /// </summary>
    private void Wake()
    {
        float until = UnityEngine.Time.fixedTime + AwakeFor;
        _awakeUntil = until;
        // Neighbors are woken at most once per 0.1 s, so steady creatures do not walk the neighbor
        // list every step.
        if (UnityEngine.Time.fixedTime < _wokeNearAt + 0.1f) return;
        _wokeNearAt = UnityEngine.Time.fixedTime;
        foreach (BeltMover belt in Near())
            if (belt) belt._awakeUntil = Mathf.Max(belt._awakeUntil, until);
    }

    /// <summary>
    /// The belts within a few meters, woken together with this one. Rebuilt every few seconds
    /// rather than on every wake.
    /// </summary>
    private List<BeltMover> Near()
    {
        // The neighbor list is kept for NearFor seconds, so belts built or removed in that time
        // are seen only when it is rebuilt.
        if (UnityEngine.Time.fixedTime < _nearAt) return _near;
        _nearAt = UnityEngine.Time.fixedTime + NearFor;
        _near.Clear();
        foreach (BeltMover belt in All)
            if (belt && belt != this && (belt.transform.position - transform.position).sqrMagnitude <= NearReach * NearReach)
                _near.Add(belt);
        return _near;
    }

    private static float Back(Vector3 walk, Vector3 way) => Mathf.Max(-Vector3.Dot(walk, way), 0f);

    private void CarryCreature(Transform frame, Character creature, Rigidbody body)
    {
        // The player is their own walk, a ridden creature is steered by its rider, the dead
        // are left alone, a pushed one is already carried this step, and a held one is the
        // grinder's.
        if (creature.IsPlayer() || creature.IsDead() || creature.HaveRider() || Pushed.Contains(creature) || Grinder.Holds(creature))
            return;

        Vector3 world = creature.transform.position;
        Vector3 local = frame.InverseTransformPoint(world) - ZoneCenter;

        // Past an end or a side counts as just off the belt; past both is not on it.
        float over = Mathf.Abs(local.x) - HalfSize.x;
        float along = Mathf.Abs(local.z) - HalfSize.z;
        bool exited = over > 0f || along > 0f;
        // Past both a side and an end, the creature is off a corner of the belt and not carried.
        if (over > 0f && along > 0f) return;
        // A creature well above or below the belt is not on it.
        if (!exited && Mathf.Abs(local.y) > HalfSize.y) return;
        // Just off the belt, it counts only when standing near the belt's surface height.
        if (exited)
        {
            Vector3 bound = frame.TransformPoint(new Vector3(Mathf.Clamp(local.x, -HalfSize.x, HalfSize.x), BeltPiece.TopY, Mathf.Clamp(local.z, -HalfSize.z, HalfSize.z)));
            float above = creature.transform.position.y - bound.y;
            // Just off the belt, a creature counts only from ExitReach below the surface to twice
            // the zone's half height above it.
            if (above < -ExitReach || above > 2f * HalfSize.y) return;
        }

        var nview = creature.GetComponent<ZNetView>();
        // Only the owner of a creature's network object moves it.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

        // A corner turns the creature, unless the filter lets it go straight on; a straight
        // belt pulls a creature near its side back toward the middle.
        Vector3 lane = Vector3.zero;
        bool forward = Turn == 0 || (_filter && _filter.CreatureGoesStraight(creature));
        Vector3 dir = forward ? frame.forward * Direction : CornerDirection(body.position, out lane);
        // A creature whose edge reaches past the belt's side is pulled back toward the middle,
        // harder the further out it is.
        if (Turn == 0 && Mathf.Abs(local.x) + creature.GetRadius() > HalfSize.x) lane = frame.right * (-local.x * LanePull);

        if (exited)
        {
            Vector3 side = over > 0f ? frame.right * Mathf.Sign(local.x) : frame.forward * Mathf.Sign(local.z);
            bool headOn = Vector3.Dot(dir, side) >= HeadOn;
            bool nearSide = Turn == 0 && Mathf.Max(over, along) <= 0.5f * creature.GetRadius();
            // Off the end it is heading to, a creature is carried only when no other belt is under
            // it to take it; off a side, only when within half its radius of the belt.
            if (headOn ? OtherBeltBelow(creature.transform.position) : !nearSide) return;
            if (headOn)
            {
                // Heading off the end, the push is kept level so a creature is not pushed down.
                if (dir.y < 0f) dir = Vector3.ProjectOnPlane(dir, Vector3.up).normalized;
                lane = Vector3.zero;
            }
        }

        // Owned by this belt for the step, so no other belt moves it again in this step.
        Pushed.Add(creature);

        // The belt's push, plus whatever of the creature's own walk goes against it, so a
        // creature walking back is still carried along.
        Vector3 walk = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        Vector3 way = Speed * dir + lane;
        // The push only ever adds against a walk that goes backwards; a walk with the belt adds
        // nothing.
        if (forward) way += Back(walk, Vector3.ProjectOnPlane(dir, Vector3.up).normalized) * dir.normalized;
        else
        {
            way += Back(walk, transform.forward) * transform.forward;
            way += Back(walk, transform.right * Turn) * (transform.right * Turn);
        }
        // The step stops short of a wall, or slides along it, so a creature is never carried
        // into what it can't pass.
        Vector3 step = CreatureStep(body, way * Time.fixedDeltaTime);
        if (step == Vector3.zero) return;
        // The step is dropped whole where the trash bin blocks it.
        if (TrashBin.Blocks(body.position, body.position + step, creature.GetRadius())) return;
        body.position += step;
    }

    /// <summary>
    /// Whether another belt sits under this point, so a creature goes off the end onto it
    /// instead; false where only ground or an object is.
    /// </summary>
    private bool OtherBeltBelow(Vector3 point)
    {
        // Looks from 0.5 m above the point down to 0.15 m below it.
        if (!Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.65f, _groundMask, QueryTriggerInteraction.Ignore)) return false;
        var belt = hit.collider.GetComponentInParent<BeltMover>();
        return belt && belt != this;
    }

    /// <summary>
    /// True where a step would hit something, skipping the belts themselves (but not their
    /// walls) and dropped items.
    /// </summary>
    private static bool Blocked(Rigidbody body, Vector3 step, out RaycastHit hit)
    {
        // The sweep reaches WallSkin further than the step, so a creature stops just short of a
        // wall.
        if (!body.SweepTest(step.normalized, out hit, step.magnitude + WallSkin, QueryTriggerInteraction.Ignore)) return false;
        if (hit.collider.GetComponentInParent<BeltMover>() && !hit.collider.GetComponent<BeltWall>()) return false;
        // Dropped items never block a creature; anything without a rigidbody does.
        return !hit.rigidbody || !hit.rigidbody.GetComponent<ItemDrop>();
    }

    /// <summary>
    /// The step turned along whatever it would hit, or no step at all where it hits a wall
    /// head-on or something that is no wall.
    /// </summary>
    private static Vector3 CreatureStep(Rigidbody body, Vector3 step)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            if (!Blocked(body, step, out RaycastHit hit)) return step;
            Vector3 across = Vector3.ProjectOnPlane(hit.normal, Vector3.up);
            // A hit surface facing mostly up or down gives no wall direction to slide along, so
            // the step is stopped.
            if (across.magnitude < 0.5f) return Vector3.zero;
            across.Normalize();
            float head = -Vector3.Dot(step.normalized, across);
            if (head > HeadOn) return Vector3.zero;
            // A glancing hit removes the part of the step going into the wall, so the creature
            // slides along it; two passes handle a second wall.
            if (head > 0f) step += head * step.magnitude * across;
        }
        // A step still blocked after both passes, in a corner, is no step.
        return Blocked(body, step, out _) ? Vector3.zero : step;
    }

    /// <summary>
    /// True where a world point is over a belt: within its area, a little beyond its sides, and
    /// from just below its surface to a little above a creature's height over it.
    /// </summary>
    public static bool Road(Vector3 worldPos)
    {
        foreach (BeltMover belt in All)
        {
            if (!belt) continue;
            Vector3 local = (belt.Frame != null ? belt.Frame : belt.transform).InverseTransformPoint(worldPos);
            if (Mathf.Abs(local.x) <= belt.HalfSize.x + ExitReach && Mathf.Abs(local.z - ZoneCenter.z) <= belt.HalfSize.z
                && local.y >= -0.16000003f && local.y <= 2.94f) return true;
        }
        return false;
    }

    /// <summary>
    /// The direction the belt carries at a point on it.
    /// </summary>
    public Vector3 FlowAt(Vector3 worldPos)
    {
        if (Turn != 0)
        {
            return CornerDirection(worldPos, out _);
        }
        return (Frame != null ? Frame : transform).forward * Direction;
    }

    /// <summary>
    /// The direction a corner carries at a point on it, along a circular arc around the corner's
    /// center, and the pull back toward the arc's middle line.
    /// </summary>
    private Vector3 CornerDirection(Vector3 worldPos, out Vector3 pull)
    {
        Vector3 local = transform.InverseTransformPoint(worldPos);

        float radius = HalfSize.z;
        float dx = local.x - Turn * radius;
        float dz = local.z + radius;
        // The distance is kept at least 0.2 so a point at the corner's center does not divide by
        // zero.
        float dist = Mathf.Max(Mathf.Sqrt(dx * dx + dz * dz), 0.2f);
        pull = transform.TransformDirection(new Vector3(dx, 0f, dz) / dist * ((radius - dist) * LanePull));

        // Perpendicular to the radius, scaled by Turn over distance, so the direction follows the
        // arc toward the side the corner turns.
        return transform.TransformDirection(new Vector3(dz, 0f, -dx) * (Turn / dist));
    }

    private static Vector3 StraightPull(Transform frame, Vector3 worldPos) =>
        frame.right * (-frame.InverseTransformPoint(worldPos).x * LanePull);
}
