using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>A route items ride along: straight segments or a quarter arc, sharing one parameter,
    /// the length ridden so far, from zero at the entry end to the path's own length at the far one.</summary>
    internal sealed class Path
    {
        /// <summary>One straight segment or one quarter arc of the route.</summary>
        private struct Segment
        {
            public bool Arc;
            public Vector3 A, B, U, V;
            public float Radius;
            public float From;
            public float Length;
        }

        public readonly Belt Belt;
        public readonly int Index;
        public readonly Vector3 Up;
        public readonly float Length;

        private readonly Segment[] _segments;

        /// <summary>The piece the path belongs to.</summary>
        public BeltPaths Piece { get { return Belt.Piece; } }

        public readonly List<RidingItem> Items = new List<RidingItem>();
        public readonly List<Hold> Holds = new List<Hold>();

        /// <summary>The port at the path's far end.</summary>
        public Join End;

        /// <summary>How many paths feed the port.</summary>
        public int Feeders;

        /// <summary>The crossed belts' group and the path's position along it.</summary>
        public Run Run;
        public int RunIndex;

        private Path(Belt belt, int index, Vector3 up, Segment[] segments)
        {
            Belt = belt;
            Index = index;
            Up = up;
            _segments = segments;

            // Each segment starts where the ones before it end, so From runs 0, L0, L0 + L1 and
            // Length is their sum.
            var from = 0f;
            for (var i = 0; i < segments.Length; ++i)
            {
                _segments[i].From = from;
                from += segments[i].Length;
            }
            Length = from;
        }

        /// <summary>A straight path through the points, the last one where the metal ends.</summary>
        public static Path Line(Belt belt, int index, Vector3 up, params Vector3[] points)
        {
            // Needs at least two points; with fewer there are no segments and any later lookup
            // fails.
            var segments = new Segment[points.Length - 1];
            for (var i = 0; i < segments.Length; ++i)
                segments[i] = new Segment { A = points[i], B = points[i + 1],
                    Length = Vector3.Distance(points[i], points[i + 1]) };
            return new Path(belt, index, up, segments);
        }

        /// <summary>A quarter-circle path: from centre + u * radius to centre + v * radius.</summary>
        public static Path Quarter(Belt belt, Vector3 up, Vector3 center, Vector3 u, Vector3 v, float radius)
        {
            return new Path(belt, 0, up, new[]
            {
                new Segment { Arc = true, A = center, U = u.normalized, V = v.normalized,
                    Radius = radius, Length = radius * Mathf.PI / 2 }
            });
        }

        /// <summary>The position after ridden metres.</summary>
        public Vector3 Point(float place)
        {
            var index = SegmentAt(place);
            var segment = _segments[index];
            var rode = place - segment.From;
            // A straight segment is interpolated without a clamp, so places outside it run on
            // along the same line.
            if (!segment.Arc)
                return segment.A + (segment.B - segment.A) * (rode / segment.Length);
            // Off the ends, straight on along the arc's tangent.
            if (rode <= 0)
                return segment.A + segment.U * segment.Radius + segment.V * rode;
            // Past the arc's end the point runs on along the exit tangent, which is -U.
            if (rode > segment.Length)
                return segment.A + segment.V * segment.Radius - segment.U * (rode - segment.Length);
            var angle = rode / segment.Radius;
            return segment.A + (Mathf.Cos(angle) * segment.U + Mathf.Sin(angle) * segment.V) * segment.Radius;
        }

        /// <summary>The unit tangent pointing down the route.</summary>
        public Vector3 Tangent(float place)
        {
            var segment = _segments[SegmentAt(place)];
            if (!segment.Arc)
                return (segment.B - segment.A) / segment.Length;
            // The tangent is clamped to the arc's ends, matching the straight runs that Point uses
            // outside them.
            var angle = Mathf.Clamp(place - segment.From, 0f, segment.Length) / segment.Radius;
            return -Mathf.Sin(angle) * segment.U + Mathf.Cos(angle) * segment.V;
        }

        /// <summary>Whether the two places lie on the same straight segment.</summary>
        public bool Straight(float a, float b)
        {
            var segment = SegmentAt(a);
            return !_segments[segment].Arc && SegmentAt(b) == segment;
        }

        /// <summary>The segment holding the place; past the end, the last one.</summary>
        private int SegmentAt(float place)
        {
            // The last segment is never tested, so it takes every place beyond the others,
            // negative ones on a one-segment path too.
            for (var i = 0; i < _segments.Length - 1; ++i)
                if (place < _segments[i].From + _segments[i].Length)
                    return i;
            return _segments.Length - 1;
        }

        /// <summary>The place on the route nearest the point, and the square of its distance from it.</summary>
        public float Nearest(Vector3 point, out float distance)
        {
            var best = 0f;
            distance = float.MaxValue;
            foreach (var segment in _segments)
            {
                float rode;
                if (!segment.Arc)
                {
                    var direction = segment.B - segment.A;
                    // The projection is clamped to the segment, so a point beyond the end maps to
                    // the end itself.
                    rode = Mathf.Clamp(Vector3.Dot(point - segment.A, direction) / direction.sqrMagnitude,
                        0f, 1f) * segment.Length;
                }
                else
                {
                    // The angle, clamped to the quarter arc; past its ends the nearer end is taken.
                    var from = point - segment.A;
                    var angle = Mathf.Atan2(Vector3.Dot(from, segment.V), Vector3.Dot(from, segment.U));
                    // Atan2 puts the start of the arc at U as 0 and its end at V as π/2.
                    if (angle >= 0 && angle <= Mathf.PI / 2)
                        rode = angle * segment.Radius;
                    else
                        rode = (point - Point(segment.From)).sqrMagnitude
                            <= (point - Point(segment.From + segment.Length)).sqrMagnitude ? 0 : segment.Length;
                }
                var on = segment.From + rode;
                var off = (Point(on) - point).sqrMagnitude;
                // Strictly less, so the earlier segment wins a tie, such as a point equally close
                // to a shared corner.
                if (off < distance)
                {
                    distance = off;
                    best = on;
                }
            }
            return best;
        }

        public override string ToString()
        {
            return $"{Piece.name}#{Index}";
        }
    }
}
