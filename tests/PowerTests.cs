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
        string folder = Directory.CreateTempSubdirectory("start-").FullName;
        string config = Directory.CreateDirectory(System.IO.Path.Combine(folder, "BepInEx", "config")).FullName;
        File.WriteAllText(System.IO.Path.Combine(config, "com.galrevo.conveyorbelts.cfg"),
            "[Power costs]\nUpgraderCost1 = 4\nUpgraderCost2 = 8\nUpgraderCost3 = 12\n");
        string first = Start.Run("goto 3 0 6\nbuild piece_conveyorbelt 0 0 0\nbuild piece_powermill 0 0 1.5\n" +
            "goto 0 0 -7\nbuild piece_conveyorbelt 0 0 -2\ngoto 0 0 -10\nbuild piece_conveyorbelt 0 0 -6\ngoto 3 0 -3\nwait 1\nlook #4\nlook #5\n" +
            "config \"Power costs\" BeltCost 15\nwait 0.1\nlook #4\nconfig Power PowerMillOutput 40\nwait 5\nlook #4\n" +
            "config \"Power costs\" UpgraderCost3\nconfig \"Power costs\" UpgraderCost1 4\nquit\n", folder);
        string second = Start.Run("config \"Power costs\" UpgraderCost1\nquit\n", folder);
        Directory.Delete(folder, true);

        Assert.Contains("> look #4\nConveyor belt (2 m)\nPower: 2 used / 20 given\n", first);
        Assert.Contains("Power: 1 used / 0 given\n<color=orange>Stopped: no power mill in this network</color>", first);
        Assert.Contains("Power: 30 used / 20 given\n<color=orange>Stopped: not enough power. Add a power mill or remove a piece.</color>", first);
        Assert.Contains("Power: 30 used / 40 given\n", first);
        Assert.Contains("set 2 upgrader costs of 0.4.0 to 0", first);
        Assert.Contains("[Power costs] UpgraderCost3 = 12", first);
        Assert.Contains("[Power costs] UpgraderCost1 = 4", second);
        Assert.DoesNotContain("upgrader costs of 0.4.0", second);
    }
}
