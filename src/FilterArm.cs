using UnityEngine;

namespace ConveyorBelts;

/// A sorter's arm that swings out while its paths turn something off, or while a creature that
/// does not go straight stands just ahead of it.
public class FilterArm : MonoBehaviour
{
    public const float LookAhead = 0.4f;
    private const float Hold = 1.2f;
    private const float SwingSpeed = 180f;
    private const float ScanInterval = 0.1f;
    private static readonly Collider[] Hits = new Collider[32];
    private static int _mask;
    private ZNetView _nview;
    private ItemFilter _filter;
    private PowerNode _power;
    private BeltPaths _paths;

    public Transform Arm;
    public float OutAngle;
    public Vector3 HalfSize;
    private float _angle;
    private float _nextScan;
    private float _outUntil;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _filter = GetComponent<ItemFilter>();
        _power = GetComponent<PowerNode>();
        _paths = GetComponent<BeltPaths>();
        if (_mask == 0) _mask = LayerMask.GetMask("character", "character_net", "character_noenv");
    }

    private void Update()
    {
        // Without power or a valid view the arm is told to return at once.
        if (!_nview || !_nview.IsValid() || !_power || !_power.Powered)
            _outUntil = 0f;
        else if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + ScanInterval;
            if (AnyTurning()) _outUntil = Time.time + Hold;
        }
        float want = Time.time < _outUntil ? OutAngle : 0f;
        // Approximate check, since MoveTowards in float steps may not land exactly on the target.
        if (Mathf.Approximately(_angle, want)) return;
        // The power boost speeds the swing; with no power node the speed is unscaled.
        _angle = Mathf.MoveTowards(_angle, want, SwingSpeed * (_power ? _power.Boost : 1f) * Time.deltaTime);
        Arm.localRotation = Quaternion.Euler(0f, _angle, 0f);
    }

    /// True when the paths are turning something off, or a living creature without a rider that
    /// the filter does not send straight stands in the zone ahead.
    private bool AnyTurning()
    {
        // Path turning is checked first, so the physics query runs only when nothing is already
        // turning off.
        if (_paths && _paths.Turning()) return true;
        int n = Physics.OverlapBoxNonAlloc(
            transform.TransformPoint(new Vector3(0f, 0.74f, -LookAhead / 2f)),
            HalfSize, Hits, transform.rotation, _mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Rigidbody body = Hits[i].attachedRigidbody;
            if (body && body.TryGetComponent(out Character c) &&
                !c.IsPlayer() && !c.IsDead() && !c.HaveRider() && !_filter.CreatureGoesStraight(c)) return true;
        }
        return false;
    }
}
