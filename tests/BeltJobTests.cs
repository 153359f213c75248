/*
 * Each test runs a command script through Start.Run and checks the text it prints. At pulls every
 * "(x, y, z)" triple out of the lines that begin with a given text, parsing with the invariant
 * culture so a decimal point always reads the same. The tests then compare those points with where
 * belts, walls and bins were built. Objects are referred to as #n in the order they were made, so
 * adding or reordering a build line shifts the numbers later lines use.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ConveyorBelts.Tests;

// Each from a fresh start: items land on powered belts and ride them, are handed on at joins, stop,
// fall or go at open ends, stand on unpowered belts, are sorted and merged, step onto narrow belts, and the slats move.
// A power mill at x + 1.5 beside a belt at x shares the belt's edge snap point, so it powers the belt's network.
public class BeltJobTests
{
    /// <summary>
    /// Two belts end to end along z, at 0 and 2, with the mill beside the first; Landing and Merger
    /// both build on it.
    /// </summary>
    private const string Line = "build piece_conveyorbelt 0 0 0\nbuild piece_conveyorbelt 0 0 2\nbuild piece_powermill 1.5 0 0\n";

    // The (x, y, z) points printed on the lines that start with the text (screen and find lines).
    internal static float[][] At(string output, string start) => output.Split('\n').Where(l => l.StartsWith(start))
        .SelectMany(l => Regex.Matches(l, @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)").Select(m =>
            new[] { 1, 2, 3 }.Select(g => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture)).ToArray()))
        .ToArray();

    [Fact]
    public void Landing_ADropOnAPoweredBeltRidesAtTheBeltsSpeedAndIsDrawnThere()
    {
        // The two screen lines are one second apart, so the z difference between them is how far
        // the item rode in that second.
        string output = Start.Run(Line + "goto 4 0 -4\nspawn Stone 5 0 1 -0.5\nwait 1\nlook 0 0 1\nwait 0.1\nscreen Stone\nwait 1\nscreen Stone\nfind Stone\n");
        float[][] seen = At(output, "Stone x1:");
        // Exactly two matches means one Stone was drawn at each screen.
        Assert.Equal(2, seen.Length);
        // About 0.6 m along z in one second.
        Assert.InRange(seen[1][2] - seen[0][2], 0.55f, 0.65f);
        // Find sees no Stone even though screen drew one.
        Assert.Contains("no Stone", output);
    }

    [Fact]
    public void Joins_TwoSideFeedersHandOnToABeltThatHandsOnToANarrowOne()
    {
        // A belt at z 0, one turned 90 at z 2 and one turned 180 at z 4 feed the joint at z 2 from
        // both sides, and it hands on to the narrow belt at x 2; Stone comes in from z -0.5 and
        // Flint from z 4.5.
        string output = Start.Run("build piece_conveyorbelt 0 0 0\nbuild piece_powermill 1.5 0 0\ngoto 0 0 8\n" +
            "build piece_conveyorbelt 0 0 2 90\nbuild piece_conveyorbelt 0 0 4 180\ngoto 6 0 2\nbuild piece_conveyorbelt_narrow_2m 2 0 2 90\n" +
            "goto -4 0 -4\nspawn Stone 5 0 1 -0.5\nwait 2\nspawn Flint 5 0 1 4.5\nwait 12\nfind Stone\nfind Flint\n");
        foreach (string item in new[] { "Stone #", "Flint #" })
        {
            // Each item ends as a single found drop, past x 3 and between z 1.5 and 2.5, which is
            // off the narrow belt's end.
            float[] lies = Assert.Single(At(output, item));
            Assert.True(lies[0] > 3f && lies[2] > 1.5f && lies[2] < 2.5f, output);
        }
    }

    [Fact]
    public void Ends_ItemsStopAtAWallFallIntoTheAirAndGoInAPoweredBin()
    {
        // Three powered lines at x 0, 6 and -6: the first runs open into the air, the second ends
        // at a wall at z 1.2 and the third at a trash bin; Stone, Flint and Coal are spawned one
        // onto each.
        string output = Start.Run("goto 0 0 -3\nbuild piece_conveyorbelt 0 0 0\nbuild piece_powermill 1.5 0 0\n" +
            "goto 6 0 -3\nbuild piece_conveyorbelt 6 0 0\nbuild piece_powermill 7.5 0 0\ngoto 6 0 4\nbuild woodwall 6 0 1.2\n" +
            "goto -6 0 -3\nbuild piece_conveyorbelt -6 0 0\nbuild piece_powermill -4.5 0 0\ngoto -6 0 6\nbuild piece_conveyortrashbin -6 0 1.5\n" +
            "goto 0 0 -6\nspawn Stone 5 0 1 -0.5\nspawn Flint 5 6 1 -0.5\nspawn Coal 5 -6 1 -0.5\nwait 6\nlook 0 0 0\nwait 0.1\n" +
            "screen Flint\nscreen Coal\nfind Stone\nfind Flint\nfind Coal\n");
        float[] fell = Assert.Single(At(output, "Stone #"));
        // Beyond z 1 and below 0.2 m high: it went off the open end and lay on the ground.
        Assert.True(fell[2] > 1f && fell[1] < 0.2f, output);
        float[] waits = Assert.Single(At(output, "Flint x1:"));
        // Flint stands on the belt just short of the wall at z 1.2 and is not a loose drop.
        Assert.InRange(waits[2], 0.8f, 0.9f);
        Assert.Contains("no Flint", output);
        // Coal is neither drawn nor found, so the bin took it.
        Assert.Contains("nothing drawn named Coal in view", output);
        Assert.Contains("no Coal", output);
    }

    [Fact]
    public void NoPower_TheBeltStandsStillAndSaysWhy()
    {
        // No mill is built, so the look on belt #2 gives the stop reason and the Stone should not
        // move.
        string output = Start.Run("build piece_conveyorbelt 0 0 0\ngoto 3 0 -3\nspawn Stone 5 0 1 -0.5\nwait 2\nlook #2\nwait 0.1\nscreen Stone\nwait 1\nscreen Stone\n");
        Assert.Contains("Stopped: no power mill in this network", output);
        float[][] seen = At(output, "Stone x1:");
        Assert.Equal(2, seen.Length);
        // Assert.Equal on the arrays compares element by element, so the item stood at the same
        // point a second apart.
        Assert.Equal(seen[0], seen[1]);
    }

    [Fact]
    public void Sorting_ListedItemsTurnTheRestGoStraight_AltSwapsTheWays()
    {
        // Spawns Stone, then Flint a second later, and finds both after they ride off; the script
        // runs once per filter setting.
        const string items = "goto -4 0 -4\nspawn Stone 5 0 1 -0.5\nwait 1\nspawn Flint 5 0 1 -0.5\nwait 11\nfind Stone\nfind Flint\n";
        // The filter at z 2 sits between the belts at z 0 and z 4, with a side belt leaving it at
        // x 2; useitem puts Stone on its list, and "use #4 alt" swaps which way listed items go
        // before the second pass.
        string output = Start.Run("build piece_conveyorbelt 0 0 0\nbuild piece_powermill 1.5 0 0\ngoto 0 0 8\n" +
            "build piece_conveyorfilter_right 0 0 2\nbuild piece_conveyorbelt 0 0 4\ngoto 6 0 2\nbuild piece_conveyorbelt 2 0 2 90\n" +
            "goto -3 0 2\ngive Stone 1\nuseitem #4 Stone\nlook #4\n" + items + "goto -3 0 2\nuse #4 alt\nlook #4\n" + items);
        Assert.Contains("Filter: Stone turn right", output);
        Assert.Contains("Filter: Stone go straight, the rest turns right", output);
        // Turned: off the side belt's end at x 3; straight: off the end at z 5.
        bool Turned(float[] p) => p[0] > 3f && p[2] < 2.5f;
        bool Straight(float[] p) => p[0] < 0.5f && p[2] > 5f;
        // The part before "use #4 alt" holds only the first pass's finds.
        string[] parts = output.Split("use #4 alt");
        Assert.True(At(parts[0], "Stone #").All(Turned) && At(parts[0], "Flint #").All(Straight), output);
        // The second finds also see the first pass's items still lying there, so only a count of
        // one new item on the swapped side is checked.
        Assert.True(At(parts[1], "Stone #").Count(Straight) == 1 && At(parts[1], "Flint #").Count(Turned) == 1, output);
    }

    [Fact]
    public void Merger_StacksItemsOfOneKindUnderTheArch_OrLetsThemPassWhenOff()
    {
        // Spawn coordinates and a one-second gap, appended to each item name so the three stacks
        // arrive one after another.
        const string three = " 5 0 1 -0.5\nwait 1\n";
        // Three Stone stacks of 5 under merging, then MergeItems off and three Flint stacks.
        string output = Start.Run(Line + "goto 4 0 2\nbuild piece_conveyormerger 0 0.44 2\ngoto -4 0 -4\n" +
            string.Concat(Enumerable.Repeat("spawn Stone" + three, 3)) + "wait 10\nfind Stone\nshow #9\n" +
            "config Belts MergeItems false\n" + string.Concat(Enumerable.Repeat("spawn Flint" + three, 3)) + "wait 10\nfind Flint\n");
        // The merger asked for at y 0.44 is placed at y 0, and it is #5.
        Assert.Contains("placed piece_conveyormerger #5 at (0, 0, 2)", output);
        // The three stacks of 5 went on as one drop (#9, the first object made after them) of 15.
        Assert.Single(Regex.Matches(output, @"^Stone #\d+ at .* yaw", RegexOptions.Multiline));
        Assert.Contains("Stone #9 at", output);
        Assert.Contains("stack = 15", output);
        // With merging off, the three Flint stacks stay three separate drops.
        Assert.Equal(3, At(output, "Flint #").Length);
    }

    [Fact]
    public void Narrow_NarrowItemsStepOnAndAWideOneWaitsAtTheStep()
    {
        // Stone is spawned first and FineWood three seconds later, both onto the wide belt that
        // leads to the narrow one at z 2.
        string output = Start.Run("build piece_conveyorbelt 0 0 0\nbuild piece_powermill 1.5 0 0\ngoto 0 0 6\nbuild piece_conveyorbelt_narrow_2m 0 0 2\n" +
            "goto 4 0 -4\nspawn Stone 5 0 1 -0.5\nwait 3\nspawn FineWood 5 0 1 -0.5\nwait 6\nlook 0 0 1\nwait 0.1\nscreen FineWood\nwait 1\nscreen FineWood\nfind Stone\n");
        float[] lies = Assert.Single(At(output, "Stone #"));
        // Stone went onto the narrow belt and off its end beyond z 3.
        Assert.True(lies[2] > 3f, output);
        float[][] waits = At(output, "FineWood x1:");
        Assert.Equal(2, waits.Length);
        // FineWood stood still for a second on a powered belt.
        Assert.Equal(waits[0], waits[1]);
        // It waits at z about 1, where the wide belt meets the narrow one.
        Assert.InRange(waits[0][2], 0.95f, 1.05f);
    }

    [Fact]
    public void Slats_StandStillUnpoweredMoveWhenPowered_ChevronEveryChangesTheMarks()
    {
        // A short wait before each screen lets a frame be drawn after the change.
        const string look = "wait 0.1\nscreen box\n";
        // Two frames half a second apart unpowered, one after the mill is built, and one after
        // ChevronEvery is set to 1.
        string output = Start.Run("build piece_conveyorbelt 0 0 0\ngoto 0 0 -4\nlook 0 0 0\n" + look + "wait 0.5\n" + look +
            "build piece_powermill 1.5 0 0\nlook 0 0 0\nwait 0.5\n" + look + "config Look ChevronEvery 1\n" + look);
        string[] frames = output.Split('\n').Where(l => l.StartsWith("box x")).ToArray();
        Assert.Equal(4, frames.Length);
        // Unpowered slats do not move between the first two frames.
        Assert.Equal(frames[0], frames[1]);
        Assert.NotEqual(frames[1], frames[2]);
        // 16 slats, and a chevron (two strokes) on every fourth of them, then on every one.
        Assert.StartsWith("box x24:", frames[2]);
        Assert.StartsWith("box x48:", frames[3]);
    }
}
