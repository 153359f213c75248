using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ConveyorBelts.Tests;

// Creatures carried on belts, sorted by a filter, ground up; drop floors; the trash bin. Each drives a fresh
// start through the console; a power mill shares snap points with the powered piece.
public class CreatureTests
{
    // Where the console last said the object was ("<name> #<id> at (x, y, z)"), after the given text.
    private static float[] At(string output, string name, string after = "")
    {
        Match m = new Regex(Regex.Escape(name) + @" #\d+ at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)")
            .Matches(output.Substring(output.IndexOf(after))).Last();
        return Enumerable.Range(1, 3).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }

    [Fact]
    public void Belt_CarriesACreature_AndStopsItBeforeATrashBin()
    {
        string output = Start.Run("goto 0 0 5\nbuild piece_conveyortrashbin 0 0 1.5\ngoto 0 0 -4\nbuild piece_conveyorbelt 0 0 0\n" +
            "goto 4 0 0\nbuild piece_powermill 1.5 0 0\ngoto -4 0 -4\nspawn Boar 0 0.5 -0.8\nwait 4\nshow #5\nwait 1\nshow #5\n");

        float[] carried = At(output, "Boar", "wait 4"), later = At(output, "Boar", "wait 1");
        // The bin's stop box starts at z = 1, and the boar's radius is 0.45.
        Assert.InRange(carried[2], 0.3f, 0.55f);
        Assert.Equal(carried, later);
    }

    [Fact]
    public void Filter_TurnsTheCreaturesOfAListedTrophy_WithItsArmOut()
    {
        string output = Start.Run("goto 0 0 -5\nbuild piece_conveyorfilter_right 0 0 0\ngoto -5 0 0\nbuild piece_powermill -1.5 0 0\n" +
            "give TrophyBoar 1\ngoto 0 0 -4\nuseitem #2 TrophyBoar\nshow #2\ngoto -6 0 -6\nlook #2\nwait 0.1\nscreen arm\n" +
            "spawn Boar 0 0.5 -0.8\nwait 0.3\nscreen arm\nwait 3\nshow #4\nspawn Deer 0 0.5 -0.8\nwait 4\nshow #5\n");

        Assert.Contains("conveyorbelts_filter_list = c:TrophyBoar", output);
        string[] arm = Regex.Matches(output, @"arm x1: (.*)").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(2, arm.Length);
        Assert.NotEqual(arm[0], arm[1]);
        float[] boar = At(output, "Boar", "wait 3"), deer = At(output, "Deer", "wait 4");
        Assert.True(boar[0] > 1f && deer[2] > 1f && System.Math.Abs(deer[0]) < 0.5f, output);
    }

    [Fact]
    public void Grinder_KillsACreatureWithoutACorpse_ItsLootRidesOff_APlayerTakesSmallHits()
    {
        string output = Start.Run("goto 0 0 6\nbuild piece_conveyorbelt 0 0 2\ngoto 0 0 -4\nbuild piece_conveyorgrinder 0 0 0\n" +
            "goto 5 0 0\nbuild piece_powermill 1.5 0 0\ngoto -6 0 -6\nspawn Boar 0 0.5 -0.5\nwait 2\nfind Boar\nfind Boar_ragdoll\n" +
            "wait 6\nfind RawMeat\ngoto 0 0.5 0\nwait 1.1\nshow #1\n");

        Assert.Contains("no Boar\n", output);
        Assert.Contains("no Boar_ragdoll", output);
        // Off the far end of the belt after the grinder, which ends at z = 3.
        Assert.True(At(output, "RawMeat")[2] > 3f, output);
        Assert.Contains("health: 8 / 10", output);
    }

    [Fact]
    public void DropFloors_LetAdultsOrTheYoungAndEggsFallThrough_WithTheFlapsOpen()
    {
        string output = Start.Run("goto 0 0 -5\nbuild piece_dropfloor_adults 0 0 0\ngoto 0 0 6\nbuild piece_dropfloor_young 0 0 2\n" +
            "goto 5 0 1\nbuild piece_powermill 1.5 0 1\ngoto -6 0 1\nlook 0 0 1\nwait 0.1\nscreen board\n" +
            "spawn Boar -0.5 0.3 -0.4\nspawn Boar_piggy 0.5 0.3 -0.4\nspawn Boar -0.5 0.3 2.4\nspawn Boar_piggy 0.5 0.3 2.4\n" +
            "spawn ChickenEgg 0 0.3 1.6\nwait 0.5\nscreen board\nshow #5\nshow #6\nshow #7\nshow #8\nshow #9\n");

        Assert.Contains("placed piece_powermill #4 at (1.5, 0.2, 1)", output);
        string[] boards = Regex.Matches(output, @"board x4: (.*)").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(2, boards.Length);
        Assert.NotEqual(boards[0], boards[1]);
        // On a tile a body rests at its top, y = 0.1 (an egg's middle 0.06 above it); fallen through, on the ground.
        Assert.Contains("Boar #5 at (-0.5, 0, -0.4)", output);
        Assert.Contains("Boar_piggy #6 at (0.5, 0.1, -0.4)", output);
        Assert.Contains("Boar #7 at (-0.5, 0.1, 2.4)", output);
        Assert.Contains("Boar_piggy #8 at (0.5, 0, 2.4)", output);
        Assert.Contains("ChickenEgg #9 at (0, 0.06, 1.6)", output);
    }

    [Fact]
    public void TrashBin_DeletesItemsDroppedIn_AndKeepsGrassOffItsFloor()
    {
        string output = Start.Run("goto 0 0 5\nlook 0 0 1.5\nwait 0.02\nscreen grass\nbuild piece_conveyortrashbin 0 0 1.5\n" +
            "wait 0.1\nlook 0 0 1.5\nwait 0.02\nscreen grass\n" +
            "spawn Resin 0 0.8 1.5\nspawn Resin 4 0.8 1.5\nwait 1\nfind Resin\n");

        int[] grass = Regex.Matches(output, @"grass x(\d+):").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        // The bin's floor covers six grass cells: x -1 to 1, z 1 and 2.
        Assert.Equal(grass[0] - 6, grass[1]);
        // A bin takes no power, so it runs in a network of its own.
        Assert.Contains("Power: 0 used / 0 given", output);
        Assert.DoesNotContain("Resin #3", output.Substring(output.IndexOf("find Resin")));
        Assert.Contains("Resin #4 at (4, ", output);
    }
}
