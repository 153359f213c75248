using UnityEngine;
using Xunit;

namespace ConveyorBelts.Tests;

public class PathTests
{
    // An L: 3 m along x, then 4 m along z.
    private static Path L() => Path.Line(null, 0, Vector3.up, Vector3.zero, new Vector3(3, 0, 0), new Vector3(3, 0, 4));

    // Centre at the origin, from +x round to +z, radius 2; u is not a unit vector on purpose.
    private static Path Arc() => Path.Quarter(null, Vector3.up, Vector3.zero, new Vector3(5, 0, 0), Vector3.forward, 2f);

    [Fact]
    public void Line_SegmentsFollowOnAndLengthIsTheirSum()
    {
        var path = L();
        Assert.Equal(7f, path.Length, 4);
        Approx.Equal(new Vector3(3, 0, 2), path.Point(5f));
    }

    [Theory]
    [InlineData(-1f, -1f, 0f)]
    [InlineData(9f, 3f, 6f)]
    public void Point_OffTheLineRunsOnAlongItsEndSegment(float place, float x, float z)
    {
        Approx.Equal(new Vector3(x, 0, z), L().Point(place));
    }

    [Fact]
    public void Tangent_OnLineIsTheUnitDirectionOfTheSegment()
    {
        Approx.Equal(Vector3.forward, L().Tangent(5f));
    }

    [Fact]
    public void Quarter_IsAQuarterCircleFromUToV()
    {
        var arc = Arc();
        Assert.Equal(Mathf.PI, arc.Length, 4);
        Approx.Equal(new Vector3(2, 0, 0), arc.Point(0f));
        Approx.Equal(new Vector3(Mathf.Sqrt(2), 0, Mathf.Sqrt(2)), arc.Point(arc.Length / 2));
        Approx.Equal(new Vector3(0, 0, 2), arc.Point(arc.Length));
    }

    [Theory]
    [InlineData(-1f, 2f, -1f)]   // back along the entry tangent, -V
    [InlineData(1f, -1f, 2f)]    // on along the exit tangent, -U
    public void Point_OffTheArcRunsOnAlongItsEndTangent(float beyond, float x, float z)
    {
        var arc = Arc();
        var place = beyond < 0 ? beyond : arc.Length + beyond;
        Approx.Equal(new Vector3(x, 0, z), arc.Point(place));
    }

    [Theory]
    [InlineData(-1f, 0f, 1f)]
    [InlineData(0.5f, -0.70710677f, 0.70710677f)]
    [InlineData(9f, -1f, 0f)]
    public void Tangent_OnArcIsClampedToItsEnds(float fraction, float x, float z)
    {
        var arc = Arc();
        Approx.Equal(new Vector3(x, 0, z), arc.Tangent(fraction * arc.Length));
    }

    [Theory]
    [InlineData(0.5f, 2.9f, true)]
    [InlineData(2.9f, 3f, false)]   // the corner belongs to the next segment
    public void Straight_OnlyWithinOneStraightSegment(float a, float b, bool expected)
    {
        Assert.Equal(expected, L().Straight(a, b));
    }

    [Fact]
    public void Straight_NeverOnAnArc()
    {
        Assert.False(Arc().Straight(0.1f, 0.2f));
    }

    [Theory]
    [InlineData(1f, 2f, 1f, 4f)]     // beside the first segment
    [InlineData(-2f, 0f, 0f, 4f)]    // before the start: clamped to 0
    [InlineData(5f, 0f, 3f, 4f)]     // beyond the end: clamped to the end
    public void Nearest_ProjectsOntoLineClampedAndGivesSquaredDistance(float x, float z, float place, float squared)
    {
        var path = Path.Line(null, 0, Vector3.up, Vector3.zero, new Vector3(3, 0, 0));
        Assert.Equal(place, path.Nearest(new Vector3(x, 0, z), out var distance), 4);
        Assert.Equal(squared, distance, 4);
    }

    [Fact]
    public void Nearest_TieGoesToTheEarlierSegment()
    {
        // (1, 1) is 1 from place 1 on the first leg and 1 from place 3 on the second.
        var path = Path.Line(null, 0, Vector3.up, Vector3.zero, new Vector3(2, 0, 0), new Vector3(2, 0, 2));
        Assert.Equal(1f, path.Nearest(new Vector3(1, 0, 1), out _), 4);
    }

    [Theory]
    [InlineData(3f, 3f, 0.5f)]     // inside the quarter: by angle
    [InlineData(1f, -3f, 0f)]      // outside, nearer the start
    [InlineData(-1f, -0.5f, 1f)]   // outside, nearer the end
    public void Nearest_OnArcTakesTheAngleOrTheNearerEnd(float x, float z, float fraction)
    {
        var arc = Arc();
        Assert.Equal(fraction * arc.Length, arc.Nearest(new Vector3(x, 0, z), out _), 4);
    }
}
