using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConveyorBelts
{
    // How a chest portal sits on its host: pushed flush to the host's front and tilted to its
    // slant, with iron straps traced over the host's face and top edge.
    public class ChestPortalLook : MonoBehaviour
    {
        public Transform Seat;          // the portal's holder, fitted to its host
        public Transform Pop;           // the one that pops when an item goes through
        public Transform Mouth;         // where items go in and come out
        public Light    Glow;
        public float    GlowBase;
        public Mesh     Cube;
        public Material Iron;

        internal Piece Host { get; private set; }
        internal int Went, Came;            // items that left / arrived
        internal Vector3 HostPoint;
        private Transform _straps;
        private bool _fitted;
        private Vector3 _fitAt;
        private Quaternion _fitTurn;
        private float _nextTry;

        internal const float K = 0.11820331f;
        internal const float Foot = -0.16193853f;
        internal const float Back = 0.06f, StrapThick = 0.012f;
        private const float Turn = 90f, SpinUp = 720f, Grows = 0.5f, Fade = 1.5f;
        private const float StrapX = 0.2f, StrapWidth = 0.05f, Hook = 0.18f;

        internal int StrapParts { get { return _straps ? _straps.childCount : 0; } }

        private float _flash;
        private Vector3 _popScale;
        public void Flash() { _flash = 1f; }

        private void Start()
        {
            if (Pop) _popScale = Pop.localScale;
        }

        private void Update()
        {
            // Refit when something moved, and when the host shows up on a chest under the portal.
            if (!_fitted || transform.position != _fitAt || transform.rotation != _fitTurn
                || (!Host && Time.time >= _nextTry)) Fit();

            // Fade also scales the glow boost, so a flash adds up to 1.5 times the base intensity
            // and drains in about 0.67 s.
            _flash = Mathf.Max(0f, _flash - Time.deltaTime * Fade);
            if (Glow) Glow.intensity = GlowBase * (1f + 0.15f * Mathf.Sin(Time.time * 3f) + Fade * _flash);

            if (!Pop) return;
            Pop.localScale = _popScale * (1f + Grows * _flash);
            // Spins the pop about the mouth at 90 °/s, rising to 810 °/s at the peak of a flash.
            if (Mouth) Pop.RotateAround(Mouth.position, Seat.forward, -(Turn + SpinUp * _flash) * Time.deltaTime);
        }

        // Move the seat onto the host's front and pitch it by the slant between two heights,
        // then lay the straps.
        private void Fit()
        {
            _fitted = true;
            _fitAt = transform.position;
            _fitTurn = transform.rotation;
            _nextTry = Time.time + 1f; // and poll, in case a host is built under a portal that didn't move

            // Old straps are dropped and the seat reset first, so a failed host search leaves a
            // bare, unfitted seat instead of stale straps.
            if (_straps) Destroy(_straps.gameObject);
            _straps = null;
            Seat.localPosition = Vector3.zero;
            Seat.localRotation = Quaternion.identity;

            Host = FindHost();
            if (!Host) return;

            const float half = 0.15f;
            var a = Front(-half);
            var b = Front(half);
            Seat.localPosition = new Vector3(0, 0, (a + b) / 2f);
            // Tilts by the slope between the front depths 0.3 apart; if the front 0.15 above sits
            // 0.03 nearer than 0.15 below, the pitch is about 5.7°.
            Seat.localRotation = Quaternion.Euler(-Mathf.Atan2(a - b, 2f * half) * Mathf.Rad2Deg, 0f, 0f);

            _straps = new GameObject("straps").transform;
            _straps.SetParent(Seat.parent, false);
            Strap(-StrapX);
            Strap(StrapX);
        }

        // Nearest host piece behind the portal, on its own line.
        private Piece FindHost()
        {
            Piece nearest = null;
            var best = float.MaxValue;
            // Casts 1.2 back from 0.5 in front of the portal, so a host up to 0.7 behind its
            // origin is found; only pieces with a ChestPortal kind count.
            foreach (var hit in Physics.RaycastAll(transform.TransformPoint(new Vector3(0, 0, 0.5f)), -transform.forward, 1.2f))
            {
                if (!hit.collider || hit.collider.isTrigger) continue;
                var piece = hit.collider.GetComponentInParent<Piece>();
                if (!piece || hit.distance >= best || ChestPortal.KindOf(piece.gameObject) == ChestPortal.HostKind.None) continue;
                nearest = piece; best = hit.distance;
            }
            return nearest;
        }

        // First point on the host along a ray given in the portal's own space, or null.
        private Vector3? Touch(Vector3 from, Vector3 dir)
        {
            dir = dir.normalized;
            var found = float.MaxValue;
            foreach (var hit in Physics.RaycastAll(transform.TransformPoint(from), transform.TransformDirection(dir), 6f))
            {
                if (!hit.collider || hit.collider.isTrigger) continue;
                // Only hits on the current host count, so straps and rays ignore neighbouring
                // pieces.
                if (hit.collider.GetComponentInParent<Piece>() == Host) found = Mathf.Min(found, hit.distance);
            }
            return found != float.MaxValue ? from + dir * found : (Vector3?)null;
        }

        // Where the host's front is at height y, averaged over a ray at either side.
        private float Front(float y)
        {
            var sum = 0f;
            var hits = 0;
            foreach (var x in new[] { -0.3f, 0.3f })
            {
                // Rays start at z = Fade (1.5) in front, reusing that constant as a starting
                // distance; with both rays missing the front reads 0, so the seat stays at the
                // origin.
                var hit = Touch(new Vector3(x, y, Fade), Vector3.back);
                if (hit == null) continue;
                sum += hit.Value.z; hits++;
            }
            // A miss on one side falls back to the other side alone.
            return hits > 0 ? sum / hits : 0f;
        }

        // One strap at x: traced up the host's face until the rays miss, hooked over the top
        // edge, cut into straight bars at the corners, with a bolt at its foot.
        private void Strap(float x)
        {
            var points = new List<Vector3>();
            // Walks up in 0.03 steps from just below the foot until the first miss, which marks
            // the host's top edge; the 3 cap bounds the loop.
            for (var y = Foot - 0.06f; y < 3f; y += 0.03f)
            {
                var hit = Touch(new Vector3(x, y, Fade), Vector3.back);
                if (hit == null) break;
                points.Add(hit.Value);
            }
            // No hit at the first height means no strap at this x.
            if (points.Count == 0) return;

            var top = points[points.Count - 1];
            for (var d = 0.02f; d < Hook; d += 0.03f)
            {
                // Drops rays from 1 above the top, stepping back past the front edge up to Hook,
                // to trace the strap over the lid.
                var hit = Touch(new Vector3(x, top.y + 1f, top.z - d), Vector3.down);
                if (hit != null) points.Add(hit.Value);
            }

            var corners = new List<Vector3> { points[0] };
            for (var i = 1; i + 1 < points.Count; i++)
            {
                var step = points[i] - corners[corners.Count - 1];
                // Keeps a point as a corner only when the path bends by over 3° and it lies at
                // least 0.005 from the last corner, so a flat face becomes a single bar.
                if (step.magnitude >= 0.005f && Vector3.Angle(step, points[i + 1] - points[i]) > 3f) corners.Add(points[i]);
            }
            corners.Add(points[points.Count - 1]);

            for (var i = 0; i + 1 < corners.Count; i++)
            {
                var run = corners[i + 1] - corners[i];
                if (run.magnitude < 0.005f) continue;
                // Normal to the run in the y-z plane; the 0.006 lift keeps the bar off the surface
                // to avoid z-fighting.
                var up = new Vector3(0f, -run.z, run.y).normalized;
                Bar(_straps, "strap", Cube, Iron, corners[i] + up * 0.006f, corners[i + 1] + up * 0.006f, up, StrapWidth, StrapThick);
            }
            Box(_straps, "bolt", Cube, Iron, points[0] + new Vector3(0f, 0.02f, 0.016f), new Vector3(0.022f, 0.022f, 0.01f), Quaternion.Euler(0f, 0f, 45f));
        }

        internal static Transform Box(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Vector3 scale, Quaternion rot)
        {
            var box = PieceBuilder.Box(parent, name, mesh, new[] { mat }, pos, scale);
            box.localRotation = rot;
            return box;
        }

        internal static void Bar(Transform parent, string name, Mesh mesh, Material mat, Vector3 a, Vector3 b, Vector3 up, float width, float thick)
        {
            var along = b - a;
            // Lengthened by thick so neighbouring bars overlap at the corners without gaps.
            Box(parent, name, mesh, mat, (a + b) / 2f, new Vector3(width, thick, along.magnitude + thick), Quaternion.LookRotation(along, up));
        }
    }
}
