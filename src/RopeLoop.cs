/*
 * draws a rope as a closed loop between two points: two straight strands, optional bend pieces for
 * the half turn at each end, and knots that ride along the loop. the constructor only creates and
 * sizes the children, and Layout sets the geometry that Place then reads, so Layout has to run
 * before any Place.
 */
using UnityEngine;

namespace ConveyorBelts;

// one continuous rope through a set of fixed knots: knot i is always at distance
// (travel + i·period/n) mod period from knot 0, so every watcher of the same
// power calls Place with the same travel and they agree. Everything after Layout
// is pure math; the pieces are vanilla log meshes.
internal class RopeLoop
{
    private readonly Transform _root;
    private readonly Transform[] _knots;
    private readonly Transform[] _bends;
    private Vector3 _a, _dir, _side;
    private float _length, _r;

    // `bendPieces` straight pieces per end, for the half turn of rope around each end.
    public RopeLoop(Transform parent, int knots, float thickness, int bendPieces = 0)
    {
        _root = new GameObject("rope").transform;
        _root.SetParent(parent, false);
        // the strands are made before anything else, so they are always children 0 and 1, which is
        // what GetChild(0) and GetChild(1) rely on below.
        for (var i = 0; i < 2; i++)
        {
            PieceBuilder.Mesh(_root, "strand", RopeDrivePost.RopeMesh, RopeDrivePost.RopeMats);
        }

        _knots = new Transform[knots];
        for (var i = 0; i < knots; i++)
        {
            _knots[i] = PieceBuilder.Mesh(_root, "knot", RopeDrivePost.RopeMesh, RopeDrivePost.RopeMats);
            // a log is 0.53 wide and 2.2 long, so a knot is 1.75 times the rope thickness and
            // 0.0545 × 2.2 = 0.12 m along the rope.
            _knots[i].localScale = new Vector3(thickness * 1.75f / 0.53f, thickness * 1.75f / 0.53f, 0.05454545454545456f);
        }

        // the strand logs: 0.53 wide and 2.2 long, standing along the route.
        for (var i = 0; i < 2; i++)
        {
            _root.GetChild(i).localScale = new Vector3(thickness / 0.53f, thickness / 0.53f, 1f);
        }
        // the first half of the bends turns around b and the second half around a. a bendPieces of
        // 0 gives no bends.
        _bends = new Transform[2 * bendPieces];
        for (var i = 0; i < _bends.Length; i++)
        {
            _bends[i] = PieceBuilder.Mesh(_root, "bend", RopeDrivePost.RopeMesh, RopeDrivePost.RopeMats);
            _bends[i].localScale = new Vector3(thickness / 0.53f, thickness / 0.53f, 1f);
        }
    }

    public void Layout(Vector3 a, Vector3 b, Vector3 side, float r)
    {
        var span = b - a;
        _a = a;
        _length = span.magnitude;
        // the clamp stops a division by zero when a equals b, which leaves the direction near
        // zero.
        _dir = span / Mathf.Max(_length, 0.001f);
        _side = side;
        _r = r;

        for (var s = 0; s < 2; s++)
        {
            var strand = _root.GetChild(s);
            // strand 0 runs on the +side and strand 1 on the −side, each centred halfway along the
            // span.
            strand.position = a + (s == 0 ? 1f : -1f) * r * side + _dir * (_length / 2f);
            strand.rotation = Quaternion.LookRotation(_dir, side);
            var sc = strand.localScale;
            strand.localScale = new Vector3(sc.x, sc.y, _length / 2.2f);
        }

        var pieces = _bends.Length / 2;
        var binormal = Vector3.Cross(_dir, side);
        for (var i = 0; i < _bends.Length; i++)
        {
            var entry = i < pieces;
            // each piece sits at the middle of its own slice of the half turn. with 4 pieces the
            // angles are π/8, 3π/8, 5π/8 and 7π/8.
            var angle = (i % Mathf.Max(pieces, 1) + 0.5f) * Mathf.PI / pieces;
            var sign = entry ? 1f : -1f;
            var corner = entry ? b : a;
            var bend = _bends[i];
            bend.position = corner + sign * r * Mathf.Cos(Mathf.PI / (2f * pieces)) * (side * Mathf.Cos(angle) + _dir * Mathf.Sin(angle));
            bend.rotation = Quaternion.LookRotation(sign * (-side * Mathf.Sin(angle) + _dir * Mathf.Cos(angle)), binormal);
            var bc = bend.localScale;
            // the chord is 2r·sin(π/2n). for r = 0.5 and 4 pieces that is 0.383 m, stretched by
            // 1.2 to 0.459 m so that neighbouring pieces overlap.
            bend.localScale = new Vector3(bc.x, bc.y, 2f * r * Mathf.Sin(Mathf.PI / (2f * pieces)) * 1.2f / 2.2f);
        }

        Place(0f);
    }

    public void Place(float travel)
    {
        var r = _r;
        var arc = Mathf.PI * r;
        // with a length of 4 and r = 0.5, the period is 8 + 3.14 = 11.14. three knots are then
        // spaced 3.71 apart.
        var period = 2f * _length + 2f * arc;
        var a = _a;
        var dir = _dir;
        var side = _side;
        for (var i = 0; i < _knots.Length; i++)
        {
            // Repeat keeps s in [0, period), even for negative or very large travel.
            var s = Mathf.Repeat(travel + i * period / _knots.Length, period);
            Vector3 p, tangent;
            if (s < _length)
            {
                p = a + side * r + dir * s;
                tangent = dir;
            }
            else if ((s -= _length) < arc)
            {
                var u = s / r;
                p = a + dir * _length + side * (r * Mathf.Cos(u)) + dir * (r * Mathf.Sin(u));
                tangent = -side * Mathf.Sin(u) + dir * Mathf.Cos(u);
            }
            else if ((s -= arc) < _length)
            {
                p = a - side * r + dir * (_length - s);
                tangent = -dir;
            }
            else
            {
                var u = (s - _length) / r;
                p = a - side * (r * Mathf.Cos(u)) - dir * (r * Mathf.Sin(u));
                tangent = side * Mathf.Sin(u) - dir * Mathf.Cos(u);
            }

            _knots[i].position = p;
            _knots[i].rotation = Quaternion.LookRotation(tangent, Vector3.Cross(dir, side));
        }
    }

    public void Destroy()
    {
        // Unity's bool check is false once the root is destroyed, so a repeated call does nothing.
        if (_root)
        {
            Object.Destroy(_root.gameObject);
        }
    }
}
