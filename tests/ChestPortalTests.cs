using System.Text.RegularExpressions;
using Xunit;

namespace ConveyorBelts.Tests;

// Chest portals in a fresh start: placing, the window and hover, moving items, removal.
public class ChestPortalTests
{
    // Two wood chests 3 m apart, #2 and #3, with a portal on each front, #4 and #5.
    private const string TwoChests = "build piece_chest_wood 0 0 3\nbuild piece_chest_wood 3 0 3\n"
        + "build piece_conveyorchestportal 0 0.4 2.65\nbuild piece_conveyorchestportal 3 0.4 2.65\nwait 0.1\n";

    [Fact]
    public void Portal_SnapsToAChestFaceOrALinkSide_IsInvalidElsewhere_AndSaysWhenTheSpotIsTaken()
    {
        string output = Start.Run("build piece_chest_wood 0 0 3\nbuild piece_conveyorchestportal 0 0.4 2.65\n"
            + "build piece_conveyorchestportal 0.6 0.7 2.65\nbuild piece_conveyorchestportal 2 0 2\n"
            + "build piece_conveyorlink 4 0 3\nbuild piece_conveyorchestportal 3.5 0.7 3\nquit\n");

        Assert.Contains("placed piece_conveyorchestportal #3 at (0, 0.31, 2.65) yaw 180", output);
        Assert.Contains("> build piece_conveyorchestportal 0.6 0.7 2.65\ncannot place piece_conveyorchestportal: MoreSpace", output);
        Assert.Contains("> build piece_conveyorchestportal 2 0 2\ncannot place piece_conveyorchestportal: Invalid", output);
        Assert.Contains("placed piece_conveyorchestportal #5 at (2.95, 0.74, 3.02) yaw 270", output);
    }

    [Fact]
    public void Window_SetsModeIdRangeAndFilter_AndTheHoverShowsThem()
    {
        string output = Start.Run("config \"Chest portal\" ChestPortalMaxRange 40\n" + TwoChests
            + "look #4\nuse #4\nclick Take\ntype 7 abc\nslide 11 30\nclick Ores\nwait 0.1\nui\nlook #4\nquit\n");

        Assert.Contains("Id: (none), range 40 m\nMode: Give\nOn: Chest\nReaches: 1 portal", output);
        Assert.Contains("4 button \"> Take <\"", output);
        Assert.Contains("7 field \"abc\"", output);
        Assert.Contains("11 slider 30 (5 to 40)", output);
        Assert.Contains("Ores <color=grey>(6)</color>", output);
        Assert.Contains("Id: abc, range 30 m\nMode: Take\nOn: Chest\nReaches: 0 portals", output);
    }

    [Fact]
    public void TakePortal_PullsOneKindAtATime_FromTheGivePortalsChest_WithAFlight()
    {
        string output = Start.Run(TwoChests + "use #5\nclick Take\nclick X\nput 0.5 0.7 3 Wood 60\nput 0.5 0.7 3 Stone 20\n"
            + "goto 1.5 0 0\nwait 1\nshow #3\nscreen Wood\nwait 0.2\nscreen Wood\nwait 2.3\nshow #2\nshow #3\nquit\n");

        // One pull in the first second: a stack of wood, no stone yet; its flight is drawn (a gap of
        // 0.15 s between the two halves, so one of two looks 0.2 s apart sees it).
        Assert.Matches(new Regex(@"> show #3\n.*\n.*\n  inventory: Wood x50\n"), output);
        Assert.Matches(new Regex(@"> screen Wood\nWood x\d: \("), output);
        Assert.Matches(new Regex(@"> show #2\n.*\n.*\n  inventory: empty\n"), output);
        Assert.Contains("  inventory: Wood x50, Wood x10, Stone x20\n", output);
    }

    // Job 4 as far as it goes without kitchen links: on a powered link the portal only takes what
    // they ask for, so with none it takes nothing, and its window shows that line for the mode.
    [Fact]
    public void LinkPortal_TakesNothingWithoutKitchenLinksAsking_AndItsWindowSaysSo()
    {
        string output = Start.Run("build piece_conveyorlink 4 0 3\nbuild piece_conveyorchestportal 3.5 0.7 3\nbuild piece_powermill 4 0 5.5\n"
            + "build piece_chest_wood 0 0 3\nbuild piece_conveyorchestportal 0 0.4 2.65\nput 0.5 0.7 3 Wood 20\nwait 2.5\n"
            + "look #3\nuse #3\nwait 0.1\nui\nshow #5\nquit\n");

        Assert.Contains("Takes only the fuel kitchen links down the belt ask for (with a cookbook)\nOn: Conveyor link\nReaches: 1 portal", output);
        Assert.Contains("4 text \"Takes only the fuel kitchen links down the belt ask for, with a cookbook. Gives nothing.\"", output);
        Assert.Contains("10 slider 80 (5 to 80)", output);
        Assert.Contains("  inventory: Wood x20\n", output);
        Assert.DoesNotContain("error:", output);
    }

    [Fact]
    public void RemovingTheChest_RemovesItsPortal()
    {
        string output = Start.Run("build piece_chest_wood 0 0 3\nbuild piece_conveyorchestportal 0 0.4 2.65\nwait 0.1\n"
            + "remove 0.5 0.7 3\nwait 0.1\nfind piece_conveyorchestportal\nquit\n");

        Assert.Contains("removed piece_chest_wood #2", output);
        Assert.Contains("no piece_conveyorchestportal", output);
    }
}
