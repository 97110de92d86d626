/*
 * Checks that using a fireplace, smelter or cooking station with nothing suitable carried pulls
 * one unit from a chest near the station, while carried items go through the station's own path.
 * Each test runs a world script, then reads what the station received from its ZDO-backed getters
 * and what is left in the chests and the player's inventory. Message lines in the output show
 * which branch answered.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LocalCraftFromStoragePrime.Tests;

public class RefuelTests
{
    const string Items = "item Wood\nitem Coal\nitem CopperOre\nitem Copper\nitem Barley\nitem BarleyFlour\nitem Stone\n";
    /// <summary>
    /// The trailing space lets a test append one more key, such as maxfuel=1 or maxore=1.
    /// </summary>
    const string Smelter = "smelter st 0 0 fuel=Coal conv=CopperOre:Copper ";

    static int Stock(Scenario s, string chest) => s.Runner.Containers[chest].GetInventory().GetAllItems().Sum(i => i.m_stack);

    /// <summary>
    /// A smelter counts fuel plus queued ore, so one unit through either switch reads as 1.
    /// </summary>
    static float Received(Scenario s) => s.Runner.Stations["st"] switch
    {
        Fireplace f => f.GetFuel(),
        global::Smelter m => m.GetFuel() + m.GetQueueSize(),
        CookingStation c => c.GetFuel(),
        _ => -1f
    };

    /// <summary>
    /// Counts literal occurrences, because the part is escaped before it is used as a pattern.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void FireWithNoFuelCarriedTakesOneUnitFromTheNearestChestHoldingIt()
    {
        using var s = new Scenario();
        // The nearest chest holds only stone, so the wood comes from the one at 3 and the one at 8
        // is left alone.
        s.Run(Items + "fireplace st 0 0 fuel=Wood\ncontainer stones 1 0 : Stone:5\ncontainer near 3 0 : Wood:5\ncontainer far 8 0 : Wood:5\nplayer 0 1 : Stone:1\ninteract st");
        Assert.Equal(1f, Received(s));
        Assert.Equal(4, s.Runner.Containers["near"].GetInventory().CountItems("$item_wood"));
        Assert.Equal(5, Stock(s, "far"));
        Assert.Equal(5, Stock(s, "stones"));
        Assert.Contains("message: Adding Wood to the fire", s.Output);
    }

    // Only the switch's own route setting is on; turning it off stops the supply.
    [Theory]
    [InlineData("Wood:Coal", "ore", "Smelter-class Fuel")]
    [InlineData("CopperOre:Copper", "ore", "Smelter-class Ore")]
    [InlineData("Barley:BarleyFlour", "ore", "Smelter-class Non-Ore")]
    [InlineData("CopperOre:Copper", "fuel", "Smelter-class Fuel")]
    public void EachSmelterRouteFollowsItsOwnSetting(string conversion, string sw, string setting)
    {
        using var s = new Scenario();
        const string section = "config \"04 - Refuel from Storage\" ";
        // All three route settings are turned off first, then only the named one is turned on. The
        // chest starts with 20 items, so one unit taken leaves 19.
        s.Run(Items + $"smelter st 0 0 fuel=Coal conv={conversion}\ncontainer chest 2 0 : Wood:5 Coal:5 CopperOre:5 Barley:5\nplayer 0 1\n"
            + $"{section}\"Smelter-class Fuel\" false\n{section}\"Smelter-class Ore\" false\n{section}\"Smelter-class Non-Ore\" false\n"
            + $"{section}\"{setting}\" true\ninteract st {sw}");
        Assert.Equal(1f, Received(s));
        Assert.Equal(19, Stock(s, "chest"));
        // With the route off, a second use changes neither the station nor the chest.
        s.Run($"{section}\"{setting}\" false\ninteract st {sw}");
        Assert.Equal(1f, Received(s));
        Assert.Equal(19, Stock(s, "chest"));
    }

    // The chest is near the player but out of Refuel Distance from the station.
    [Fact]
    public void StationOutOfReachGetsNothingAndTheMissingMessageShowsOncePerHeldInteraction()
    {
        using var s = new Scenario();
        // The chest is 4 units from the player but 8 from the station, beyond the distance of 5.
        s.Run(Items + "config \"04 - Refuel from Storage\" Distance 5\nfireplace st 0 0 fuel=Wood\ncontainer chest 8 0 : Wood:5\nplayer 4 0\ninteract st held=4");
        Assert.Equal(1, Count(s.Output, "message: Out of Wood"));
        s.Run("interact st");
        Assert.Equal(2, Count(s.Output, "message: Out of Wood"));
        Assert.Equal(0f, Received(s));
        Assert.Equal(5, Stock(s, "chest"));
    }

    [Theory]
    [InlineData("fireplace st 0 0 fuel=Wood", "", "Wood")]
    [InlineData(Smelter, "fuel", "Coal")]
    [InlineData(Smelter, "ore", "CopperOre")]
    [InlineData("cookingstation st 0 0 fuel=Wood", "", "Wood")]
    public void CarriedItemGoesTheVanillaWayAndNoChestIsTouched(string station, string sw, string item)
    {
        using var s = new Scenario();
        // The player gives one of the 2 carried units, and the chest keeps all 15.
        s.Run(Items + station + $"\ncontainer chest 2 0 : Wood:5 Coal:5 CopperOre:5\nplayer 0 1 : {item}:2\ninteract st {sw}");
        Assert.Equal(1f, Received(s));
        Assert.Equal(1, s.Runner.Player.GetInventory().CountItems("$item_" + item.ToLowerInvariant()));
        Assert.Equal(15, Stock(s, "chest"));
    }

    // Capacity one: the first use fills the station from the chest, the second finds it full (smelter fuel and cooking fall back to the game's own answer).
    [Theory]
    [InlineData("fireplace st 0 0 fuel=Wood max=1", "", "Can't add more Wood")]
    [InlineData(Smelter + "maxfuel=1", "fuel", "You don't have any Coal")]
    [InlineData(Smelter + "maxore=1", "ore", "It's full")]
    [InlineData("cookingstation st 0 0 fuel=Wood max=1", "", "You don't have any Wood")]
    public void FullStationTakesNothing(string station, string sw, string message)
    {
        using var s = new Scenario();
        // The chest starts with 15 items. The first use takes one (14), and the second use finds
        // the station at capacity.
        s.Run(Items + station + $"\ncontainer chest 2 0 : Wood:5 Coal:5 CopperOre:5\nplayer 0 1\ninteract st {sw}\ninteract st {sw}");
        Assert.Equal(1f, Received(s));
        Assert.Equal(14, Stock(s, "chest"));
        // Only output from the last interact is searched. Smelter.AddFuel checks the inventory
        // before capacity, so with nothing carried the game's path reports the missing item rather
        // than a full station.
        Assert.Contains("message: " + message, s.Output.Substring(s.Output.LastIndexOf("> interact")));
    }
}
