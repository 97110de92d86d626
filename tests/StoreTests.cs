/*
 * Drives Store Nearby through scripted worlds: each test defines items, containers and the
 * player's inventory with Scenario.Run, issues store, then checks where stacks ended up and which
 * message the captured console shows. Name@x,y places a carried stack in a given inventory slot.
 * The tests cover routing by existing contents, keep and send lists, kept rows and portal
 * materials, marker arrows, refusal messages, the button's state during a remote request, and the
 * format checks of the exported list and override files.
 */
using System;
using System.IO;
using System.Linq;
using LocalCraftFromStoragePrime.Example;
using Xunit;

namespace LocalCraftFromStoragePrime.Tests;

public class StoreTests
{
    /// <summary>
    /// The four prefabs most tests share; the 100-arrow stack size matters for the marker cases.
    /// </summary>
    const string Items = "item Wood\nitem Stone\nitem Raspberry type=Consumable\nitem ArrowWood type=Ammo stack=100\n";
    /// <summary>
    /// Prefix for a console setting in the Store Nearby section, followed by key and value.
    /// </summary>
    const string Section = "config \"05 - Store Nearby\" ";

    /// <summary>
    /// Items are counted by their $item_ token built from the lowercase prefab name.
    /// </summary>
    static int Count(Scenario s, string chest, string item) => s.Runner.Containers[chest].GetInventory().CountItems("$item_" + item);
    static int Carried(Scenario s, string item) => s.Runner.Player.GetInventory().CountItems("$item_" + item);

    [Fact]
    public void StoreMovesWoodAndStoneIntoTheChestsHoldingThemAndKeepsTheRest()
    {
        // Wood and stone go only to the chest already holding them, the wood stack in row 0 stays,
        // and raspberries stay because no chest holds any.
        using var s = new Scenario().Run(Items + "container chest1 2 0 : Wood:10\ncontainer chest2 -2 0 : Stone:5\n" +
            "player 0 0 : Wood:5@0,0 Wood:30@0,1 Stone:20@1,1 Raspberry:10@2,1\nstore");
        Assert.Equal((40, 25), (Count(s, "chest1", "wood"), Count(s, "chest2", "stone")));
        Assert.Equal((5, 0, 10), (Carried(s, "wood"), Carried(s, "stone"), Carried(s, "raspberry")));
        Assert.Equal(0, Count(s, "chest1", "raspberry") + Count(s, "chest2", "raspberry"));
        Assert.DoesNotContain("message:", s.Output);
    }

    // One item in the second row beside a chest holding one: sent means the chest ends with two.
    [Theory]
    [InlineData("Raspberry type=Consumable", "", true)]
    [InlineData("Raspberry type=Consumable", "AlwaysKeep berries", false)]
    [InlineData("Raspberry type=Consumable", "AlwaysKeep raspberry\n" + Section + "AlwaysSend berries", false)]
    [InlineData("Club type=OneHandedWeapon stack=1", "", false)]
    [InlineData("Club type=OneHandedWeapon stack=1", "AlwaysSend weapons", true)]
    [InlineData("Club type=OneHandedWeapon stack=1", "AlwaysSend gear\nequip Club", false)]
    [InlineData("mead_tasty type=Consumable", "", false)]
    [InlineData("Relic quest", "AlwaysSend Relic", false)]
    public void KeepAndSendListsCategoriesAndProtectedItemsDecide(string item, string settings, bool sent)
    {
        // The prefab is the first word of the item definition, so placed stacks and counts use it.
        var name = item.Split(' ')[0];
        using var s = new Scenario().Run($"item {item}\ncontainer c 2 0 : {name}:1\nplayer 0 0 : {name}:1@0,1\n" +
            (settings.Length > 0 ? Section + settings : "") + "\nstore");
        Assert.Equal(sent ? 2 : 1, s.Runner.Containers["c"].GetInventory().CountItems("$item_" + name.ToLowerInvariant()));
    }

    // Portal pieces: workbench Wood:10; portal Wood:20 Stone:10; stonecutter Wood:10 Stone:4; stone portal Stone:15.
    [Theory]
    [InlineData(1, 0, 0, 50, 0)]
    [InlineData(0, 1, 0, 30, 10)]
    [InlineData(0, 0, 2, 20, 34)]
    [InlineData(0, 1, 2, 40, 44)]
    public void KeptRowsAndPortalMaterialsStay(int rows, int portals, int stonePortals, int wood, int stone)
    {
        // Expected values follow the comment above: one portal keeps workbench 10 + portal 20 wood
        // and 10 stone; two stone portals keep 10 + 10 wood and 4 + 2 × 15 stone, so only the
        // portal pieces are multiplied. A kept row holds the 50 wood in row 1, while the stone in
        // row 2 still moves.
        using var s = new Scenario().Run(Items + "piece piece_workbench res=Wood:10\npiece portal_wood res=Wood:20,Stone:10\n" +
            "piece piece_stonecutter res=Wood:10,Stone:4\npiece portal_stone res=Stone:15\n" +
            $"{Section}KeepInventoryRows {rows}\n{Section}KeepPortalMaterials {portals}\n{Section}KeepStonePortalMaterials {stonePortals}\n" +
            "container c 2 0 : Wood:1 Stone:1\nplayer 0 0 : Wood:50@0,1 Stone:50@0,2\nstore");
        Assert.Equal((wood, stone), (Carried(s, "wood"), Carried(s, "stone")));
        // Whatever the player does not keep must be in the chest, which started with one of each.
        Assert.Equal((51 - wood, 51 - stone), (Count(s, "c", "wood"), Count(s, "c", "stone")));
    }

    // One arrow in the top-right slot excludes the chest; more reserve the slot, whose arrows match nothing;
    // with the only free slot being the marker slot, no arrow may go there.
    [Theory]
    [InlineData(": Wood:1@0,0 ArrowWood:1@4,0", "Wood:10@0,1", "Wood x1, ArrowWood x1", "No eligible storage.")]
    [InlineData(": Wood:1@0,0 ArrowWood:5@4,0", "Wood:10@0,1 ArrowWood:10@1,1", "Wood x11, ArrowWood x5", null)]
    [InlineData("w=5 h=1 : ArrowWood:100@0,0 Stone:1@1,0 Stone:1@2,0 Stone:1@3,0", "ArrowWood:20@0,1",
        "ArrowWood x100, Stone x1, Stone x1, Stone x1", "No room in matching containers.")]
    public void MarkersExcludeReserveAndNeverReceiveAnArrow(string chest, string carried, string after, string message)
    {
        // In the second row the chest gains the 10 wood but the 10 carried arrows are not added to
        // its five-arrow marker stack, even with ammo set to AlwaysSend.
        using var s = new Scenario().Run(Items + Section + $"AlwaysSend ammo\ncontainer c 2 0 {chest}\nplayer 0 0 : {carried}\nstore");
        Assert.Equal(after, ScenarioRunner.Describe(s.Runner.Containers["c"].GetInventory()));
        if (message == null) Assert.DoesNotContain("message:", s.Output);
        else Assert.Contains("message: " + message, s.Output);
    }

    [Theory]
    [InlineData("player 0 0 : Wood:5@0,0", "Nothing eligible to store.")]
    [InlineData("player 0 0 : Wood:5@0,1", "No eligible storage.", "2 0 private creator=2 : Wood:1")]
    [InlineData("player 0 0 : Wood:5@0,1", "No available container holds these items.", "2 0 : Stone:1")]
    [InlineData("player 0 0 : Wood:5@0,1", "No room in matching containers.", "2 0 w=1 h=1 : Wood:50")]
    [InlineData("player 0 0 : Wood:5@0,1\ndrag Wood", "Finish moving the held item first.")]
    [InlineData(Section + "KeepPortalMaterials 1\nplayer 0 0 : Wood:5@0,1", "Couldn't read portal materials. Check the log.")]
    public void EachOutcomeShowsItsMessageAndMovesNothing(string world, string message, string chest = "2 0 : Wood:1")
    {
        // Rows cover: a stack only in row 0, a private chest built by another player, a chest
        // holding nothing carried, a full 1×1 chest, a dragged item, and portal materials
        // requested with no portal pieces defined.
        using var s = new Scenario().Run(Items + $"container c {chest}\n{world}\nstore");
        Assert.Contains("message: " + message, s.Output);
        Assert.Equal(5, Carried(s, "wood"));
        // The chest must still hold exactly what the script gave it, rewritten from Name:Count to
        // Name xCount.
        Assert.Equal(chest.Split(": ")[1].Replace(":", " x"), ScenarioRunner.Describe(s.Runner.Containers["c"].GetInventory()));
    }

    [Fact]
    public void ButtonIsHiddenWhileAContainerIsOpen()
    {
        // With a container open the store command only reports the hidden button; after closing,
        // the same command moves the 5 wood.
        using var s = new Scenario().Run(Items + "container c 2 0 : Wood:1\nplayer 0 0 : Wood:5@0,1");
        InventoryGui.instance.Show(s.Runner.Containers["c"]);
        s.Run("store");
        Assert.Contains("button: hidden", s.Output);
        Assert.Equal(1, Count(s, "c", "wood"));
        InventoryGui.instance.CloseContainer();
        Assert.True(s.Runner.StoreButton.gameObject.activeSelf);
        s.Run("store");
        Assert.Equal(6, Count(s, "c", "wood"));
    }

    // The farther chest belongs to peer 2 and passes to peer 3 while the request is out.
    [Fact]
    public void ButtonIsDisabledWhileStoringAndARefusedChestIsReported()
    {
        // The near chest is local and the far one belongs to peer 2, so storing needs one request
        // to another peer.
        using var s = new Scenario().Run(Items + "container near 2 0 : Wood:1\ncontainer far 4 0 owner=2 : Stone:1\nplayer 0 0 : Wood:5@0,1 Stone:5@1,1");
        InventoryGui.instance.Show(null);
        s.Host.Frames(1.2f);
        var button = s.Runner.StoreButton;
        Assert.True(button.interactable);
        button.OnPointerClick(null);
        // Clicking starts an operation; a second DepositAction.Run while it is current leaves it
        // in place and sends no second request.
        var operation = ContainerAccessService.Current;
        Assert.False(button.interactable);
        DepositAction.Run();
        Assert.Same(operation, ContainerAccessService.Current);
        Assert.Equal(1, ZNet.PendingCount);
        s.Runner.ContainerZdos["far"].SetOwner(3);
        // After the far chest changes owner and time passes, the operation ends, the button is
        // enabled again, the near chest got its wood, and the stone stays carried.
        s.Host.Frames(3f);
        Assert.False(ContainerAccessService.Busy);
        Assert.True(button.interactable);
        Assert.Contains("Some storage was unavailable.", MessageHud.instance.m_shown);
        Assert.Equal((6, 1, 5), (Count(s, "near", "wood"), Count(s, "far", "stone"), Carried(s, "stone")));
    }

    [Fact]
    public void ExportedDepositListReadsBack()
    {
        using var s = new Scenario().Run(Items + "item Club type=OneHandedWeapon stack=1\nplayer 0 0\nconfig \"99 - Diagnostics\" ExportDepositItemCatalogue true\nwait 0.1");
        // Reads back the file the export wrote, under its fixed name in the config folder.
        var rows = DepositList.Read(File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, DepositItemCatalogue.ExportFileName)));
        Assert.Equal(new[] { "ArrowWood", "Club", "Raspberry", "Stone", "Wood" }, rows.Select(r => r.Prefab));
        var club = rows.Single(r => r.Prefab == "Club");
        Assert.Equal(("club", "Club", "gear", DepositDecision.Keep), (club.Key, club.EnglishName, club.Category, club.Decision));
        Assert.Equal(DepositDecision.Send, rows.Single(r => r.Prefab == "Raspberry").Decision);
        // Writing, reading and writing again gives the same text, so the format round-trips.
        Assert.Equal(DepositList.Write("x", rows), DepositList.Write("x", DepositList.Read(DepositList.Write("x", rows))));
    }

    [Theory]
    [InlineData(false, "", "Missing the overrides column header.")]
    [InlineData(false, "prefab\tdecision\n", "Line 1: expected the overrides column header.")]
    [InlineData(false, "prefab\tdecision\treason\nWood\tSend\n", "Line 2: expected 3 columns, found 2.")]
    [InlineData(false, "prefab\tdecision\treason\nWood\tsend\tx\n", "Line 2: expected Send or Keep, found 'send'.")]
    [InlineData(false, "prefab\tdecision\treason\nWood\tSend\t \n", "Line 2: prefab and reason are required.")]
    [InlineData(false, "prefab\tdecision\treason\nWood*\tSend\tx\n", "Line 2: wildcards are not supported ('Wood*').")]
    [InlineData(false, "prefab\tdecision\treason\r\n# c\r\nWood\tSend\tx\r\nWood\tKeep\ty\r\n", "Line 4: duplicate prefab 'Wood'.")]
    [InlineData(true, "# list\n", "Missing the deposit list column header.")]
    [InlineData(true, "prefab\tkey\n", "Line 1: expected the deposit list column header.")]
    [InlineData(true, DepositList.ColumnHeader + "\nWood\twood\tWood\tmaterials\tSend\n", "Line 2: expected 6 columns, found 5.")]
    [InlineData(true, DepositList.ColumnHeader + "\nWood\twood\tWood\tmaterials\tSent\tx\n", "Line 2: expected Send or Keep, found 'Sent'.")]
    public void MalformedOverridesAndListsAreRejected(bool list, string text, string error)
    {
        // Both readers report every problem by throwing FormatException with the messages listed.
        Action read = list ? () => DepositList.Read(text) : () => DepositOverride.Read(text);
        Assert.Equal(error, Assert.Throws<FormatException>(read).Message);
    }
}
