/*
 * Checks crafting a club whose wood and stone are split between the player and nearby chests:
 * which chests give, how much they give, and what happens when the total is short or a chest
 * belongs to another peer. Each test runs a world script through Scenario and reads counts back
 * from the runner's containers and the player's inventory. The peer tests also use ZNet's pending
 * queue and the chest ZDOs to hold, refuse or release the reply.
 */
using Xunit;

namespace LocalCraftFromStoragePrime.Tests;

public class CraftTests
{
    /// <summary>
    /// Crafting a Club at the workbench costs 6 Wood and 2 Stone.
    /// </summary>
    const string World = "item Wood\nitem Stone\nitem ArrowWood type=Ammo stack=100\nitem Club type=OneHandedWeapon stack=1\n" +
        "station piece_workbench 0 0\nrecipe Club Club station=piece_workbench res=Wood:6,Stone:2\n";

    static int Count(Scenario s, string chest, string item) => s.Runner.Containers[chest].GetInventory().CountItems("$item_" + item);
    static int Carried(Scenario s, string item) => s.Runner.Player.GetInventory().CountItems("$item_" + item);

    [Fact]
    public void CraftTakesTheShortfallFromTwoChestsAndTheRestFromThePlayer()
    {
        // The player holds 2 wood and 1 stone. chest1 makes up 4 wood (10→6) and chest2 makes up 1
        // stone (5→4).
        using var s = new Scenario().Run(World + "container chest1 2 0 : Wood:10\ncontainer chest2 -2 0 : Stone:5\nplayer 0 1 : Wood:2 Stone:1\nhover Club Stone\ncraft Club");
        Assert.Contains("tooltip: 2/6", s.Output);
        Assert.Equal(1, Carried(s, "club"));
        Assert.Equal((0, 0), (Carried(s, "wood"), Carried(s, "stone")));
        Assert.Equal((6, 4), (Count(s, "chest1", "wood"), Count(s, "chest2", "stone")));
    }

    // Each chest may give only what lies above its floor: 3 + 3 make the 6 wood.
    [Theory]
    [InlineData("config \"01 - General\" ReserveItems *:5", "")]
    [InlineData("config \"01 - General\" ReserveItems wood:5", "")]
    [InlineData("", " ArrowWood:5@4,0")]
    public void ReservesLeaveTheirFloorInEachChest(string config, string marker)
    {
        // In the third case no ReserveItems is set, and each chest instead holds five ArrowWood at
        // slot 4,0. The expected counts match the reserve cases.
        using var s = new Scenario().Run(World + config + $"\ncontainer chest1 2 0 : Wood:8{marker}\ncontainer chest2 -2 0 : Wood:8{marker}\nplayer 0 1 : Stone:2\ncraft Club");
        Assert.Equal(1, Carried(s, "club"));
        Assert.Equal((5, 5), (Count(s, "chest1", "wood"), Count(s, "chest2", "wood")));
    }

    // The skipped chest is the nearer one and holds plenty; the wood comes from the other.
    [Theory]
    [InlineData(": Wood:10 ArrowWood:1@4,0")]
    [InlineData("type=piece_chest_barrel : Wood:10")]
    [InlineData("private creator=2 : Wood:10")]
    [InlineData("private creator=100000000 : Wood:10")]
    public void ExcludedUnselectedAndPrivateChestsAreNeverTouched(string skipped)
    {
        // The player id is 100000001, so the creator ids in the last two cases differ from it.
        using var s = new Scenario().Run(World + $"container skipped 1 0 {skipped}\ncontainer chest 3 0 : Wood:6\nplayer 0 1 id=100000001 : Stone:2\ncraft Club");
        Assert.Equal(1, Carried(s, "club"));
        Assert.Equal((10, 0), (Count(s, "skipped", "wood"), Count(s, "chest", "wood")));
    }

    [Fact]
    public void ShortTotalShowsTheMessageAndChangesNothing()
    {
        // 1 carried plus 2 plus 2 stored makes 5 wood against the 6 needed, so nothing moves.
        using var s = new Scenario().Run(World + "container chest1 2 0 : Wood:2\ncontainer chest2 -2 0 : Wood:2 Stone:2\nplayer 0 1 : Wood:1\ncraft Club");
        Assert.Contains("message: Not enough materials in nearby containers.", s.Output);
        Assert.Equal((0, 1, 0), (Carried(s, "club"), Carried(s, "wood"), Carried(s, "stone")));
        Assert.Equal((2, 2, 2), (Count(s, "chest1", "wood"), Count(s, "chest2", "wood"), Count(s, "chest2", "stone")));
    }

    // The chest belongs to peer 2: its reply grants it, or refuses it while that peer has it open for a moment.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ChestOfAnotherPeerIsUsedOnlyAfterItsReplyGrantsIt(bool refused)
    {
        using var s = new Scenario().Run(World + "container chest 2 0 owner=2 : Wood:10\nplayer 0 1 : Stone:2");
        s.PressCraftUntilAPeerIsAsked("Club");
        // Exactly one request to peer 2 is waiting, and the chest is still untouched.
        Assert.Equal(1, ZNet.PendingCount);
        Assert.Equal(10, Count(s, "chest", "wood"));
        var zdo = s.Runner.ContainerZdos["chest"];
        // The reply is delivered while the chest's in-use flag is set, and the flag is cleared
        // afterwards, so only that reply sees the chest as busy.
        if (refused) { zdo.Set(ZDOVars.s_inUse, 1); ZNet.DeliverPending(); zdo.Set(ZDOVars.s_inUse, 0); }
        s.Host.Frames(3f);
        Assert.Equal(refused ? 0 : 1, Carried(s, "club"));
        // When granted, 6 wood leave the chest (10→4) and the 2 stone come from the player.
        Assert.Equal(refused ? 10 : 4, Count(s, "chest", "wood"));
        Assert.Equal(refused ? 2 : 0, Carried(s, "stone"));
        Assert.Equal(refused, MessageHud.instance.m_shown.Contains("Storage is currently unavailable."));
    }

    // Cancel pressed while peer 2 has not answered: nothing is crafted or taken, and the next craft works as usual.
    [Fact]
    public void CancelWhileTheChestsOwnerHasNotAnsweredTakesNothing()
    {
        using var s = new Scenario().Run(World + "container chest 2 0 owner=2 : Wood:10\nplayer 0 1 : Stone:2\ncraft Club cancel");
        Assert.Contains("Cancel pressed while the craft waits on storage", s.Output);
        Assert.Equal((0, 2, 10), (Carried(s, "club"), Carried(s, "stone"), Count(s, "chest", "wood")));
        // A fresh craft after the cancel draws 6 wood from the chest as usual.
        s.Run("craft Club");
        Assert.Equal((1, 0, 4), (Carried(s, "club"), Carried(s, "stone"), Count(s, "chest", "wood")));
    }
}
