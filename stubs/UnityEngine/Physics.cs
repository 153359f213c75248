// Stand-in for Unity's physics: box, sphere, capsule and mesh colliders on layers, ray and overlap queries, rigidbodies that fall under gravity onto colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table in this stub, while Unity reads them from the
        /// project's tag and layer settings.
        /// </summary>
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "", "",
        };

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public partial struct RaycastHit
    {
        private Collider m_Collider;
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Collider collider => m_Collider;

        public Vector3 point
        {
            get => m_Point;
            set => m_Point = value;
        }

        public Vector3 normal
        {
            get => m_Normal;
            set => m_Normal = value;
        }

        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }

        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public partial class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();

        private bool m_Enabled = true;
        private bool m_IsTrigger;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled && !value) Rigidbody.WakeAll();
                m_Enabled = value;
            }
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public Rigidbody attachedRigidbody => engineOwner != null ? engineOwner.GetComponentInParent<Rigidbody>(true) : null;

        // The collider's box in its own space (for boxes the shape itself, for the others the box around it).
        internal virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }

        public Bounds bounds
        {
            get
            {
                LocalBox(out var c, out var s);
                var t = transform;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    b.Encapsulate(t.TransformPoint(c + Vector3.Scale(corner, s)));
                }
                return b;
            }
        }

        internal bool Live => m_Enabled && IsAlive && engineOwner != null && engineOwner.activeInHierarchy;

        /// <summary>
        /// Every shape is clamped against its local box in this stub, so for spheres, capsules and
        /// meshes the point lies on the box around them, unlike Unity, which uses the real collider
        /// shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            LocalBox(out var c, out var s);
            var t = transform;
            var p = t.InverseTransformPoint(position) - c;
            var h = s * 0.5f;
            var q = new Vector3(Math.Clamp(p.x, -h.x, h.x), Math.Clamp(p.y, -h.y, h.y), Math.Clamp(p.z, -h.z, h.z));
            return t.TransformPoint(q + c);
        }

        // The nearest point where the ray (unit direction) meets the shape, within maxDistance.
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            LocalBox(out var c, out var s);
            return CastBox(origin, direction, maxDistance, c, s, out hit);
        }

        internal bool CastBox(Vector3 origin, Vector3 direction, float maxDistance, Vector3 c, Vector3 s, out RaycastHit hit)
        {
            hit = default;
            var t = transform;
            var o = t.InverseTransformPoint(origin) - c;
            var d = t.InverseTransformPoint(origin + direction) - c - o;
            float near = 0f, far = maxDistance;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], hi = s[i] * 0.5f;
                if (Math.Abs(di) < 1e-9f)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float enterSign = -Math.Sign(di);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                    sign = enterSign;
                }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            var n = Vector3.zero;
            if (axis >= 0) n[axis] = sign / Math.Max(1e-6f, Math.Abs(t.lossyScale[axis]));
            else n = -direction;
            var normal = axis >= 0 ? t.TransformDirection(n).normalized : n;
            hit = new RaycastHit(this, origin + direction * near, normal, near);
            return true;
        }

        // The collider as a box in the world: centre, axes and half sizes.
        internal virtual void WorldBox(out Vector3 center, out Vector3[] axes, out Vector3 half)
        {
            LocalBox(out var c, out var s);
            var t = transform;
            center = t.TransformPoint(c);
            var r = t.rotation;
            axes = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            var ls = t.lossyScale;
            half = new Vector3(Math.Abs(s.x * ls.x), Math.Abs(s.y * ls.y), Math.Abs(s.z * ls.z)) * 0.5f;
        }

        internal virtual bool OverlapsSphere(Vector3 center, float radius)
        {
            return (ClosestPoint(center) - center).sqrMagnitude <= radius * radius;
        }

        internal virtual bool OverlapsBox(Vector3 center, Vector3[] axes, Vector3 half)
        {
            WorldBox(out var c, out var a, out var h);
            return Physics.BoxesOverlap(center, axes, half, c, a, h);
        }

        internal override void OnAttached()
        {
            if (!s_all.Contains(this)) s_all.Add(this);
        }

        internal override void Teardown(bool wasActive)
        {
            s_all.Remove(this);
            Rigidbody.WakeAll();
        }
    }

    public sealed partial class BoxCollider : Collider
    {
        private Vector3 m_Center = Vector3.zero;
        private Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = m_Center;
            size = m_Size;
        }
    }

    public sealed partial class SphereCollider : Collider
    {
        private Vector3 m_Center = Vector3.zero;
        private float m_Radius = 0.5f;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = m_Center;
            size = Vector3.one * (m_Radius * 2f);
        }

        private float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return m_Radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            return Physics.CastSphere(this, origin, direction, maxDistance, transform.TransformPoint(m_Center), WorldRadius, out hit);
        }

        internal override bool OverlapsSphere(Vector3 center, float radius)
        {
            float r = WorldRadius + radius;
            return (transform.TransformPoint(m_Center) - center).sqrMagnitude <= r * r;
        }

        internal override bool OverlapsBox(Vector3 center, Vector3[] axes, Vector3 half)
        {
            var c = transform.TransformPoint(m_Center);
            var closest = Physics.ClosestOnBox(center, axes, half, c);
            float r = WorldRadius;
            return (closest - c).sqrMagnitude <= r * r;
        }
    }

    public sealed partial class CapsuleCollider : Collider
    {
        private Vector3 m_Center = Vector3.zero;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        private int m_Direction = 1;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        public float height
        {
            get => m_Height;
            set => m_Height = value;
        }

        public int direction
        {
            get => m_Direction;
            set => m_Direction = value;
        }

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = m_Center;
            size = Vector3.one * (m_Radius * 2f);
            size[m_Direction] = Math.Max(m_Height, m_Radius * 2f);
        }

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform;
            var s = t.lossyScale;
            float across = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i != m_Direction) across = Math.Max(across, Math.Abs(s[i]));
            }
            r = m_Radius * across;
            var axis = Vector3.zero;
            axis[m_Direction] = 1f;
            var c = t.TransformPoint(m_Center);
            var along = t.TransformVector(axis);
            float halfLine = Math.Max(0f, m_Height * 0.5f * along.magnitude - r);
            var unit = along.normalized;
            a = c - unit * halfLine;
            b = c + unit * halfLine;
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            Segment(out var a, out var b, out var r);
            hit = default;
            bool any = false;
            float best = maxDistance;
            // The capsule is cast as 17 spheres spaced evenly along its core segment in this stub,
            // so hits near the ends can differ slightly from Unity, which casts against the exact
            // capsule.
            for (float step = 0f; step <= 1.0001f; step += 1f / 16f)
            {
                if (Physics.CastSphere(this, origin, direction, best, Vector3.Lerp(a, b, step), r, out var h) && h.distance <= best)
                {
                    best = h.distance;
                    hit = h;
                    any = true;
                }
            }
            return any;
        }

        internal override bool OverlapsSphere(Vector3 center, float radius)
        {
            Segment(out var a, out var b, out var r);
            var p = Physics.ClosestOnSegment(a, b, center);
            return (p - center).sqrMagnitude <= (r + radius) * (r + radius);
        }
    }

    public sealed partial class MeshCollider : Collider
    {
        private Mesh m_SharedMesh;
        private bool m_Convex;

        public Mesh sharedMesh
        {
            get => m_SharedMesh;
            set => m_SharedMesh = value;
        }

        public bool convex
        {
            get => m_Convex;
            set => m_Convex = value;
        }

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            if (m_SharedMesh)
            {
                var b = m_SharedMesh.bounds;
                center = b.center;
                size = b.size;
            }
            else
            {
                center = Vector3.zero;
                size = Vector3.zero;
            }
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!m_SharedMesh) return false;
            var v = m_SharedMesh.vertices;
            var tri = m_SharedMesh.triangles;
            // Convex meshes are cast against their local bounding box in this stub, unlike Unity,
            // which casts against the mesh's convex hull.
            if (tri.Length < 3 || m_Convex) return base.Cast(origin, direction, maxDistance, out hit);
            var t = transform;
            var world = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) world[i] = t.TransformPoint(v[i]);
            bool any = false;
            float best = maxDistance;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                if (Physics.CastTriangle(origin, direction, world[tri[i]], world[tri[i + 1]], world[tri[i + 2]], out float d, out var n) && d <= best)
                {
                    best = d;
                    // A triangle is hit from either side in this stub, with the normal turned to
                    // face the ray, whereas Unity by default skips back faces of a non-convex mesh
                    // (Physics.queriesHitBackfaces is false).
                    hit = new RaycastHit(this, origin + direction * d, Vector3.Dot(n, direction) > 0f ? -n : n, d);
                    any = true;
                }
            }
            return any;
        }
    }

    public partial class Joint : Component
    {
    }

    public sealed partial class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_all = new List<Rigidbody>();

        private float m_Mass = 1f;
        private bool m_UseGravity = true;
        private bool m_IsKinematic;
        [NonSerialized] private Vector3 m_Velocity;
        [NonSerialized] private Vector3 m_AngularVelocity;
        [NonSerialized] private float m_RestTime;
        [NonSerialized] private bool m_Sleeping;
        [NonSerialized] private Vector3 m_SleptAt;

        private const float Friction = 0.6f;

        // A collider going away or switching off wakes the bodies, which may have rested on it.
        internal static void WakeAll()
        {
            foreach (var body in s_all) body.WakeUp();
        }

        public void WakeUp()
        {
            m_Sleeping = false;
            m_RestTime = 0f;
        }

        public float mass
        {
            get => m_Mass;
            set => m_Mass = value;
        }

        public bool useGravity
        {
            get => m_UseGravity;
            set => m_UseGravity = value;
        }

        public bool isKinematic
        {
            get => m_IsKinematic;
            set => m_IsKinematic = value;
        }

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set
            {
                m_Velocity = value;
                WakeUp();
            }
        }

        /// <summary>
        /// The value is only stored in this stub: Simulate never turns the body, unlike Unity,
        /// which rotates it by this velocity each step.
        /// </summary>
        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set => m_AngularVelocity = value;
        }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void MovePosition(Vector3 position)
        {
            // The transform is set at once in this stub, unlike Unity, which moves the body to the
            // position during the next physics step.
            transform.position = position;
            WakeUp();
        }

        internal List<Collider> OwnColliders()
        {
            var own = new List<Collider>();
            foreach (var c in engineOwner.GetComponentsInChildren<Collider>())
            {
                if (c.Live && !c.isTrigger && c.attachedRigidbody == this) own.Add(c);
            }
            return own;
        }

        // Moves the body's colliders along the direction in small steps and reports the first collider they meet.
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var own = OwnColliders();
            if (own.Count == 0 || direction.sqrMagnitude < 1e-12f) return false;
            direction = direction.normalized;
            // The sweep samples the path every 0.02 units and then bisects eight times between the
            // last clear and the first blocked sample. Unity sweeps the shapes continuously
            // instead, so a collider thinner than a step may be missed here.
            int steps = Math.Max(1, (int)Math.Ceiling(maxDistance / 0.02f));
            for (int i = 0; i <= steps; i++)
            {
                float d = maxDistance * i / steps;
                var other = Physics.Touching(own, direction * d, queryTriggerInteraction, out var at);
                if (other == null) continue;
                float lo = maxDistance * Math.Max(0, i - 1) / steps, hi = d;
                for (int k = 0; k < 8 && i > 0; k++)
                {
                    float mid = (lo + hi) * 0.5f;
                    var found = Physics.Touching(own, direction * mid, queryTriggerInteraction, out var there);
                    if (found == null)
                    {
                        lo = mid;
                        continue;
                    }
                    hi = mid;
                    other = found;
                    at = there;
                }
                d = hi;
                var point = other.ClosestPoint(at);
                var n = at - point;
                n = n.sqrMagnitude < 1e-10f ? -direction : n.normalized;
                hitInfo = new RaycastHit(other, point, n, d);
                return true;
            }
            return false;
        }

        internal override void OnAttached()
        {
            if (!s_all.Contains(this)) s_all.Add(this);
        }

        internal override void Teardown(bool wasActive) => s_all.Remove(this);

        // One fixed step: gravity, then the move, stopped on each axis where it would enter a solid collider.
        internal void Simulate(float dt)
        {
            // The body moves one axis at a time and never turns in this stub, unlike Unity's
            // solver. Gravity applies only while the body is awake.
            if (m_IsKinematic || !engineOwner.activeInHierarchy) return;
            var before = transform.position;
            if (m_Sleeping && (before - m_SleptAt).sqrMagnitude > 1e-10f) WakeUp();
            if (m_Sleeping) return;
            if (m_UseGravity) m_Velocity += Physics.gravity * dt;
            var own = OwnColliders();
            // Colliders it already overlaps (it was made inside them) do not hold it: it moves out of them freely.
            var inside = new HashSet<Collider>();
            for (Collider c; own.Count > 0 && (c = Physics.Touching(own, Vector3.zero, QueryTriggerInteraction.Ignore, out _, inside)) != null;) inside.Add(c);
            bool resting = false;
            for (int axis = 1; axis < 4; axis++)
            {
                int a = axis % 3;
                float move = m_Velocity[a] * dt;
                if (Math.Abs(move) < 1e-7f) continue;
                var delta = Vector3.zero;
                delta[a] = move;
                Collider hit = null;
                while (own.Count > 0 && (hit = Physics.Touching(own, delta, QueryTriggerInteraction.Ignore, out _, inside)) != null && a == 1 && move < 0f)
                {
                    // Coming down on an edge that is not under its middle, it tips off: that collider does not hold it up.
                    Vector3 middle = own[0].bounds.center, low = hit.bounds.min, high = hit.bounds.max;
                    if (middle.x >= low.x && middle.x <= high.x && middle.z >= low.z && middle.z <= high.z) break;
                    inside.Add(hit);
                }
                if (hit == null)
                {
                    transform.position += delta;
                    continue;
                }
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 10; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    var d = Vector3.zero;
                    d[a] = move * mid;
                    if (Physics.Touching(own, d, QueryTriggerInteraction.Ignore, out _, inside) == null) lo = mid;
                    else hi = mid;
                }
                var done = Vector3.zero;
                done[a] = move * lo;
                transform.position += done;
                var v = m_Velocity;
                resting |= a == 1 && move < 0f;
                v[a] = 0f;
                m_Velocity = v;
            }
            // Resting on something, it slides to a stop: friction takes off Friction * g of its level speed each second.
            var level = new Vector3(m_Velocity.x, 0f, m_Velocity.z);
            if (resting && level.sqrMagnitude > 0f)
            {
                float slow = Friction * Physics.gravity.magnitude * dt;
                m_Velocity -= level.magnitude <= slow ? level : level.normalized * slow;
            }
            // A body that has stayed put for a second falls asleep until something wakes it.
            bool still = (transform.position - before).sqrMagnitude < 1e-8f && m_Velocity.sqrMagnitude < 1e-4f;
            m_RestTime = still ? m_RestTime + dt : 0f;
            if (m_RestTime > 1f)
            {
                m_Sleeping = true;
                m_SleptAt = transform.position;
            }
        }
    }

    public static partial class Physics
    {
        private static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Key(collider1, collider2);
            if (ignore) s_ignored.Add(key);
            else s_ignored.Remove(key);
        }

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        private static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (!c.isTrigger) return true;
            return q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            // In this stub, a ray that starts inside a box or sphere collider reports that
            // collider at distance zero. Unity does not detect colliders whose volume contains the
            // ray's origin.
            foreach (var h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || h.distance < hitInfo.distance) hitInfo = h;
                any = true;
            }
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            direction = direction.normalized;
            foreach (var c in Collider.s_all.ToArray())
            {
                if (Accepts(c, layerMask, q) && c.Cast(origin, direction, maxDistance, out var hit)) hits.Add(hit);
            }
            return hits;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var c in Collider.s_all.ToArray())
            {
                if (Accepts(c, layerMask, queryTriggerInteraction) && c.OverlapsSphere(position, radius)) found.Add(c);
            }
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var axes = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            var found = new List<Collider>();
            foreach (var c in Collider.s_all.ToArray())
            {
                if (Accepts(c, layerMask, queryTriggerInteraction) && c.OverlapsBox(center, axes, halfExtents)) found.Add(c);
            }
            return found.ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        }

        private static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // The first solid collider (not one of the body's own, not ignored with them) that the body's colliders touch
        // when moved by the offset.
        internal static Collider Touching(List<Collider> own, Vector3 offset, QueryTriggerInteraction q, out Vector3 at, HashSet<Collider> inside = null)
        {
            at = Vector3.zero;
            foreach (var mine in own)
            {
                mine.WorldBox(out var c, out var axes, out var half);
                c += offset;
                foreach (var other in Collider.s_all.ToArray())
                {
                    if (own.Contains(other) || !Accepts(other, -1, q) || s_ignored.Contains(Key(mine, other)) || inside != null && inside.Contains(other)) continue;
                    if (other.attachedRigidbody != null && other.attachedRigidbody == mine.attachedRigidbody) continue;
                    var shrunk = new Vector3(Math.Max(0f, half.x - 0.001f), Math.Max(0f, half.y - 0.001f), Math.Max(0f, half.z - 0.001f));
                    if (other.OverlapsBox(c, axes, shrunk))
                    {
                        at = c;
                        return other;
                    }
                }
            }
            return null;
        }

        internal static void Simulate(float dt)
        {
            foreach (var body in Rigidbody.s_all.ToArray())
            {
                if (body) body.Simulate(dt);
            }
        }

        internal static bool CastSphere(Collider engineOwner, Vector3 origin, Vector3 direction, float maxDistance, Vector3 center, float radius, out RaycastHit hit)
        {
            hit = default;
            var m = origin - center;
            float b = Vector3.Dot(m, direction);
            float c = Vector3.Dot(m, m) - radius * radius;
            if (c > 0f && b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            float t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            if (t > maxDistance) return false;
            var p = origin + direction * t;
            var n = p - center;
            hit = new RaycastHit(engineOwner, p, n.sqrMagnitude > 1e-12f ? n.normalized : -direction, t);
            return true;
        }

        internal static bool CastTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float distance, out Vector3 normal)
        {
            distance = 0f;
            var e1 = b - a;
            var e2 = c - a;
            normal = Vector3.Cross(e1, e2).normalized;
            var p = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-10f) return false;
            float inv = 1f / det;
            var s = origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(direction, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            distance = Vector3.Dot(e2, q) * inv;
            return distance >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f) return a;
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / len, 0f, 1f);
            return a + ab * t;
        }

        internal static Vector3 ClosestOnBox(Vector3 center, Vector3[] axes, Vector3 half, Vector3 p)
        {
            var d = p - center;
            var q = center;
            for (int i = 0; i < 3; i++)
            {
                float dist = Math.Clamp(Vector3.Dot(d, axes[i]), -half[i], half[i]);
                q += axes[i] * dist;
            }
            return q;
        }

        // Separating-axis test of two oriented boxes.
        internal static bool BoxesOverlap(Vector3 ca, Vector3[] a, Vector3 ha, Vector3 cb, Vector3[] b, Vector3 hb)
        {
            var d = cb - ca;
            var tests = new List<Vector3>(15);
            tests.AddRange(a);
            tests.AddRange(b);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    var x = Vector3.Cross(a[i], b[j]);
                    if (x.sqrMagnitude > 1e-8f) tests.Add(x.normalized);
                }
            }
            foreach (var axis in tests)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += ha[i] * Math.Abs(Vector3.Dot(a[i], axis));
                    rb += hb[i] * Math.Abs(Vector3.Dot(b[i], axis));
                }
                if (Math.Abs(Vector3.Dot(d, axis)) > ra + rb) return false;
            }
            return true;
        }
    }
}
