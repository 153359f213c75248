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

    // A conveyor link #5 (mill #6, cookbook #7) running into a kitchen link #2 whose station #3 cooks over a fire #4;
    // a portal #8 on the link's side, its partner #10 on a chest #9 of wood and stone. The kitchen link asks for
    // wood for its fire: the portal puts just that onto the belt, once now and again once the fire has eaten.
    [Fact]
    public void LinkPortal_PutsOnlyTheFuelTheKitchenLinkAsksFor_OntoTheBelt()
    {
        string output = Start.Run("goto -2 0 6\nbuild piece_conveyorkitchenlink 0 0 0\nbuild piece_cookingstation -2 0 2\nbuild fire_pit -2 0 2.2\n"
            + "goto 0 0 -7\nbuild piece_conveyorlink 0 0 -2\nbuild piece_powermill 0 0 -3.5\nbuild piece_conveyorcookbook 1.5 0 -3.5\n"
            + "goto -4 0 -2\nbuild piece_conveyorchestportal -0.5 0.7 -2\nbuild piece_chest_wood -4 0 -6\nbuild piece_conveyorchestportal -4 0.4 -6.35\n"
            + "put -3.5 0.7 -6 Wood 20\nput -3.5 0.7 -6 Stone 10\ngoto -2 0 5\ngive RawMeat 1\nuse #3\ngoto 3 0 -2\nlook #5\n"
            + "wait 2\nscreen Wood\nshow #9\nwait 6\nshow #9\nshow #4\ngoto -4 0 -2\nlook #8\nquit\n");

        Assert.Matches(new Regex(@"> screen Wood\nWood x\d: (.* )?\(0, 0\.64, -[12]\.\d+\)\n"), output);
        Assert.Contains("  inventory: Wood x10, Stone x10\n", output);
        Assert.Contains("  inventory: Wood x1, Stone x10\n", output);
        Assert.Matches(new Regex(@"> show #4\n.*\n  fuel = 9\.9"), output);
        Assert.Contains("Takes only the fuel kitchen links down the belt ask for (with a cookbook)\nOn: Conveyor link\nReaches: 1 portal", output);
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
