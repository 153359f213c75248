using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ConveyorBelts.Tests;

// Run alone: they step the stand-in engine and share the power network's and the ropes' statics.
[CollectionDefinition("power rules", DisableParallelization = true)]
public class PowerRulesCollection { }

[Collection("power rules")]
public class PowerRuleTests
{
    static PowerRuleTests()
    {
        var config = new ConfigFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "power-rules-" + System.Guid.NewGuid() + ".cfg"), false);
        PowerConfig.Bind(config);
        UpgraderConfig.Bind(config);
        RopeDrive.Bind(config);
        new GameObject("_NetworkManager", typeof(ZNet));
        new GameObject("_NetScene", typeof(ZNetScene));
        new GameObject("_ZoneSystem", typeof(ZoneSystem));
    }

    private static PowerNode Node(PowerKind kind, float x, int level = 0, PowerNode linkedTo = null)
    {
        var node = PowerNode.AddTo(new GameObject(kind.ToString()), kind);
        node.transform.position = new Vector3(x, 0, 0);
        node.Level = level;
        if (linkedTo) node.Links.Add(linkedTo);
        PowerNetwork.Add(node);
        return node;
    }

    [Fact]
    public void Pick_FewestHopsFirst_ThenTheNearer_UpToTheCap_AFullUpgraderLeavesThePieceToAFurtherOne()
    {
        // u3 - belt1 - post - belt2 - belt3 - u1 - belt4: u1 stands 20 m off, belt4 1 m from it.
        var u3 = Node(PowerKind.Upgrader, 0, 3);
        var belt1 = Node(PowerKind.Belt, 1, linkedTo: u3);
        var post = Node(PowerKind.RopeDrivePost, 2, linkedTo: belt1);
        var belt2 = Node(PowerKind.Belt, 3, linkedTo: post);
        var belt3 = Node(PowerKind.Belt, 4, linkedTo: belt2);
        var u1 = Node(PowerKind.Upgrader, 20, 1, belt3);
        var belt4 = Node(PowerKind.Belt, 21, linkedTo: u1);
        PowerNode[] By(int cap)
        {
            UpgraderConfig.Pieces.Value = cap;
            PowerNetwork.Tick();
            return new[] { belt1.BoostedBy, belt2.BoostedBy, belt3.BoostedBy, belt4.BoostedBy };
        }

        // belt2 lies 3 m from u3 and 17 m from u1, but two hops from u1 and three from u3.
        Assert.Equal(new[] { u3, u1, u1, u1 }, By(3));
        Assert.Equal(new[] { 2f, 1.25f }, new[] { belt1.Boost, belt2.Boost });
        Assert.Equal(new[] { 3, 1 }, new[] { belt1.MarkLevel, belt2.MarkLevel });
        Assert.Null(post.BoostedBy);
        // u1 is full with its two one-hop belts, so belt2 falls to u3, which reaches past the post.
        Assert.Equal(new[] { u3, u3, u1, u1 }, By(2));
        Assert.Equal((3, 3), (belt2.Steps, belt2.MarkLevel));
        // Of two belts one hop off, u1 takes the nearer; belt3 is left when both are full.
        Assert.Equal(new[] { u3, null, null, u1 }, By(1));
        Assert.Equal((1, 1, 0), (u3.Boosting, u1.Boosting, belt3.MarkLevel));
    }

    private static RopeDrivePost Post(float z)
    {
        var go = new GameObject("piece_ropedrivepost");
        go.transform.position = new Vector3(0, 0, z);
        go.AddComponent<ZNetView>();
        PowerNode.AddTo(go, PowerKind.RopeDrivePost);
        var post = go.AddComponent<RopeDrivePost>();
        Transform Part(string name, float y)
        {
            var part = new GameObject(name).transform;
            part.SetParent(go.transform, false);
            part.localPosition = new Vector3(0, y, 0);
            return part;
        }
        post.Top = Part("top", RopeDrivePostPiece.TopY);
        post.DownTop = Part("downtop", 2.3f);
        post.DownBottom = Part("downbottom", 0.5f);
        return post;
    }

    [Fact]
    public void Rope_OneSideDropped_CarriesNoPowerAtOnce_TheOtherHalfGoesAfterItsGrace_TiedAgainItHasANewGrace()
    {
        var a = Post(100);
        var b = Post(110);
        Engine.Step(0.02f);
        Assert.Null(a.Tie(b));
        RopeDrive.Tick();
        Assert.Equal(new[] { b.Node }, a.Node.Links);

        // b's owner drops its half; a still saves the rope.
        b.NView.InvokeRPC("RPC_RopeCut", a.Id);
        RopeDrive.Tick();
        Assert.Empty(a.Node.Links);
        Assert.Empty(b.Node.Links);
        Assert.Equal("Ropes: 1 of 3\n  1 to a post out of sight", a.StatusLine());

        Engine.Step(10f);
        RopeDrive.Tick();
        Assert.Single(a.Saved());
        Engine.Step(1f);
        RopeDrive.Tick();
        Assert.Empty(a.Saved());

        // Tied again, and b has not saved it back yet: a's half has a new grace.
        a.NView.InvokeRPC("RPC_RopeTie", b.Id, b.Top.position);
        RopeDrive.Tick();
        Assert.Single(a.Saved());
    }
}
