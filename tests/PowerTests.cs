/*
 * Drives the built example through Start.Run with scripts of console commands and checks what it
 * prints. Each script places pieces with build after a goto, lets time pass with wait, then reads
 * hover text with look, captures with screen, and settings with config. The first test runs twice
 * in one folder whose config file it writes beforehand, so the second run sees what the first left
 * there. The other tests give no folder, so each run gets a fresh one that Start.Run deletes.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ConveyorBelts.Tests;

// The power jobs of the start: the network and the mill, the upgraders, the rope-drive posts.
public class PowerTests
{
    [Fact]
    public void Network_TouchingPiecesShareTheMill_HoverSaysWhyStopped_SettingsApply_OldUpgraderCostsResetOnce()
    {
        // This folder is made here rather than left to Start.Run, because both runs below must
        // share the config file written into it.
        string folder = Directory.CreateTempSubdirectory("start-").FullName;
        string config = Directory.CreateDirectory(System.IO.Path.Combine(folder, "BepInEx", "config")).FullName;
        // Seeds upgrader costs of 4, 8 and 12 before the first start. The first run then reports
        // resetting two of them, and the second run must not repeat that.
        File.WriteAllText(System.IO.Path.Combine(config, "com.galrevo.conveyorbelts.cfg"),
            "[Power costs]\nUpgraderCost1 = 4\nUpgraderCost2 = 8\nUpgraderCost3 = 12\n");
        // A belt touching a mill, then belts further off. Later, BeltCost is raised to 15 and
        // PowerMillOutput to 40, with look #4 read after each change. A config line with no value
        // only queries the key.
        string first = Start.Run("goto 3 0 6\nbuild piece_conveyorbelt 0 0 0\nbuild piece_powermill 0 0 1.5\n" +
            "goto 0 0 -7\nbuild piece_conveyorbelt 0 0 -2\ngoto 0 0 -10\nbuild piece_conveyorbelt 0 0 -6\ngoto 3 0 -3\nwait 1\nlook #4\nlook #5\n" +
            "config \"Power costs\" BeltCost 15\nwait 0.1\nlook #4\nconfig Power PowerMillOutput 40\nwait 5\nlook #4\n" +
            "config \"Power costs\" UpgraderCost3\nconfig \"Power costs\" UpgraderCost1 4\nquit\n", folder);
        // Started after the first run has quit, in the same folder. It only queries UpgraderCost1,
        // so it shows the value the first run saved.
        string second = Start.Run("config \"Power costs\" UpgraderCost1\nquit\n", folder);
        // Deleted by hand because Start.Run only removes folders that it created itself.
        Directory.Delete(folder, true);

        Assert.Contains("> look #4\nConveyor belt (2 m)\nPower: 2 used / 20 given\n", first);
        // A belt out of reach of any mill still counts its use, but gets 0 and says why it
        // stopped.
        Assert.Contains("Power: 1 used / 0 given\n<color=orange>Stopped: no power mill in this network</color>", first);
        // Once BeltCost is 15, the network uses more than the mill's 20, which stops it.
        Assert.Contains("Power: 30 used / 20 given\n<color=orange>Stopped: not enough power. Add a power mill or remove a piece.</color>", first);
        // With PowerMillOutput at 40, the same 30 used now fits.
        Assert.Contains("Power: 30 used / 40 given\n", first);
        Assert.Contains("set 2 upgrader costs of 0.4.0 to 0", first);
        // The reply to a query with no value gives the key's current value.
        Assert.Contains("[Power costs] UpgraderCost3 = 12", first);
        Assert.Contains("[Power costs] UpgraderCost1 = 4", second);
        // The reset is one-time: a second start in the same folder must not report it.
        Assert.DoesNotContain("upgrader costs of 0.4.0", second);
    }

    [Fact]
    public void Upgrader_BoostsTheNearestPiecesUpToItsCap_MarksThem_TurnsItsCoreAndPulses()
    {
        string output = Start.Run("goto 3 0 6\nbuild piece_conveyorbelt 0 0 0\nbuild piece_powermill 0 0 1.5\n" +
            "goto 0 0 -7\nbuild piece_conveyorgrinder 0 0 -2\nbuild piece_conveyorupgrader3 0 0 -3.5\ngoto 3 0 -2\nwait 1\n" +
            "look #2\nlook 0 3 1.5\nscreen mark\nlook #5\nscreen core turned\nscreen pulse\nwait 0.1\nscreen core turned\nscreen pulse\n" +
            "spawn Greydwarf 0 1 -2\nwait 0.55\nshow #6\nconfig Power UpgraderPieces 2\nwait 0.1\nlook #5\nlook 0 3 1.5\nquit\n");

        Assert.Contains("Conveyor belt (2 m)\nBoosted by a level 3 upgrader: 2 times as fast\nPower: 9 used / 40 given", output);
        // The boost doubles the mill's output here: 20 becomes 40, as the unboosted 20 in the last
        // check shows.
        Assert.Contains("Power mill\nGives 40 of 40\nBoosted by a level 3 upgrader: 2 times as fast", output);
        Assert.Contains("Upgrader 3\nBoosts 3 of 8 pieces: 2 times as fast", output);
        Assert.Contains("mark x9:", output);
        // The core turns 60 degrees a second, and the light swings about its base.
        var turns = Regex.Matches(output, @"\(0, 0.4, -3.5\) turned \(0, ([\d.]+), 0\)");
        // The two captures are 0.1 s apart, so at 60 degrees a second the core's y angle grows by
        // 6. It is compared to one decimal place.
        Assert.Equal(6f, float.Parse(turns[1].Groups[1].Value, CultureInfo.InvariantCulture) - float.Parse(turns[0].Groups[1].Value, CultureInfo.InvariantCulture), 1);
        var pulses = Regex.Matches(output, @"light pulse: \(0, 0.4, -3.5\) intensity ([\d.]+)");
        // The light's intensity must differ between the two captures 0.1 s apart.
        Assert.NotEqual(pulses[0].Groups[1].Value, pulses[1].Groups[1].Value);
        // A hit every 0.2 s instead of every 0.4 s: three of the four in 0.55 s.
        Assert.Contains("health: 10 / 40", output);
        // At a cap of two the mill, the furthest, loses its boost.
        Assert.Contains("Boosts 2 of 2 pieces", output);
        // Once the mill is unboosted at a cap of two, its output falls back to 20, and the 9 used
        // is measured against that.
        Assert.Contains("Power mill\nGives 20 of 20\nPower: 9 used / 20 given", output);
    }

    [Fact]
    public void RopeDrivePosts_TieAndCut_TiedPostsShareOneNetwork_TheRopeRunsWhilePowered()
    {
        // Each post is used once from beside it: the first use starts a rope and the second ties
        // it. Doing the same pair of uses again cuts it.
        string output = Start.Run("goto 3 0 6\nbuild piece_ropedrivepost 0 0 0\nbuild piece_powermill 0 0 1\n" +
            "goto 3 0 -14\nbuild piece_ropedrivepost 0 0 -10\nbuild piece_conveyorbelt 0 0 -11.5\n" +
            "goto 2 0 -1\nuse #2\ngoto 2 0 -9\nuse #4\nwait 1\nlook #4\nlook #5\nscreen knot\nwait 0.2\nscreen knot\n" +
            "goto 2 0 -1\nuse #2\ngoto 2 0 -9\nuse #4\nwait 1\nlook #5\nquit\n");

        Assert.Contains("Rope: now press E on another post\n", output);
        Assert.Contains("Rope tied\n", output);
        // The posts stand at z 0 and z -10, hence 10 m.
        Assert.Contains("Rope-drive post\nRopes: 1 of 3\n  to a post 10 m away\nPower: 1 used / 20 given", output);
        Assert.Contains("Conveyor belt (2 m)\nPower: 1 used / 20 given\n", output);
        var knots = Regex.Matches(output, @"knot x\d+: .*");
        // The knot moves between captures 0.2 s apart, so the rope runs while the tied network has
        // power.
        Assert.NotEqual(knots[0].Value, knots[1].Value);
        Assert.Contains("Rope cut\n", output);
        // After the cut, the belt by the far post is left without a mill.
        Assert.Contains("Conveyor belt (2 m)\nPower: 1 used / 0 given\n<color=orange>Stopped: no power mill", output);
    }
}
