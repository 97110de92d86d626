/*
 * Runs scripted worlds through Scenario to check that building a piece takes any shortfall from
 * nearby chests. Each test joins the shared World prefix to its own containers and player, runs
 * build or buildmenu commands, and then compares the placed wall count, the wood left in chest and
 * player, and the output log. The pending-reply test steps frames by hand instead of using the
 * build command, so it can move the ghost or block the spot between the request to another peer
 * and that peer's answer.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LocalCraftFromStoragePrime.Tests;

public class BuildTests
{
    /// <summary>
    /// A wall costs 6 Wood and needs a workbench at the origin whose range is set to 20.
    /// </summary>
    const string World = "item Wood\nitem Hammer type=Tool stack=1\nstation piece_workbench 0 0 range=20\npiece wall station=piece_workbench res=Wood:6\n";

    static int Wood(Inventory inventory) => inventory.CountItems("$item_wood");

    static int Placed(Scenario s) => s.Runner.Placed(s.Runner.PiecePrefabs["wall"]).Length;

    [Fact]
    public void PieceIsPlacedOnceAndTheChestLosesExactlyTheShortfall()
    {
        using var s = new Scenario();
        // The player carries 2 of the 6 wood, so the chest gives the other 4 and goes from 10 to
        // 6.
        s.Run(World + "container chest1 3 0 : Wood:10\nplayer 0 1 : Hammer Wood:2\nbuild wall 1 3");
        Assert.Equal(1, Placed(s));
        Assert.Equal(6, Wood(s.Runner.Containers["chest1"].GetInventory()));
        Assert.Equal(0, Wood(s.Runner.Player.GetInventory()));
    }

    // The second workbench keeps the default range (10), not the first one's.
    [Theory]
    [InlineData("")]
    [InlineData("station piece_workbench 55 0\n")]
    public void PieceWhoseStationIsOutOfRangeIsNeitherPlacedNorPaid(string station)
    {
        using var s = new Scenario();
        // The build spot at 41,3 lies about 41 units from the workbench at the origin, well past
        // its range of 20, so neither the chest nor the player pays.
        s.Run(World + station + "container chest1 43 0 : Wood:10\nplayer 40 1 : Hammer Wood:2\nbuild wall 41 3");
        Assert.Equal(0, Placed(s));
        Assert.Equal(10, Wood(s.Runner.Containers["chest1"].GetInventory()));
        Assert.Equal(2, Wood(s.Runner.Player.GetInventory()));
        Assert.Contains("message: Missing requirements", s.Output);
    }

    // The chest belongs to another peer, so its reply waits; meanwhile the ghost moves or the spot becomes blocked.
    [Theory]
    [InlineData(false, "reason=cancelled", false)]
    [InlineData(true, "reason=placement rejected", true)]
    public void ChangeWhileTheChestReplyIsPendingLeavesEveryCountAsItWas(bool blockSpot, string reason, bool debited)
    {
        using var s = new Scenario();
        s.Run(World + "config \"99 - Diagnostics\" DebugLogging true\ncontainer chest1 3 0 owner=2 : Wood:10\nplayer 0 1 : Hammer Wood:2");
        var player = s.Runner.Player;
        s.Runner.SelectPiece("wall");
        player.m_placementGhost.transform.position = new Vector3(1, 0, 3);
        player.m_placeInput = true;
        // One engine step sends the request to peer 2, and the build then waits for that peer's
        // reply.
        s.Host.Frames(EngineLoop.StepSeconds);
        Assert.Contains("start Build", s.Output);
        if (blockSpot) player.m_placementBlocked = true;
        else player.m_placementGhost.transform.position = new Vector3(2, 0, 3);
        s.Host.Frames(2f);
        Assert.Contains(reason, s.Output);
        // The log shows an escrow debit only in the blocked case, yet the counts below still come
        // back to 10 and 2.
        Assert.Equal(debited, s.Output.Contains("escrow debited"));
        Assert.Equal(0, Placed(s));
        Assert.Equal(10, Wood(s.Runner.Containers["chest1"].GetInventory()));
        Assert.Equal(2, Wood(player.GetInventory()));
    }

    /// <summary>
    /// The icon is white when carried plus stored covers the 6 wood: 2+4 and 0+6 and 6+0 do, while
    /// 2+3=5 does not.
    /// </summary>
    [Theory]
    [InlineData(2, 4, true)]
    [InlineData(2, 3, false)]
    [InlineData(0, 6, true)]
    [InlineData(6, 0, true)]
    public void BuildMenuIconFollowsCarriedPlusStoredTotals(int carried, int stored, bool white)
    {
        using var s = new Scenario();
        // Zero yields no Wood entry at all, so the chest or player has no wood stack in the
        // script.
        string Wood(int n) => n > 0 ? " Wood:" + n : "";
        s.Run(World + $"container chest1 3 0 :{Wood(stored)}\nplayer 0 1 : Hammer{Wood(carried)}\nbuildmenu");
        var button = Hud.instance.m_buildUi.m_pieceButtons.Single(b => b.Piece?.name == "wall");
        Assert.Equal(white, button.m_icon.color == Color.white);
    }
}
