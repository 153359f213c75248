/*
 * Belts and items are built by hand and a BeltLoop is stepped in 0.02 s ticks, and the tests check
 * where each item stands and what the loop reported. The stub game writes the loop's stack, merge
 * and cross callbacks into Told and takes dropped or fallen items off their path. Each belt is a
 * single straight path at 1 m/s, so places and times map one to one. The last test instead runs a
 * script through Start.Run.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ConveyorBelts.Tests;

// The rules the belts rest on: BeltLoop's hand-over at a join, its holds at a merger and its gates, stepped on plain
// paths at 1 m/s; and Runs.Look's unloaded end, from a start.
public class BeltLoopTests
{
    /// <summary>
    /// Look gives a run the Join kind when it has a join, otherwise whatever Open is set to, so one
    /// field picks the end each test needs.
    /// </summary>
    private sealed class Game : ILoopGame
    {
        public End Open = End.Air;
        public readonly List<string> Told = new List<string>();
        public bool Speaks(Path path) => true;
        public void Look(Run run)
        {
            run.Kind = run.Join != null ? End.Join : Open;
            run.CheckAt = float.MaxValue;
        }
        public void Stacked(RidingItem item) => Told.Add("stacked " + item.Id);
        public void Merged(RidingItem item, RidingItem into) => Told.Add("merged " + item.Id + " into " + into.Id);
        public void Dropped(RidingItem item) => item.Path.Items.Remove(item);
        public void Fell(RidingItem item, Run run, Vector3 velocity) => item.Path.Items.Remove(item);
        public void Crossed(RidingItem item, Path from) => Told.Add("crossed " + item.Id);
        public void Ease(RidingItem item, Vector3 off) { }
    }

    /// <summary>
    /// One belt at 1 m/s with a single straight path from (x, 0, 0) to (x, 0, length).
    /// </summary>
    private static Path Straight(float length, float x = 0f)
    {
        var belt = new Belt { Speed = 1f };
        belt.Paths = new[] { Path.Line(belt, 0, Vector3.up, new Vector3(x, 0, 0), new Vector3(x, 0, length)) };
        return belt.Paths[0];
    }

    /// <summary>
    /// A stone stack (5 by default, at most 50) with a half length of 0.15 m, put on the path at
    /// the given place.
    /// </summary>
    private static RidingItem Item(int id, Path path, float place, int stack = 5)
    {
        var data = new ItemDrop.ItemData { m_stack = stack };
        data.m_shared.m_name = "$item_stone";
        data.m_shared.m_maxStackSize = 50;
        var item = new RidingItem { Id = id, Item = data, Half = 0.15f };
        BeltLoop.Put(item, path, place, 0);
        return item;
    }

    private static BeltLoop Loop(Game game, params Path[] paths)
    {
        var loop = new BeltLoop(game);
        foreach (Path path in paths) loop.Belts.Add(path.Belt);
        loop.Chain();
        return loop;
    }

    private static void Run(BeltLoop loop, float seconds)
    {
        // The number of ticks is rounded from seconds over 0.02, for example 0.2 s gives 10 ticks,
        // each passing its own time and index.
        for (int i = 0; i < Mathf.RoundToInt(seconds / 0.02f); i++) loop.Step(0.02f, i * 0.02f, i);
    }

    [Fact]
    public void HandOver_ASideJoinCarriesTheItemOnUnlessTheBeltRefusesItOrHasNoRoom()
    {
        foreach (string which in new[] { "takes", "refuses", "full" })
        {
            var game = new Game();
            Path runway = Straight(2f), side = Straight(2f, 5f);
            // The runway's end joins the side belt at place 1, from the side.
            runway.End = new Join { To = side, Place = 1f, Side = true };
            if (which == "refuses") side.Belt.Fit = (_, _) => false;
            // A stone already at 1.2 on a stopped side belt covers 1.05 to 1.35, so there is no
            // room at 1.
            if (which == "full") Item(2, side, 1.2f);
            side.Belt.Speed = which == "full" ? 0f : 1f;
            // From 1.9 at 1 m/s the item reaches the runway end at 2 after 0.1 s.
            RidingItem item = Item(1, runway, 1.9f);
            Run(Loop(game, runway, side), 0.2f);
            if (which == "takes")
            {
                Assert.Same(side, item.Path);
                // After the handover at 0.1 s it rides another 0.1 s from 1, so it stands near
                // 1.1.
                Assert.InRange(item.Place, 1.05f, 1.15f);
                Assert.Contains("crossed 1", game.Told);
            }
            else
            {
                Assert.Same(runway, item.Path);
                Assert.Equal(2f, item.Place, 3);
                // Refused or blocked, it waits at the runway end flagged AtJoin.
                Assert.True(item.AtJoin);
            }
        }
    }

    [Fact]
    public void Hold_AMergerHoldsTheFrontItemWhileOneOfItsKindCatchesUpAndStacksIn_NoneWhenMergingIsOff()
    {
        foreach (bool merging in new[] { true, false })
        {
            var game = new Game();
            Path path = Straight(6f);
            path.Holds.Add(new Hold { Arch = new Arch(), At = 2f });
            // The front item is 0.1 m short of the hold at 2, and the other trails it by 0.9 m.
            RidingItem front = Item(1, path, 1.9f), behind = Item(2, path, 1f);
            BeltLoop loop = Loop(game, path);
            loop.Merging = merging;
            Run(loop, 0.5f);
            // After 0.5 s the front item has reached the hold and is held only when merging is on.
            Assert.Equal(merging, front.Held);
            Run(loop, 1.5f);
            Assert.Equal(merging ? new[] { front } : new[] { behind, front }, path.Items.ToArray());
            // The trailing stack of 5 merged into the front one, making 10, and the front item
            // then rode on past 2.5.
            Assert.Equal(merging ? 10 : 5, front.Stack);
            Assert.True(front.Place > 2.5f);
        }
    }

    [Fact]
    public void Gate_AnItemStandingAtItClosesIt_ItemsBehindStopShortOfIt_ItIsOpenWhileTheItemsAheadRide()
    {
        foreach (bool standing in new[] { false, true })
        {
            var game = new Game { Open = End.Wall };
            // A 3.4 m path ending at a wall; the second item stops at 3.4 - 0.15 = 3.25, which is
            // inside the gate at 3 with its 0.2 half width.
            Path path = Straight(3.4f);
            RidingItem item = Item(1, path, 1f);
            if (standing) Item(2, path, 3.25f);
            BeltLoop loop = Loop(game, path);
            loop.Waits.Add(new Wait { Path = path, Place = 3f, Half = 0.2f });
            Run(loop, 3f);
            // Closed: half widths and the gap short of the gate; open: on to the wall.
            Assert.Equal(standing ? 3f - 0.35f - BeltLoop.Gap - 0.001f : 3.25f, item.Place, 3);
        }
    }

    [Fact]
    public void Look_AnEndIntoUnloadedGroundHoldsItsItemsTillTheGroundLoads()
    {
        // The player stays at the origin while the Stone rides toward x 160; the first find comes
        // before the player moves to x 150, and the second after.
        string output = Start.Run("goto 159 0 -4\nbuild piece_conveyorbelt 159 0 0 90\ngoto 159 0 5\nbuild piece_powermill 159 0 1.5\n" +
            "goto 0 0 0\nspawn Stone 5 158.5 1 0\nwait 6\nlook 159 0.5 0\nwait 0.1\nscreen Stone\nfind Stone\ngoto 150 0 -4\nwait 8\nfind Stone\n");
        // The belt runs x 158 to 160; past 160 is a zone beyond the active area round the player at the origin.
        float[] stands = Assert.Single(BeltJobTests.At(output, "Stone x1:"));
        // Held at the belt's end at x 160 rather than going off it.
        Assert.Equal(160f, stands[0], 1);
        Assert.Contains("no Stone", output);
        float[] fell = Assert.Single(BeltJobTests.At(output, "Stone #"));
        // Once the player is near, it went past 160 and lay on the ground.
        Assert.True(fell[0] > 160f && fell[1] < 0.2f, output);
    }
}
