using Xunit;

namespace ConveyorBelts.Tests;

// Links feeding smelters, filling and emptying chests, the link window, the trash box, an open chest,
// snapping, and smelter output onto a belt; each drives a fresh start through the console.
public class LinkTests
{
    // A belt running into a link at (x, 0, 3) and a power mill sharing their snap points: belt #2, link #3, mill #4
    // for the first; the player then stands west of the link.
    private static string Link(float x = 0) =>
        $"goto {x - 4} 0 0\nbuild piece_conveyorbelt {x} 0 1\nbuild piece_conveyorlink {x} 0 3\n" +
        $"goto {x + 4} 0 0\nbuild piece_powermill {x + 1.5} 0 2\n";

    private const string Smelter = "goto -4 0 3\nbuild smelter -1.6 0 3.2\n";
    private const string Chest = "build piece_chest_wood 1.7 0 3.5\n";

    [Fact]
    public void Feeding_OreAndFuelGoIntoTheSmelterWhichSmeltsThemOut()
    {
        string output = Start.Run(Link() + Smelter + "wait 1.5\nspawn CopperOre 2 0 1 0.5\nspawn Coal 5 0 1 1.2\nwait 40\nshow #5\nfind Copper\n");

        Assert.Contains("placed smelter #5 at (-1.8, 0, 3)", output);
        Assert.Contains("  queued = 1", output);
        Assert.Contains("Copper #", output);
    }

    [Fact]
    public void Chests_TheWindowsModePushSizeFillLimitAndFilterChangeWhatMoves()
    {
        string output = Start.Run(Link() + Chest + "goto -4 0 8\nbuild piece_conveyorbelt 0 0 5\ngoto -4 0 3\nwait 1.5\n" +
            "use #3\nwait 0.1\nclick In\ntype 15 10\nwait 0.1\nui\nspawn Wood 30 0 1 0.5\nwait 6\nshow #5\n" +
            "click Out\nslide 12 5\nwait 1.5\nshow #5\n" +
            "click In\nclick 4\nclick Ores\nspawn Wood 10 0 1 0.5\nspawn CopperOre 5 0 1 1.5\nwait 6\nshow #5\n");

        Assert.Contains("6 button \"> In <\"", output);
        Assert.Contains("18 text \"Touches: Chest\nBelt in: yes. Belt out: yes.\"", output);
        Assert.Contains("inventory: Wood x10", output);
        Assert.Contains("inventory: Wood x5\n", output);
        Assert.Contains("inventory: Wood x5, CopperOre x5", output);
    }

    [Fact]
    public void TrashBox_DeletesWhatNoTargetTakes_ButNotTheKindItKeeps()
    {
        string output = Start.Run(Link() + "goto 4 0 5\nbuild piece_conveyortrashbox 1.5 0 4\n" + Smelter + "wait 1.5\n" +
            "spawn Wood 10 0 1 0.5\nspawn Coal 3 0 1 1.2\nwait 10\nfind Wood\nshow #6\n" +
            "goto 4 0 5\nput #5 Stone 1\nspawn Stone 10 0 1 0.5\nwait 10\nfind Stone\n");

        Assert.Contains("no Wood", output);
        Assert.Contains("  fuel = 3", output);
        Assert.Matches(@"Stone #\d+ at \(0, ", output);
    }

    [Fact]
    public void OpenChest_StopsTheLinkAndItsBelt()
    {
        string output = Start.Run(Link() + Chest + "wait 1.5\nuse #5\nspawn Stone 10 0 1 0.5\nwait 8\nshow #5\nfind Stone\n" +
            "remove #5\nwait 4\nfind Stone\n");

        Assert.Contains("  InUse = 1\n  inventory: empty\n> find Stone\nno Stone", output);
        Assert.Matches(@"removed piece_chest_wood #5\n(.*\n)*Stone #\d+ at \(0, ", output);
    }

    [Fact]
    public void Snapping_MachinesSnapToALink_AndAPieceAimedAtItsSideGoesFlush()
    {
        string output = Start.Run("build piece_conveyorlink 0 0 3\n" + "goto -4 0 3\nbuild smelter -1.6 0 3.4\n" +
            "config Building SnapToLinks false\ngoto 4 0 6\nbuild piece_chest_wood 1.6 0 4.3\n" +
            "goto 4 0 3\nbuild piece_chest_wood 1 0.6 3.3\n");

        Assert.Contains("placed smelter #3 at (-1.8, 0, 3)", output);
        Assert.Contains("placed piece_chest_wood #4 at (1.6, 0, 4.3)", output);
        Assert.Contains("placed piece_chest_wood #5 at (1.7, 0, 3.3)", output);
    }

    [Fact]
    public void SmelterOutput_GoesOntoTheBelt_AndWaitsWhileItIsFull()
    {
        string output = Start.Run("goto -6 0 3\nbuild smelter -1.8 0 3\ngoto -6 0 0\nbuild piece_conveyorbelt -1.8 0 1 180\n" +
            "give CopperOre 2\ngive Coal 5\ngoto -4 0 3\nuse #2\nuse #2\nuse #2 alt\nuse #2 alt\nuse #2 alt\nuse #2 alt\nwait 62\nlook #2\n" +
            "goto -6 0 0\nbuild piece_powermill -3.3 0 1\nwait 4\nlook #2\nfind Copper\n");

        int powered = output.IndexOf("placed piece_powermill");
        Assert.Contains("Smelter (0/10) <color=yellow>Belt full: waiting</color>", output.Substring(0, powered));
        Assert.DoesNotContain("Belt full", output.Substring(powered));
        Assert.Matches(@"Copper #\d+ at \(-1.8, [\d.]+, -", output);
    }

    // A machine takes ore up to its room and fuel up to its room; what it does not take rides on past the link.
    [Fact]
    public void MachineRoom_OreToMaxOre_FuelToMaxFuel_OtherKindsNone()
    {
        string output = Start.Run(Link() + Smelter + "wait 1.5\n" +
            "spawn CopperOre 14 0 1 0.5\nspawn Coal 25 0 1 1.2\nspawn Wood 3 0 1 1.7\nwait 10\nlook #5\nfind CopperOre\nfind Coal\nfind Wood\n");

        Assert.Contains("Smelter (10/10)", output);
        Assert.Contains("Smelter (Coal 20/20)", output);
        foreach (string left in new[] { "CopperOre #", "Coal #", "Wood #" }) Assert.Contains(left, output);
    }

    // The fill limit counts each kind (a machine's started fuel counted whole) or everything together (the fuel with
    // the queued ore, the chest's every stack).
    [Fact]
    public void FillLimit_EachKindOrAllTogether()
    {
        string output = Start.Run(Link() + Smelter + Link(10) + "build piece_chest_wood 11.7 0 3.5\nwait 1.5\n" +
            "goto -2 0 0\nuse #3\nwait 0.1\ntype 15 4\nkey Escape\ngoto 8 0 0\nuse #7\nwait 0.1\ntype 15 10\nclick 17\nkey Escape\n" +
            "spawn CopperOre 10 0 1 0.5\nspawn Coal 10 0 1 1.2\nspawn Wood 6 10 1 0.5\nspawn Stone 6 10 1 1.2\nwait 6\nshow #5\nshow #9\n" +
            "goto -2 0 0\nuse #3\nwait 0.1\ntype 15 6\nclick 17\nkey Escape\nspawn CopperOre 2 0 1 0.5\nwait 6\nshow #5\n");

        Assert.Matches(@"  queued = 4\n(.*\n)*  queued = 4\n", output);
        Assert.Contains("  fuel = 3.", output);
        Assert.Contains("inventory: Stone x6, Wood x4", output);
    }
}
