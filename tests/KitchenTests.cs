using System.Text.RegularExpressions;
using Xunit;

namespace ConveyorBelts.Tests;

// Kitchen links in a fresh start: the link at work with its chef, snapping, the cookbook, cooking while away, removal.
public class KitchenTests
{
    // A kitchen link #2 with a cooking station #3 on a campfire #4 snapped beside it, fed by a belt #5 that a mill #6 drives.
    private const string Kitchen = "goto -2 0 6\nbuild piece_conveyorkitchenlink 0 0 0\nbuild piece_cookingstation -2 0 2\nbuild fire_pit -2 0 2.2\n"
        + "goto 0 0 -7\nbuild piece_conveyorbelt 0 0 -2\nbuild piece_powermill 0 0 -3.5\n";

    [Fact]
    public void Link_TakesRawAndFuelFromItsBelt_ItsChefCooksAndPushesTheFoodOut_FeedsTheFire_HoverShowsStatus()
    {
        string output = Start.Run(Kitchen + "wait 1\nspawn RawMeat 2 0 0.8 -2\nspawn Wood 10 0 0.8 -2\nwait 2.5\ngoto 2 0 0\nlook #2\n"
            + "wait 3\nshow #2\nshow #3\nwait 30\nshow #2\nshow #4\nlook #2\nfind CookedMeat\nquit\n");

        Assert.Contains("Kitchen link\nRuns: Cooking station\nWaiting to go on: Wood x10\n", output);
        // The chef puts both on (its "attack" clip), takes them off when done and throws them to the belt.
        Assert.Matches(new Regex(@"> show #2\n.*\n.*\n  Chef plays attack\n> show #3\n(.*\n)*  slot0 = RawMeat\n  slot1 = RawMeat\n"), output);
        Assert.Contains("  Chef plays throw\n", output);
        Assert.Matches(new Regex(@"> show #4\n.*\n  fuel = 9\.9"), output);
        Assert.Contains("Runs: Cooking station\nWaiting to go on: Wood x1\n", output);
        Assert.Matches(new Regex(@"CookedMeat #\d+ at \(0, 0\.06, [12]\."), output);
    }

    [Fact]
    public void Stations_SnapToTheLinksPlaceAndTurn_OnlyWithTheSettingOn()
    {
        string output = Start.Run("goto 6 0 -2\nbuild piece_conveyorkitchenlink 0 0 0 90\nconfig Building SnapToKitchenLinks false\n"
            + "build piece_cookingstation 2 0 2\nconfig Building SnapToKitchenLinks true\nbuild piece_cookingstation 2 0 2\nbuild fire_pit 2 0 2\nquit\n");

        Assert.Contains("placed piece_cookingstation #3 at (2, 0, 2) yaw 0", output);
        Assert.Contains("placed piece_cookingstation #4 at (1.85, 0, 1.9) yaw 90", output);
        Assert.Contains("placed fire_pit #5 at (1.85, 0, 1.9) yaw 90", output);
    }

    [Fact]
    public void Cookbook_WindowEditsTheList_PagesShowIt_TheLinkCooksOnlyBelowStock()
    {
        // The window's numbers: 6 adds a meal (7 boar meat, 8 fish); on the cards 13 is boar's +, 19 fish's −,
        // 12 boar's number, 15 fish's x, 5 clears.
        string output = Start.Run(Kitchen + "build piece_conveyorcookbook 1.5 0 -3.5\ngive RawMeat 1\ngive FishRaw 1\nuse #7\n"
            + "click 6\nclick 7\nclick 14\nclick 8\nclick 13\nclick 13 shift\nclick 19\nwait 0.1\nshow #7\nscreen icon\nscreen cover\nscreen spine\n"
            + "type 12 1\nclick 15\nwait 0.1\nshow #7\nspawn RawMeat 3 0 0.8 -2\nwait 6\nshow #3\nui\ngoto 2 0 0\nlook #2\n"
            + "click 5\nwait 0.1\nui\nquit\n");

        Assert.Contains("  conveyorbelts_cookbook = CookedMeat:21;FishCooked:9\n", output);
        Assert.Contains("icon x2:", output);
        // The book lies open: both covers rise from the spine.
        float spine = Assert.Single(BeltJobTests.At(output, "spine x1:"))[1];
        Assert.All(BeltJobTests.At(output, "cover x2:"), cover => Assert.True(cover[1] > spine, output));
        Assert.Contains("  conveyorbelts_cookbook = CookedMeat:1\n", output);
        // One raw goes on for a stock of 1; the station holds it, so the card is full and the rest waits.
        Assert.Contains("  slot0 = RawMeat\n", output);
        Assert.DoesNotContain("slot1 = RawMeat", output);
        Assert.Contains("9 text \"1 / 1\"\n10 text \"<color=#8fd16a>full - waits</color>\"", output);
        Assert.Contains("Cookbook: every meal it can make is full\nWaiting to go on: Boar meat x2\n", output);
        Assert.Contains("4 text \"Meals to keep in stock (0/8)\"", output);
    }

    [Fact]
    public void Cooking_HoldsWhileTheStationsAreaIsAway()
    {
        string output = Start.Run(Kitchen + "wait 1\ngoto -2 0 5\ngive RawMeat 1\nuse #3\nwait 5\nshow #3\n"
            + "goto 1000 0 0\nwait 60\ngoto -2 0 5\nwait 1.5\nshow #3\nquit\n");

        // 4 s cooked before; 60 s away are credited as 2 s, so it is still raw at 6 s instead of burnt.
        Assert.Contains("  slot0 = RawMeat\n  slot0 = 4\n", output);
        Assert.Contains("  slot0 = RawMeat\n  slot0 = 6\n  slotstatus0 = 0\n", output);
    }

    [Fact]
    public void RemovingTheLink_DropsItsStore()
    {
        string output = Start.Run(Kitchen + "wait 1\nspawn RawMeat 4 0 0.8 -2\nspawn Wood 15 0 0.8 -2\nwait 5\ngoto 2 0 0\nlook #2\n"
            + "remove #2\nwait 0.5\nfind RawMeat\nfind Wood\nquit\n");

        Assert.Contains("Waiting to go on: Boar meat x4, Wood x8\n", output);
        // Dropped at the drop spot over the belt, 0.6 m along it.
        Assert.Matches(new Regex(@"RawMeat #\d+ at \(0, [\d.]+, 0\.6\)"), output);
        Assert.Matches(new Regex(@"Wood #\d+ at \(0, [\d.]+, 0\.6\)"), output);
    }
}
