using UnityEngine;
using System.Collections.Generic;

namespace ConveyorBelts;

internal sealed class Arch
{
    public bool Stands = true;
}

// Moves the slats around the belt's loop and turns the rollers and the wheel.
public class BeltAnimator : MonoBehaviour
{
    public Transform[] Slats;
    // The chevron over each slat, when it carries one; it follows its slat.
    public Transform[] Marks;
    public Transform[] Rollers;
    public Transform Wheel;
    // The length of the belt's straight runs.
    public float Span;
    // +1 or -1: the way the slats run.
    public float Direction = 1f;
    private PowerNode _power;
    private BeltMover _mover;
    private bool _on;

    // Cameras farther than this don't see a belt.
    internal const float Far = 80f;
    // How far outside a camera's view a belt still counts as seen.
    private const float Reach = 4f;
    // When set, every belt counts as seen.
    internal static bool Everywhere;

    internal static readonly HashSet<BeltAnimator> Loaded = new();
    private static readonly List<Camera> Cameras = new();
    private static readonly List<Plane[]> Views = new();
    private static Camera[] _all = new Camera[4];
    private static int _viewsFrame = -1;

    private void Awake()
    {
        _power = GetComponent<PowerNode>();
        _mover = GetComponentInParent<BeltMover>();
        ShowMarks();
    }

    private void Start()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid()) CheapDraw.Add(this);
    }

    private void OnDestroy() { CheapDraw.Remove(this); }

    private void OnEnable()
    {
        Loaded.Add(this);
        _on = true;
    }

    private void OnDisable()
    {
        Loaded.Remove(this);
        _on = false;
    }

    // Shows the chevron on every ChevronEvery-th slat.
    public void ShowMarks()
    {
        if (Marks == null || Marks.Length == 0) return;
        // Falls back to 4 before the config is bound; 0 or less hides every chevron.
        int every = BeltLook.ChevronEvery?.Value ?? 4;
        for (int i = 0; i < Marks.Length; i++)
            Marks[i].gameObject.SetActive(every > 0 && i % every == 0);
    }

    private float _travel, _spin;
    internal float LoopLength => BeltPiece.LoopLength(Span);
    internal float Travel => _travel;
    internal float Spin => _spin;

    // Moves on by the belt's speed while powered.
    internal void Advance(float dt)
    {
        if (!_on || !_power || !_power.Powered) return;
        // Without a BeltMover the belt runs at 0.6 per second.
        float v = Direction * (_mover ? _mover.Speed : BeltPiece.Speed) * dt;
        // The slats wrap at the loop length; the spin wraps at one turn of a 0.17 radius roller,
        // about 1.068.
        _travel = Mathf.Repeat(_travel + v, LoopLength);
        _spin = Mathf.Repeat(_spin + v, 2f * Mathf.PI * BeltPiece.PathRadius);
    }

    // Every powered belt a camera sees is laid out, and moved on when advance is set.
    internal static void AnimateAll(bool advance)
    {
        float dt = Time.deltaTime;
        foreach (BeltAnimator animator in Loaded)
        {
            // Unpowered or unseen belts keep their last pose and don't move on, so their travel
            // pauses too.
            if (!animator._power || !animator._power.Powered || !animator.Seen()) continue;
            if (advance) animator.Advance(dt);
            animator.Layout(animator._travel, animator._spin);
        }
    }

    // Whether a camera within Far of this belt has it in view, give or take Reach.
    private bool Seen()
    {
        if (Everywhere) return true;
        if (_viewsFrame != Time.frameCount) FindViews();

        Vector3 pos = transform.position;
        int layer = 1 << gameObject.layer;
        for (int i = 0; i < Cameras.Count; i++)
        {
            Camera camera = Cameras[i];
            if (!camera || (camera.cullingMask & layer) == 0) continue;
            // 6400 is Far squared, 80 times 80, compared without a square root.
            if ((camera.transform.position - pos).sqrMagnitude > 6400f) continue;

            Plane[] view = Views[i];
            bool seen = true;
            // A point counts as inside when it lies no more than Reach behind each of the six
            // planes.
            for (int p = 0; p < view.Length && seen; p++) seen = view[p].GetDistanceToPoint(pos) >= -Reach;
            if (seen) return true;
        }
        return false;
    }

    // The cameras and their frustum planes, read once per frame.
    private static void FindViews()
    {
        _viewsFrame = Time.frameCount;
        // The buffer doubles past the camera count, so a few added cameras don't force a new array
        // every frame.
        if (_all.Length < Camera.allCamerasCount) _all = new Camera[Camera.allCamerasCount * 2];
        int count = Camera.GetAllCameras(_all);
        Cameras.Clear();
        for (int i = 0; i < count; i++)
        {
            // Plane arrays are kept and reused across frames, one per camera slot.
            if (Views.Count <= i) Views.Add(new Plane[6]);
            Cameras.Add(_all[i]);
            GeometryUtility.CalculateFrustumPlanes(_all[i], Views[i]);
        }
    }

    // The slats spread evenly over the loop, travel along it.
    public void Layout(float travel, float spin)
    {
        float pitch = LoopLength / Slats.Length;
        for (int i = 0; i < Slats.Length; i++)
        {
            // With 20 slats on a loop of 4, the pitch is 0.2 and slat 3 sits at travel plus 0.6,
            // wrapped.
            Place(Slats[i], (travel + i * pitch) % LoopLength);
            // The mark takes its slat's local pose.
            if (Marks != null && Marks.Length > i)
                Marks[i].SetLocalPositionAndRotation(Slats[i].localPosition, Slats[i].localRotation);
        }
        Turn(spin);
    }

    // The rollers and the wheel turn together.
    internal void Turn(float spin)
    {
        // Spin is run length on the roller rim, so dividing by the radius 0.17 gives the turn in
        // radians.
        Quaternion pose = Quaternion.Euler(spin / BeltPiece.PathRadius * Mathf.Rad2Deg, 0, 0);
        foreach (Transform roller in Rollers) roller.localRotation = pose;
        Wheel.localRotation = pose;
    }

    private void Place(Transform slat, float s)
    {
        slat.localPosition = Pose(s, out float angle);
        slat.localRotation = Quaternion.Euler(angle * Mathf.Rad2Deg, 0, 0);
    }

    // The point at run length s along the loop: a straight, a half circle of radius
    // 0.17 over one roller, the straight back and the half circle over the other.
    internal Vector3 Pose(float s, out float angle)
    {
        // The loop is Span, then a half circle, Span back and a half circle, 2 Span plus 2π times
        // 0.17 in all, centred 0.25 up.
        float half = Span / 2f, radius = BeltPiece.PathRadius, centre = BeltPiece.RollerY;
        float arc = Mathf.PI * radius;
        float y;
        if (s < Span)
        {
            angle = 0f;
            y = -half + s;
        }
        else if ((s -= Span) < arc)
        {
            angle = s / radius;
            y = half;
        }
        else if ((s -= arc) < Span)
        {
            angle = Mathf.PI;
            y = half - s;
        }
        else
        {
            s -= Span;
            // The second half circle goes from π to 2π, ending where the first straight starts.
            angle = Mathf.PI + s / radius;
            y = -half;
        }
        return new Vector3(0, centre + radius * Mathf.Cos(angle), y + radius * Mathf.Sin(angle));
    }
}

internal static class BeltLook
{
    // Every how many slats one carries a chevron, pointing the way the
    // belt moves; 0 is off.
    public static BepInEx.Configuration.ConfigEntry<int> ChevronEvery;

    public static void Bind(BepInEx.Configuration.ConfigFile config)
    {
        ChevronEvery = config.Bind("Look", "ChevronEvery", 4,
            new BepInEx.Configuration.ConfigDescription("Every how many slats one carries a dark chevron that points the way the belt runs. 0 shows none.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 16)));
        // Chevrons are shown again on every loaded belt as soon as the setting changes, with no
        // reload needed.
        ChevronEvery.SettingChanged += (_, _) =>
        {
            foreach (BeltAnimator animator in BeltAnimator.Loaded) animator.ShowMarks();
        };
    }
}
