/*
 * The tests check three CopyPlaces helpers. MoveOn moves each record's place on by a distance
 * unless a stopped record ahead on the same path holds it. Near checks whether a guessed place
 * lies within a quarter of the speed of a copied one. Flipped marks pairs on one run whose order
 * by time and order by place disagree.
 */
using System.Collections.Generic;
using Xunit;

namespace ConveyorBelts.Tests;

public class CopyPlacesTests
{
    private static Runs.Record R(int path, float place, bool moving) =>
        new Runs.Record { Path = path, Place = place, Moving = moving };

    private static List<float> MoveOn(float way, params Runs.Record[] records)
    {
        // The expected lists have one entry per record, so MoveOn must replace whatever the list
        // held.
        var into = new List<float> { 99f, 99f, 99f, 99f, 99f };
        CopyPlaces.MoveOn(new List<Runs.Record>(records), way, into);
        return into;
    }

    [Fact]
    public void MoveOn_StoppedLeaderHoldsTheRunsBehindIt()
    {
        // Listed behind-first, so the output has to come back at each record's own index.
        Assert.Equal(new List<float> { 1f, 5f }, MoveOn(2f, R(1, 1f, true), R(1, 5f, false)));
    }

    [Fact]
    public void MoveOn_MovingLeaderDoesNotPullAStoppedRunBehind()
    {
        // The stopped record at 1 stays put and the moving one goes from 5 to 7.
        Assert.Equal(new List<float> { 1f, 7f }, MoveOn(2f, R(1, 1f, false), R(1, 5f, true)));
    }

    [Fact]
    public void MoveOn_ALeaderOnAnotherPathHoldsNothing()
    {
        // On another path nothing holds it, so the moving record goes from 1 to 3.
        Assert.Equal(new List<float> { 3f, 5f }, MoveOn(2f, R(2, 1f, true), R(1, 5f, false)));
    }

    [Theory]
    [InlineData(0.4f, 0f, 2f, true)]
    [InlineData(0.4f, 0f, 1f, false)]   // the tolerance scales with speed
    [InlineData(0.5f, 0f, 2f, false)]   // strictly within
    [InlineData(0f, 1f, 2f, false)]     // either side of the guess
    public void Near_WithinAQuarterOfTheSpeed(float guess, float copy, float speed, bool expected)
    {
        // At speed 2 the tolerance is 0.5, so 0.4 is near; at speed 1 it is 0.25, so 0.4 is not.
        Assert.Equal(expected, CopyPlaces.Near(guess, copy, speed));
    }

    [Theory]
    [InlineData(1, 0f, 1f, 1, 1f, 0f, true)]    // order by at and by place disagree
    [InlineData(1, 0f, 0f, 1, 1f, 1f, false)]   // orders agree
    [InlineData(1, 0f, 1f, 2, 1f, 0f, false)]   // different runs
    [InlineData(1, 1f, 2f, 1, 0f, 2f, false)]   // equal places
    public void Flipped_MarksBothOfAPairOutOfOrderOnOneRun(int runA, float atA, float placeA,
        int runB, float atB, float placeB, bool flipped)
    {
        // The 7 must be gone afterwards, so Flipped clears the set before it marks anything.
        var into = new HashSet<int> { 7 };
        CopyPlaces.Flipped(new List<(int, float, float)> { (runA, atA, placeA), (runB, atB, placeB) }, into);
        Assert.Equal(flipped ? new HashSet<int> { 0, 1 } : new HashSet<int>(), into);
    }
}
