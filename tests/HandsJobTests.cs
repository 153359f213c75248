/*
 * Each test appends to the Line setup: two belts powered by a mill, and a stack of 5 Stone spawned
 * over the belt at (0, 1, -0.5). BeltJobTests.At returns one position per match in the output, so
 * Assert.Single checks that exactly one such object was found. Items riding a belt do not show up
 * in find until they are made real.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ConveyorBelts.Tests;

// Each from a fresh start: riding items are hovered and taken, auto-picked up, dropped by
// conveyor_drop or by removing their belt, and saved with the world. The belt at z 0 holds the item after a second.
public class HandsJobTests
{
    /// <summary>
    /// Spawn takes the count first and then x, y, z.
    /// </summary>
    private const string Line = "build piece_conveyorbelt 0 0 0\nbuild piece_conveyorbelt 0 0 2\nbuild piece_powermill 1.5 0 0\n" +
        "goto 4 0 -4\nspawn Stone 5 0 1 -0.5\n";

    [Fact]
    public void Hover_ARidingItemShowsAGroundItemsTextAndUseTakesIt()
    {
        string output = Start.Run(Line + "spawn Stone 5 4.5 0.5 -1\nwait 1\ngoto 1.5 0 -1\nlook 4.5 0.12 -1\nlook 0 0.56 0.1\n" +
            "use 0 0.56 0.1\nwait 0.1\nshow #1\nfind Stone\n");
        // The same pickup text is expected twice, once for a ground stack at x 4.5 and once for
        // the riding stack, so riding items hover like ground items. Splitting on the text gives
        // one more part than it has matches.
        const string text = "Stone x5\n[<color=yellow><b>E</b></color>] $inventory_pickup";
        Assert.Equal(2, output.Split(text).Length - 1);
        Assert.Contains("inventory: Stone x5\n", output);
        // After the riding stack is taken, find shows only the ground stack.
        Assert.Single(BeltJobTests.At(output, "Stone #"));
    }

    [Fact]
    public void AutoPickup_TakesRidingItemsInRangeWhenOnAndTheyFit()
    {
        string output = Start.Run(Line + "wait 0.5\ngoto 1.5 0 1\nwait 1\nshow #1\nconfig Pickup AutoPickupFromBelts true\nwait 0.5\nshow #1\n" +
            "give Iron 24\nspawn Stone 5 0 1 -0.5\nwait 9\nshow #1\nfind Stone\n");
        string[] held = output.Split('\n').Where(l => l.StartsWith("  inventory:")).ToArray();
        // The inventory stays empty until the setting is on, then takes the riding stack. With 24
        // Iron held, the second stack is not taken.
        Assert.Equal(new[] { "  inventory: empty", "  inventory: Stone x5", "  inventory: Stone x5, Iron x24" }, held);
        // Too heavy to take: it rode past and fell off the end.
        Assert.True(Assert.Single(BeltJobTests.At(output, "Stone #"))[2] > 3f, output);
    }

    [Fact]
    public void ConveyorDrop_MakesRidingItemsRealAndNothingLandsAfter()
    {
        // Before the drop, find shows no Stone because it is riding. After the drop it lies near z
        // 0. Flint spawned afterwards stays at its spawn z of -0.5, because the belt carries
        // nothing once riding items are dropped.
        string output = Start.Run(Line + "wait 1\nfind Stone\nconveyor_drop\nfind Stone\nspawn Flint 5 0 1 -0.5\nwait 2\nfind Flint\n");
        Assert.Contains("no Stone", output);
        Assert.Contains("1 riding items dropped.", output);
        float[] stone = Assert.Single(BeltJobTests.At(output, "Stone #"));
        Assert.InRange(stone[2], -0.1f, 0.1f);
        Assert.Equal(-0.5f, Assert.Single(BeltJobTests.At(output, "Flint #"))[2]);
    }

    [Fact]
    public void Remove_TakingABeltDownDropsItsRidingItems()
    {
        string output = Start.Run(Line + "wait 1\nfind Stone\ngoto -3 0 0\nremove #2\nwait 1\nfind Stone\n");
        Assert.Contains("no Stone", output);
        Assert.Contains("removed piece_conveyorbelt #2", output);
        float[] stone = Assert.Single(BeltJobTests.At(output, "Stone #"));
        // The stone falls near the ground (y below 0.2) at the spot where it was riding.
        Assert.True(stone[1] < 0.2f && stone[2] > -0.1f && stone[2] < 0.1f, output);
    }

    [Fact]
    public void Reload_RidingItemsComeBackWhereTheyWereAndRideOn()
    {
        const string look = "look 0 0 2\nwait 0.02\nscreen Stone\n";
        string folder = Directory.CreateTempSubdirectory("start-").FullName;
        try
        {
            // The first run saves and quits. The second run loads the same world without building
            // anything.
            string before = Start.Run(Line + "wait 2.5\n" + look + "save\nquit\n", folder, "--world w.db");
            string after = Start.Run("wait 0.02\n" + look + "wait 1\nscreen Stone\n", folder, "--world w.db");
            float[][] seen = BeltJobTests.At(after, "Stone x1:");
            Assert.Equal(2, seen.Length);
            Assert.Equal(Assert.Single(BeltJobTests.At(before, "Stone x1:")), seen[0]);
            // The first sighting after loading matches the saved position. One second later the
            // stone is 0.4 to 0.65 further along z, so it is riding again.
            Assert.InRange(seen[1][2] - seen[0][2], 0.4f, 0.65f);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
