/*
 * Checks how saved and live settings are read, moved from old names, clamped and cleaned before
 * the plug-in uses them. Most facts build a Scenario with a config file written before Host.Load,
 * so the plug-in reads it during start-up; they then compare the live config entries, the static
 * Plugin.Settings, the captured console and the rewritten file. The theories call the parsing and
 * label helpers directly, with no host. Because Plugin.Settings and the host's config path are
 * static, the assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using Xunit;

namespace LocalCraftFromStoragePrime.Tests;

public class SettingsTests
{
    /// <summary>
    /// The crop names that, with one more item, make up the old IncludedItems value used below;
    /// appending honey gives the migration exactly one item to carry into AlwaysSend.
    /// </summary>
    const string Berries = "raspberries, blueberries, cloudberries, vineberry, mushroomcommon, mushroomyellow, mushroomblue, jotunpuffs, magecap, smokepuff, pukeberries";
    /// <summary>
    /// Old section and key names: the ship toggle, the marker flag, and the [04 - Store Nearby],
    /// [05 - Refuel from Storage] and [05 - Diagnostics] sections all have to end up under the new
    /// layout.
    /// </summary>
    const string OldConfig = @"[01 - General]
UseContainerMarkers = false
IncludeShipContainers = true
[04 - Store Nearby]
ButtonLabel = Stash All
Distance = 30
IncludedItems = " + Berries + @", honey
ExcludedItems = resin
[05 - Refuel from Storage]
Distance = 20
[05 - Diagnostics]
DebugLogging = true
";

    [Fact]
    public void OldConfigIsMigratedAtStartInOneRewrite()
    {
        // IncludeShipContainers = true becomes ContainerTypes "chests, ships", UseContainerMarkers
        // = false becomes ContainerReserveSlot false, and ExcludedItems resin joins trophies in
        // AlwaysKeep.
        using var s = new Scenario(OldConfig);
        var config = s.Host.Plugin.Config;
        Assert.Equal("chests, ships", config["01 - General", "ContainerTypes"].BoxedValue);
        Assert.Equal(false, config["01 - General", "ContainerReserveSlot"].BoxedValue);
        Assert.Equal("Stash All", Plugin.Settings.DepositButtonLabel);
        Assert.Equal(30f, Plugin.Settings.DepositRange);
        Assert.Equal(20f, Plugin.Settings.RefuelDistance);
        Assert.True(Plugin.DebugEnabled);
        Assert.Equal("honey", config["05 - Store Nearby", "AlwaysSend"].BoxedValue);
        Assert.Equal("trophies, resin", config["05 - Store Nearby", "AlwaysKeep"].BoxedValue);
        // One log line lists every move, in order, which shows that a single migration pass did
        // all of the rewriting.
        Assert.Contains("Moved old settings: AlwaysSend += honey; AlwaysKeep += trophies, resin; Container selection replaced ship/cart settings;", s.Output);
        var file = File.ReadAllText(Example.Host.ConfigFilePath);
        // Each old key and section must be gone from the saved file, while values that were kept,
        // such as the button label, are still present.
        foreach (var old in new[] { "UseContainerMarkers", "IncludeShipContainers", "IncludedItems", "ExcludedItems", "[04 - Store Nearby]", "[05 - Refuel from Storage]", "[05 - Diagnostics]" })
            Assert.DoesNotContain(old, file);
        Assert.Contains("ButtonLabel = Stash All", file);
    }

    [Fact]
    public void MigrationKeepsValuesAlreadySetUnderTheNewNames()
    {
        // Old and new names are both set here: ContainerTypes = pots and [05] Distance 50 must win
        // over the ship and cart flags and the [04] Distance 30.
        using var s = new Scenario(@"[01 - General]
ContainerTypes = pots
IncludedContainerTypes = carts
IncludeShipContainers = true
[04 - Store Nearby]
Distance = 30
[05 - Store Nearby]
Distance = 50
");
        Assert.Equal("pots", s.Host.Plugin.Config["01 - General", "ContainerTypes"].BoxedValue);
        Assert.Equal(50f, Plugin.Settings.DepositRange);
        // The message has no AlwaysSend or AlwaysKeep part, because this file has no old item
        // lists.
        Assert.Contains("Moved old settings: Container selection replaced ship/cart settings. Old entries removed.", s.Output);
        var file = File.ReadAllText(Example.Host.ConfigFilePath);
        Assert.DoesNotContain("Included", file);
        Assert.DoesNotContain("[04 - Store Nearby]", file);
    }

    [Fact]
    public void SettingsChangedWhileRunningTakeEffectAtOnce()
    {
        using var s = new Scenario();
        // Sets ReserveItems through the console config command, then tries to craft, and returns
        // how many clubs the player now holds, which counts every earlier successful craft.
        int Craft(string reserve)
        {
            s.Run($"config \"01 - General\" ReserveItems {reserve}\ncraft Club");
            return s.Runner.Player.GetInventory().CountItems("$item_club");
        }
        s.Run(@"item Wood
item Club type=OneHandedWeapon stack=1
station piece_workbench 0 0
recipe Club Club station=piece_workbench res=Wood:6
container chest1 2 0 : Wood:8
player 0 1");
        var chest = s.Runner.Containers["chest1"].GetInventory();
        // The chest holds 8 wood and the recipe needs 6: reserving 3 leaves 5, so the craft fails
        // and all 8 remain; reserving 2 leaves exactly 6, so one club is made and 2 wood stay.
        Assert.Equal(0, Craft("wood:3"));
        Assert.Equal(8, chest.CountItems("$item_wood"));
        Assert.Equal(1, Craft("wood:2"));
        Assert.Equal(2, chest.CountItems("$item_wood"));
        // The padded label is trimmed and shown on the button that already exists, with no
        // restart.
        s.Run("config \"05 - Store Nearby\" ButtonLabel \"  Stash everything \"");
        Assert.Equal("Stash everything", s.Runner.StoreButton.GetComponentInChildren<TMP_Text>(true).text);
    }

    [Fact]
    public void ExportListsEveryObjectDbItemWithItsDecisionOnce()
    {
        // The export flag is written to the file before load, so the list is produced once the
        // world's items exist.
        using var s = new Scenario("[99 - Diagnostics]\nExportDepositItemCatalogue = true\n");
        s.Run(@"item Wood
item Ruby value=20
item Wishbone quest
item TrophyDeer type=Trophy
item Club type=OneHandedWeapon stack=1
item Honey type=Consumable
item Stew type=Consumable food=30/10 english=""Deer Stew""
item Tea type=Consumable
station piece_cauldron 0 0
recipe Stew Stew station=piece_cauldron res=Honey:1
recipe Tea Tea station=piece_cauldron res=Honey:1
player 0 1
wait 0.1");
        var path = Path.Combine(Paths.ConfigPath, "TalsaTix.valheim.localcraftfromstorageprime.deposit-items.md");
        Assert.Contains($"Store Nearby item list written to {path}.", s.Output);
        // The first two lines are headers; each tab-separated row is keyed by the prefab in column
        // 0, and columns 2 to 4 hold the English name, the category and the decision.
        var rows = File.ReadAllLines(path).Skip(2).Select(line => line.Split('\t')).ToDictionary(r => r[0], r => $"{r[2]}|{r[3]}|{r[4]}");
        // ToDictionary throws on a repeated prefab, so this equality proves every ObjectDB item
        // appears exactly once, in ordinal order.
        Assert.Equal(ObjectDB.instance.m_items.Select(p => p.name).OrderBy(n => n, StringComparer.Ordinal), rows.Keys);
        Assert.Equal("Wood|materials|Send", rows["Wood"]);
        Assert.Equal("Ruby|valuables|Send", rows["Ruby"]);
        Assert.Equal("Wishbone|quest items|Keep", rows["Wishbone"]);
        Assert.Equal("TrophyDeer|trophies|Send", rows["TrophyDeer"]);
        Assert.Equal("Club|gear|Keep", rows["Club"]);
        Assert.Equal("Honey|produce|Send", rows["Honey"]);
        // Stew's name comes from its english= text, and its food stats place it under food and not
        // produce.
        Assert.Equal("Deer Stew|food|Keep", rows["Stew"]);
        Assert.Equal("Tea|meads|Keep", rows["Tea"]);
        // After the file is deleted it is not written again in the next second, so the export does
        // not repeat while the flag stays on.
        File.Delete(path);
        s.Run("wait 1");
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Columns: old included list, old excluded list, current send and keep lists, then the
    /// expected lists and the moves. With honey outside the old defaults, honey goes to AlwaysSend
    /// and resin to AlwaysKeep after trophies. An empty old list keeps every old default. The last
    /// row shows case is ignored and existing entries are skipped: Wood and Resin are already
    /// present, so only honey and stone are appended.
    /// </summary>
    [Theory]
    [InlineData(null, "resin", "", "", "", "resin", "AlwaysKeep += resin")]
    [InlineData(LegacyConfigMigration.OldIncludedDefaults, null, "", "", "", "", "")]
    [InlineData(Berries + ", honey", "resin", "", "", "honey", "trophies, resin", "AlwaysSend += honey|AlwaysKeep += trophies, resin")]
    [InlineData(Berries + ", trophy", null, "", "", "", "", "")]
    [InlineData("", null, "", "", "", LegacyConfigMigration.OldIncludedDefaults, "AlwaysKeep += " + LegacyConfigMigration.OldIncludedDefaults)]
    [InlineData(LegacyConfigMigration.OldIncludedDefaults + ", honey, wood", "Resin, stone", "food, Wood", "resin", "food, Wood, honey", "resin, stone", "AlwaysSend += honey|AlwaysKeep += stone")]
    public void ComputeStoreNearbyFoldsOldListsIntoSendAndKeep(string included, string excluded, string send, string keep, string newSend, string newKeep, string moved)
    {
        var result = LegacyConfigMigration.ComputeStoreNearby(included, excluded, send, keep);
        Assert.Equal(newSend, result.NewSend);
        Assert.Equal(newKeep, result.NewKeep);
        Assert.Equal(moved, string.Join("|", result.Moved));
    }

    /// <summary>
    /// Entries are name:count; a bare name counts as 1, later duplicates replace earlier ones
    /// regardless of case (wood:1 then WOOD:4 gives 4), the $item_ prefix is dropped, and 0 is
    /// allowed for a name but not for *. Bad entries are reported verbatim in input order and
    /// skipped without stopping the parse, so the trailing wood:3 survives.
    /// </summary>
    [Theory]
    [InlineData("", "", "")]
    [InlineData("wood:5, $item_Stone:0, resin, *:2", "*=2 resin=1 stone=0 wood=5", "")]
    [InlineData("wood:1, WOOD:4, *", "*=1 wood=4", "")]
    [InlineData("*:0, wood:-1, wood:x, :3, resin:1:2, stone:, wood:3", "wood=3", "*:0|wood:-1|wood:x|:3|resin:1:2|stone:")]
    public void ParseReservesKeepsValidEntriesAndReportsInvalidOnes(string text, string reserves, string invalid)
    {
        var reported = new List<string>();
        var parsed = StorageRules.ParseReserves(text, reported.Add);
        // Keys are lowered and sorted here so the expected text does not depend on dictionary
        // order or on the case kept in the key.
        Assert.Equal(reserves, string.Join(" ", parsed.Select(p => $"{p.Key.ToLowerInvariant()}={p.Value}").OrderBy(p => p, StringComparer.Ordinal)));
        Assert.Equal(invalid, string.Join("|", reported));
    }

    /// <summary>
    /// Aliases ignore case and expand to prefab lists: chests to four chests, personal to the
    /// private chest, carts to cart and sled. A plain prefab name is accepted, world containers
    /// such as treasure chests, tombstones, wrecks and gifts are reported as forbidden, and an
    /// unknown word as unsupported, each in input order.
    /// </summary>
    [Theory]
    [InlineData("chests", "piece_chest piece_chest_blackmetal piece_chest_grausten piece_chest_wood", "")]
    [InlineData("PERSONAL, carts", "Cart piece_chest_private Sled", "")]
    [InlineData("ships, barrel, wardrobe", "Karve piece_chest_barrel piece_chest_warderobe VikingShip VikingShip_Ashlands", "")]
    [InlineData("pots", "piece_pot1 piece_pot1_cracked piece_pot1_red piece_pot2 piece_pot2_cracked piece_pot2_red piece_pot3 piece_pot3_cracked piece_pot3_red", "")]
    [InlineData("piece_chest_wood, TreasureChest_meadows, rocks, incinerator, Player_tombstone, shipwreck_karve, piece_gift2, Trailership",
        "piece_chest_wood", "TreasureChest_meadows:forbidden|rocks:unsupported|incinerator:forbidden|Player_tombstone:forbidden|shipwreck_karve:forbidden|piece_gift2:forbidden|Trailership:forbidden")]
    public void ContainerTypesExpandAliasesAndRejectForbiddenTypes(string text, string selected, string invalid)
    {
        var reported = new List<string>();
        var parsed = ContainerTypePolicy.Parse(text, (token, forbidden) => reported.Add(token + (forbidden ? ":forbidden" : ":unsupported")));
        Assert.Equal(selected, string.Join(" ", parsed.OrderBy(t => t, StringComparer.OrdinalIgnoreCase)));
        Assert.Equal(invalid, string.Join("|", reported));
    }

    /// <summary>
    /// Finite values are clamped into 1 to 128 and written back to the config (500 becomes 128, 0.2
    /// becomes 1); NaN and infinities fall back to 64 and log the warning.
    /// </summary>
    [Theory]
    [InlineData("30", 30f, false)]
    [InlineData("500", 128f, false)]
    [InlineData("0.2", 1f, false)]
    [InlineData("-5", 1f, false)]
    [InlineData("NaN", 64f, true)]
    [InlineData("Infinity", 64f, true)]
    [InlineData("-Infinity", 64f, true)]
    public void DistancesAreClampedToOneTo128(string saved, float expected, bool warned)
    {
        using var s = new Scenario($"[02 - Craft from Storage]\nDistance = {saved}\n");
        Assert.Equal(expected, Plugin.Settings.CraftingDistance);
        Assert.Equal(expected, s.Host.Plugin.Config["02 - Craft from Storage", "Distance"].BoxedValue);
        Assert.Equal(warned, s.Output.Contains("Craft from Storage Distance must be a finite number from 1 to 128. Using 64 meters."));
    }

    /// <summary>
    /// Null gives the default label; tabs and newlines are removed, spaces trimmed, and the text
    /// cut to 32 characters then trimmed again, so the spaces after abc vanish. The last row has 31
    /// characters and a two-unit emoji, and the whole emoji is dropped rather than split.
    /// </summary>
    [Theory]
    [InlineData(null, "Store Nearby")]
    [InlineData("  Stash  ", "Stash")]
    [InlineData("   ", "")]
    [InlineData("St\tash\n", "Stash")]
    [InlineData("A very long label that is longer than thirty-two", "A very long label that is longer")]
    [InlineData("abc                              def", "abc")]
    [InlineData("0123456789012345678901234567890\U0001F4E6", "0123456789012345678901234567890")]
    public void LabelIsTrimmedCleanedAndCutTo32Characters(string setting, string label)
        => Assert.Equal(label, DepositLabel.Normalize(setting));

    /// <summary>
    /// The desired width is clamped between the square minimum and the panel: 0 becomes 45, 900
    /// becomes 590. It fails with width 0 when the panel is narrower than the minimum or not
    /// finite, the minimum is 0, or the desired width is NaN.
    /// </summary>
    [Theory]
    [InlineData(45f, 590f, 88f, true, 88f)]
    [InlineData(45f, 590f, 0f, true, 45f)]
    [InlineData(45f, 590f, 900f, true, 590f)]
    [InlineData(45f, 30f, 88f, false, 0f)]
    [InlineData(45f, float.NaN, 88f, false, 0f)]
    [InlineData(45f, float.PositiveInfinity, 88f, false, 0f)]
    [InlineData(0f, 590f, 88f, false, 0f)]
    [InlineData(45f, 590f, float.NaN, false, 0f)]
    public void ButtonWidthFitsBetweenSquareAndPanel(float minimum, float panel, float desired, bool fits, float width)
    {
        Assert.Equal(fits, DepositLabel.TryFitWidth(minimum, panel, desired, out var fitted));
        Assert.Equal(width, fitted);
    }

    /// <summary>
    /// With auto-sizing on, the largest auto size is used if it is positive and finite; otherwise
    /// the current size stays.
    /// </summary>
    [Theory]
    [InlineData(true, 16f, 24f, 24f)]
    [InlineData(false, 16f, 24f, 16f)]
    [InlineData(true, 16f, 0f, 16f)]
    [InlineData(true, 16f, float.PositiveInfinity, 16f)]
    public void FixedFontSizeKeepsTheLargestAutoSize(bool autoSizing, float size, float max, float expected)
        => Assert.Equal(expected, DepositLabel.FixedFontSize(autoSizing, size, max));
}
