using UnityEngine;
using Xunit;

namespace ConveyorBelts.Tests;

public class RopeLoopTests
{
    // A 4 m span along x with the outgoing strand 1 m off on +z; one lap is 8 + 2π.
    private static readonly Vector3 B = new Vector3(4, 0, 0);

    // The rope's own root: strands are children 0 and 1, then the knots, then the bends.
    private static Transform Rope(int knots, int bendPieces = 0, float travel = 0f, bool place = true)
    {
        var parent = new GameObject("post").transform;
        var loop = new RopeLoop(parent, knots, 0.05f, bendPieces);
        loop.Layout(Vector3.zero, B, Vector3.forward, 1f);
        if (place)
            loop.Place(travel);
        return parent.GetChild(0);
    }

    [Fact]
    public void Layout_StrandsRunMidwayOnEitherSideStretchedToTheSpan()
    {
        var rope = Rope(0);
        Approx.Equal(new Vector3(2, 0, 1), rope.GetChild(0).position);
        Approx.Equal(new Vector3(2, 0, -1), rope.GetChild(1).position);
        Assert.Equal(4f / 2.2f, rope.GetChild(0).localScale.z, 4);
    }

    [Fact]
    public void Layout_EndsThatMeetStillGiveFinitePlaces()
    {
        var parent = new GameObject("post").transform;
        new RopeLoop(parent, 1, 0.05f).Layout(B, B, Vector3.forward, 1f);
        Approx.Equal(B + Vector3.forward, parent.GetChild(0).GetChild(0).position);
    }

    [Fact]
    public void Layout_PutsKnotsOnTheRopeBeforeAnyPlace()
    {
        Approx.Equal(new Vector3(0, 0, 1), Rope(1, place: false).GetChild(2).position);
    }

    [Theory]
    [InlineData(1f, 1f, 1f, 1f, 0f)]                     // out along +side
    [InlineData(5.5707964f, 5f, 0f, 0f, -1f)]            // halfway round the turn at b
    [InlineData(8.141593f, 3f, -1f, -1f, 0f)]            // back along -side
    [InlineData(12.712389f, -1f, 0f, 0f, 1f)]            // halfway round the turn at a
    [InlineData(-1f, -0.84147096f, 0.5403023f, 0.5403023f, 0.84147096f)]  // negative travel wraps round the lap
    public void Place_KnotFollowsTheLapFacingDownIt(float travel, float x, float z, float forwardX, float forwardZ)
    {
        var knot = Rope(1, travel: travel).GetChild(2);
        Approx.Equal(new Vector3(x, 0, z), knot.position);
        Approx.Equal(new Vector3(forwardX, 0, forwardZ), knot.forward);
    }

    [Fact]
    public void Place_SpreadsKnotsEvenlyRoundTheLap()
    {
        Approx.Equal(new Vector3(3, 0, -1), Rope(2, travel: 1f).GetChild(3).position);
    }

    [Fact]
    public void Layout_BendPiecesLieOnTheChordsOfEqualSlicesOfEachTurn()
    {
        // Three pieces per end, at 30°, 90° and 150°, pulled in to cos 30° of the radius.
        var rope = Rope(0, bendPieces: 3);
        var inward = Mathf.Cos(Mathf.PI / 6);
        Approx.Equal(B + inward * new Vector3(0.5f, 0, inward), rope.GetChild(2).position);
        Approx.Equal(B + inward * Vector3.right, rope.GetChild(3).position);
        Approx.Equal(Vector3.back, rope.GetChild(3).forward);
        Approx.Equal(inward * Vector3.left, rope.GetChild(6).position);
        Approx.Equal(Vector3.forward, rope.GetChild(6).forward);
        Assert.Equal(1.2f / 2.2f, rope.GetChild(3).localScale.z, 4);
    }
}
