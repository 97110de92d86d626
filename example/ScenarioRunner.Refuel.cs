// Refuel commands: fires, smelters and cooking stations placed in the world, and the player's interactions with them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LocalCraftFromStoragePrime.Example;

public sealed partial class ScenarioRunner
{
    /// <summary>
    /// Stations by the NAME given when placed, matched without regard to case; placing a second
    /// station under the same name replaces the entry that interact uses.
    /// </summary>
    public readonly Dictionary<string, MonoBehaviour> Stations = new(StringComparer.OrdinalIgnoreCase);

    partial void RegisterRefuel()
    {
        // Each builder adds one station component to the inactive prefab and reads its options;
        // fuel names an item prefab, Wood by default, and max caps the fuel at 10 unless given.
        Commands["fireplace"] = args => PlaceStation(args, (prefab, o) =>
        {
            var fire = prefab.AddComponent<Fireplace>();
            fire.m_fuelItem = ItemPrefab(Get(o, "fuel", "Wood")).GetComponent<ItemDrop>();
            fire.m_maxFuel = ParseFloat(Get(o, "max", "10"));
        });
        Commands["smelter"] = args => PlaceStation(args, (prefab, o) =>
        {
            var smelter = prefab.AddComponent<Smelter>();
            // The switches are children of the prefab, so Instantiate copies them with the
            // station; interact presses them rather than the smelter itself.
            smelter.m_addWoodSwitch = Child<Switch>(prefab, "add_fuel");
            smelter.m_addOreSwitch = Child<Switch>(prefab, "add_ore");
            smelter.m_fuelItem = ItemPrefab(Get(o, "fuel", "Coal")).GetComponent<ItemDrop>();
            smelter.m_maxFuel = (int)ParseFloat(Get(o, "maxfuel", "20"));
            smelter.m_maxOre = (int)ParseFloat(Get(o, "maxore", "10"));
            // conv=A:B,C:D gives two conversions, A into B and C into D; with no conv the list is
            // empty.
            smelter.m_conversion = Get(o, "conv", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split(':'))
                .Select(p => new Smelter.ItemConversion { m_from = ItemPrefab(p[0]).GetComponent<ItemDrop>(), m_to = ItemPrefab(p[1]).GetComponent<ItemDrop>() }).ToList();
        });
        Commands["cookingstation"] = args => PlaceStation(args, (prefab, o) =>
        {
            var station = prefab.AddComponent<CookingStation>();
            station.m_addFuelSwitch = Child<Switch>(prefab, "add_fuel");
            station.m_fuelItem = ItemPrefab(Get(o, "fuel", "Wood")).GetComponent<ItemDrop>();
            station.m_maxFuel = (int)ParseFloat(Get(o, "max", "10"));
        });
        Commands["interact"] = Interact;
    }

    // fireplace|smelter|cookingstation NAME X Z [fuel=ITEM] [start=0] [max=10 | maxfuel=20 maxore=10 conv=FROM:TO,...]
    // The prefab is built inactive (under the prefab root), then placed: its ZNetView gets a ZDO owned by the local peer.
    void PlaceStation(string[] args, Action<GameObject, Dictionary<string, string>> build)
    {
        var name = Arg(args, 0, "NAME");
        var options = Options(args);
        var prefab = NewPrefab(name);
        prefab.AddComponent<ZNetView>();
        build(prefab, options);
        var placed = Object.Instantiate(prefab, Position(args, 1), Quaternion.identity);
        // Only the placed copy has a ZDO, so the starting fuel is set after Instantiate; start=2.5
        // stores 2.5, and no start stores 0.
        placed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, ParseFloat(Get(options, "start", "0")));
        // Each builder adds one of these three types, so First finds it among the copy's
        // behaviours, skipping the ZNetView.
        Stations[name] = placed.GetComponents<MonoBehaviour>().First(c => c is Fireplace or Smelter or CookingStation);
    }

    /// <summary>
    /// Passing false keeps the child's local position, so it sits at the parent's origin.
    /// </summary>
    static T Child<T>(GameObject parent, string name) where T : Component
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child.AddComponent<T>();
    }

    // interact NAME [fuel|ore] [held=N]: one press of the use key on the fire or the station's switch; held=N keeps it held for N uses.
    void Interact(string[] args)
    {
        var name = Arg(args, 0, "NAME");
        var station = Stations.TryGetValue(name, out var found) ? found : throw new ScenarioException($"unknown station '{name}'");
        // The second argument picks the switch unless it is an option: "interact s1 ore held=3"
        // uses the ore switch three times, "interact s1 held=3" the fuel one.
        var which = args.Length > 1 && !args[1].Contains('=') ? args[1].ToLowerInvariant() : "fuel";
        // held is parsed as a number and truncated, so held=2.7 gives two uses and held=0 none,
        // though frames still run and the state is printed.
        int uses = (int)ParseFloat(Get(Options(args), "held", "1"));
        if (Player == null) throw new ScenarioException("no player");
        Console.WriteLine("> interact " + string.Join(" ", args));
        // Only a smelter has two switches; for a fire or a cooking station the fuel/ore word
        // changes nothing.
        Func<bool, bool> use = station switch
        {
            Fireplace fire => hold => fire.Interact(Player, hold, false),
            Smelter smelter when which == "ore" => hold => smelter.m_addOreSwitch.Interact(Player, hold, false),
            Smelter smelter => hold => smelter.m_addWoodSwitch.Interact(Player, hold, false),
            CookingStation cooking => hold => cooking.m_addFuelSwitch.Interact(Player, hold, false),
            _ => throw new ScenarioException($"'{name}' is not a station")
        };
        // The first use is a press and each later one a hold 0.25 seconds after the last: held=3
        // presses at 0, then holds at 0.25 and 0.5 seconds.
        for (int i = 0; i < uses; i++)
        {
            if (i > 0) Host.Frames(0.25f);
            use(i > 0);
        }
        Host.Frames(ActionSeconds);
        PrintState();
        Console.WriteLine($"  {name}: {DescribeStation(station)}");
    }

    /// <summary>
    /// The smelter line adds the queued ores in queue order, read by index from 0 up to the queue
    /// size.
    /// </summary>
    public static string DescribeStation(MonoBehaviour station) => station switch
    {
        Fireplace f => $"fuel {Number(f.GetFuel())}/{Number(f.m_maxFuel)}",
        Smelter s => $"fuel {Number(s.GetFuel())}/{s.m_maxFuel}, queue {s.GetQueueSize()}/{s.m_maxOre}"
            + (s.GetQueueSize() > 0 ? " [" + string.Join(", ", Enumerable.Range(0, s.GetQueueSize()).Select(s.GetQueuedOre)) + "]" : ""),
        CookingStation c => $"fuel {Number(c.GetFuel())}/{c.m_maxFuel}",
        _ => ""
    };

    /// <summary>
    /// Invariant culture and at most two decimals: 10 prints as 10, 2.5 as 2.5, 1.257 as 1.26.
    /// </summary>
    static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
