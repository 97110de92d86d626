// Plays a scenario file: world commands declare the world, action commands play the player's input
// through the game methods it reaches, then frames run and the state is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LocalCraftFromStoragePrime.Example;

public sealed class ScenarioException : Exception
{
    public ScenarioException(string message) : base(message) { }
}

public sealed partial class ScenarioRunner
{
    /// <summary>
    /// Number of seconds of frames the build command runs after the place input. The store command
    /// also uses it as the upper bound on how long it waits for storage work to finish.
    /// </summary>
    public const float ActionSeconds = 2f;
    public Host Host { get; }
    /// <summary>
    /// Stays null until a player command runs, and a second player command replaces it. Until then
    /// EquipHammer throws "no player" and PrintState leaves out the player line.
    /// </summary>
    public Player Player { get; private set; }
    /// <summary>
    /// RunLine looks commands up by their first word, ignoring case. The world commands are
    /// registered in the constructor and the rest by the partial Register methods. Registering the
    /// same word again replaces the earlier handler.
    /// </summary>
    public readonly Dictionary<string, Action<string[]>> Commands = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, GameObject> ItemPrefabs = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, CraftingStation> StationPrefabs = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Recipe> Recipes = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Piece> PiecePrefabs = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, GameObject> ContainerPrefabs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ContainerZdos holds every declared container, but this dictionary holds only those whose
    /// object LoadContainer has created. A pending container is therefore printed as "(not
    /// loaded)". Readers also check the value against null because Unity's equality reports a
    /// destroyed object as null.
    /// </summary>
    public readonly Dictionary<string, Container> Containers = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, ZDO> ContainerZdos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembers each declared container's prefab so that a pending container, loaded later, gets
    /// the size and privacy from its own declaration.
    /// </summary>
    readonly Dictionary<string, GameObject> _containerPrefabOf = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every item declared with type=Tool gets this table as its build pieces, and every piece
    /// command adds to it. EquipHammer finds the hammer by looking for the item that carries this
    /// table.
    /// </summary>
    public readonly PieceTable Hammer;

    public ScenarioRunner(Host host)
    {
        Host = host;
        // NewPrefab parents to Host.Prefabs, so StartWorld must run before the runner is
        // constructed, as Program does.
        Hammer = NewPrefab("_HammerPieces").AddComponent<PieceTable>();
        Hammer.m_skill = Skills.SkillType.Crafting;
        Commands["item"] = DeclareItem;
        Commands["station"] = DeclareStation;
        Commands["recipe"] = DeclareRecipe;
        Commands["piece"] = DeclarePiece;
        Commands["container"] = DeclareContainer;
        Commands["player"] = DeclarePlayer;
        Commands["config"] = SetConfig;
        Commands["wait"] = args => { Wait(ParseFloat(Arg(args, 0, "SECONDS"))); };
        Commands["show"] = _ => PrintState();
        RegisterCraft();
        RegisterBuild();
        RegisterRefuel();
        RegisterStore();
        RegisterWaiting();
    }

    partial void RegisterCraft();
    partial void RegisterBuild();
    partial void RegisterRefuel();
    partial void RegisterStore();
    partial void RegisterWaiting();

    public void RunFile(string path) => RunText(File.ReadAllText(path));

    /// <summary>
    /// Lines are split on '\n', and everything from the first '#' is dropped, so "item Wood # logs"
    /// runs as "item Wood". Blank lines are skipped but still counted, so the numbers in error
    /// messages match the file's own lines.
    /// </summary>
    public void RunText(string text)
    {
        int number = 0;
        foreach (var raw in text.Split('\n'))
        {
            number++;
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            try { RunLine(line); }
            catch (ScenarioException error) { throw new ScenarioException($"line {number}: {error.Message}"); }
        }
    }

    public void RunLine(string line)
    {
        // RunText passes only non-empty trimmed lines, so Split returns at least one word here.
        var words = Split(line);
        if (!Commands.TryGetValue(words[0], out var command)) throw new ScenarioException($"unknown command '{words[0]}'");
        command(words.Skip(1).ToArray());
    }

    // ---- world commands ----

    // item NAME [type=Material] [stack=50] [value=0] [quality=1] [quest] [food=H/S/E] [english="Name"]
    void DeclareItem(string[] args)
    {
        var name = Arg(args, 0, "NAME");
        var options = Options(args);
        var prefab = NewPrefab(name);
        var drop = prefab.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(Get(options, "type", "Material"), true);
        // The (int) cast truncates the parsed number, so "stack=2.9" gives a stack size of 2.
        shared.m_maxStackSize = (int)ParseFloat(Get(options, "stack", "50"));
        shared.m_maxQuality = (int)ParseFloat(Get(options, "quality", "1"));
        shared.m_value = (int)ParseFloat(Get(options, "value", "0"));
        shared.m_questItem = options.ContainsKey("quest");
        if (options.TryGetValue("food", out var food))
        {
            // "food=25/10" sets health to 25 and stamina to 10. ElementAtOrDefault gives 0 for the
            // missing eitr value.
            var values = food.Split('/').Select(ParseFloat).ToArray();
            shared.m_food = values[0];
            shared.m_foodStamina = values.ElementAtOrDefault(1);
            shared.m_foodEitr = values.ElementAtOrDefault(2);
        }
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool) { shared.m_buildPieces = Hammer; shared.m_useDurability = true; }
        drop.m_itemData.m_dropPrefab = prefab;
        Localization.instance.AddWord(shared.m_name, Get(options, "english", name));
        ItemPrefabs[name] = prefab;
        ObjectDB.instance.m_items.Add(prefab);
        ObjectDB.instance.UpdateRegisters();
        ZNetScene.instance.m_prefabs.Add(prefab);
    }

    // station NAME X Z [range=20]: a crafting station placed in the world
    void DeclareStation(string[] args)
    {
        var name = Arg(args, 0, "NAME");
        var station = StationPrefab(name);
        var options = Options(args);
        // The copy is instantiated without a parent, so it is not under the inactive Host.Prefabs
        // and becomes live. range= changes only this placed copy and leaves the shared prefab as
        // it was.
        var placed = Object.Instantiate(station.gameObject, Position(args, 1), Quaternion.identity).GetComponent<CraftingStation>();
        if (options.TryGetValue("range", out var range)) placed.m_rangeBuild = ParseFloat(range);
    }

    CraftingStation StationPrefab(string name)
    {
        // Stations are cached by name, so a recipe or piece can name a station before any station
        // command places it, and all of them share one prefab.
        if (StationPrefabs.TryGetValue(name, out var station)) return station;
        var prefab = NewPrefab(name);
        prefab.AddComponent<ZNetView>();
        station = prefab.AddComponent<CraftingStation>();
        station.m_name = "$piece_" + name.ToLowerInvariant();
        station.m_useDistance = 5f;
        Localization.instance.AddWord(station.m_name, name);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return StationPrefabs[name] = station;
    }

    // recipe NAME ITEM [amount=1] [station=NAME] res=Wood:2,Stone:1
    void DeclareRecipe(string[] args)
    {
        var name = Arg(args, 0, "NAME");
        var options = Options(args);
        var recipe = ScriptableRecipe(name);
        recipe.m_item = ItemPrefab(Arg(args, 1, "ITEM")).GetComponent<ItemDrop>();
        recipe.m_amount = (int)ParseFloat(Get(options, "amount", "1"));
        if (options.TryGetValue("station", out var station)) recipe.m_craftingStation = StationPrefab(station);
        // A missing res= option gives the empty string, which Requirements turns into an empty
        // array: a recipe with nothing required.
        recipe.m_resources = Requirements(Get(options, "res", ""));
        Recipes[name] = recipe;
        ObjectDB.instance.m_recipes.Add(recipe);
    }

    static Recipe ScriptableRecipe(string name) => new Recipe { name = "Recipe_" + name };

    // piece NAME [station=NAME] res=Wood:2: a piece the hammer can place (also a registered prefab)
    void DeclarePiece(string[] args)
    {
        var name = Arg(args, 0, "NAME");
        var options = Options(args);
        var prefab = NewPrefab(name);
        prefab.AddComponent<ZNetView>();
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.ToLowerInvariant();
        Localization.instance.AddWord(piece.m_name, name);
        if (options.TryGetValue("station", out var station)) piece.m_craftingStation = StationPrefab(station);
        piece.m_resources = Requirements(Get(options, "res", ""));
        PiecePrefabs[name] = piece;
        Hammer.m_pieces.Add(piece);
        ZNetScene.instance.m_prefabs.Add(prefab);
    }

    // container NAME X Z [type=piece_chest_wood] [w=5] [h=2] [owner=PEER] [private] [creator=ID] [pending] : Wood:10 ArrowWood:2@4,0
    void DeclareContainer(string[] args)
    {
        // The separator must be a ":" standing alone as a word. "Wood:10" is an item spec, not a
        // separator.
        var (head, contents) = SplitContents(args);
        var name = Arg(head, 0, "NAME");
        var options = Options(head);
        var type = Get(options, "type", "piece_chest_wood");
        var prefab = ContainerPrefab(type, options);
        var position = Position(head, 1);
        // The default creator, 1, matches the player command's default id.
        long creator = ParseLong(Get(options, "creator", "1"));
        // This inventory is only used to build the saved item data. The contents live in the ZDO,
        // and LoadContainer hands that ZDO to the new object.
        var inventory = new Inventory(name, null, prefab.GetComponent<Container>().m_width, prefab.GetComponent<Container>().m_height);
        foreach (var item in contents) Put(inventory, item);
        var zdo = ZDOMan.instance.CreateNewZDO(position, type.GetStableHashCode());
        zdo.Set(ZDOVars.s_creator, creator);
        zdo.Set(ZDOVars.s_items, inventory.Save());
        if (options.TryGetValue("owner", out var owner)) zdo.SetOwner(ParseLong(owner));
        ContainerZdos[name] = zdo;
        _containerPrefabOf[name] = prefab;
        if (!options.ContainsKey("pending")) LoadContainer(name);
    }

    public Container LoadContainer(string name)
    {
        var zdo = ContainerZdos.TryGetValue(name, out var found) ? found : throw new ScenarioException($"unknown container '{name}'");
        // The world creates the object for its known ZDO, from this declaration's prefab (size, privacy).
        var prefab = _containerPrefabOf[name];
        // Unity runs Awake inside Instantiate, so the new ZNetView takes up this ZDO during that
        // call. The finally block clears it even if Instantiate throws, so later instantiations
        // are not bound to it.
        ZNetView.m_initZDO = zdo;
        try
        {
            var go = Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
            // Instantiate names the copy with a "(Clone)" suffix. Resetting the name keeps it
            // equal to the container type.
            go.name = prefab.name;
            return Containers[name] = go.GetComponent<Container>();
        }
        finally { ZNetView.m_initZDO = null; }
    }

    GameObject ContainerPrefab(string type, Dictionary<string, string> options)
    {
        // The cache key includes size and privacy, as in "piece_chest_wood/5x2" or
        // "piece_chest_wood/8x4/private". Different sizes of one type therefore get separate
        // prefabs that share the same name.
        var key = type + "/" + Get(options, "w", "5") + "x" + Get(options, "h", "2") + (options.ContainsKey("private") ? "/private" : "");
        if (ContainerPrefabs.TryGetValue(key, out var prefab)) return prefab;
        prefab = NewPrefab(type);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Piece>().m_name = "$piece_" + type;
        var container = prefab.AddComponent<Container>();
        container.m_name = type;
        container.m_width = (int)ParseFloat(Get(options, "w", "5"));
        container.m_height = (int)ParseFloat(Get(options, "h", "2"));
        container.m_privacy = options.ContainsKey("private") ? Container.PrivacySetting.Private : Container.PrivacySetting.Public;
        // Only the first prefab of each type name is added to ZNetScene, so later size or privacy
        // variants of that type are not registered there.
        if (!ZNetScene.instance.m_prefabs.Any(p => p.name == type)) ZNetScene.instance.m_prefabs.Add(prefab);
        return ContainerPrefabs[key] = prefab;
    }

    // player X Z [id=1] : Wood:3 Hammer
    void DeclarePlayer(string[] args)
    {
        var (head, contents) = SplitContents(args);
        var options = Options(head);
        var go = new GameObject("Player");
        go.transform.position = Position(head, 0);
        go.AddComponent<ZNetView>();
        Player = go.AddComponent<Player>();
        Player.m_playerID = ParseLong(Get(options, "id", "1"));
        // Makes this object the local player that the game's code refers to.
        Player.m_localPlayer = Player;
        // For example, ": Wood:3 Hammer" adds three Wood and one Hammer; both items must already
        // be declared.
        foreach (var item in contents) Put(Player.GetInventory(), item);
    }

    // config SECTION KEY VALUE: a setting changed while the game runs, as a config manager would
    void SetConfig(string[] args)
    {
        var definition = new ConfigDefinition(Arg(args, 0, "SECTION"), Arg(args, 1, "KEY"));
        // The value joins all the remaining words, so "config General Mode Only nearby" sets the
        // value "Only nearby".
        var value = string.Join(" ", args.Skip(2));
        var config = Host.Plugin.Config;
        if (!config.Keys.Contains(definition)) throw new ScenarioException($"unknown setting [{definition.Section}] {definition.Key}");
        // The value is parsed the way the config file's text is. The echo reads it back, so it
        // shows the converted value rather than the typed text.
        config[definition].SetSerializedValue(value);
        Console.WriteLine($"> config [{definition.Section}] {definition.Key} = {config[definition].GetSerializedValue()}");
    }

    public void Wait(float seconds)
    {
        Console.WriteLine($"> wait {seconds.ToString(CultureInfo.InvariantCulture)}");
        Host.Frames(seconds);
        PrintState();
    }

    // ---- printing ----

    public void PrintState()
    {
        // Messages are printed and then cleared, so each one appears in only one state dump.
        foreach (var message in MessageHud.instance.m_shown) Console.WriteLine($"  message: {message}");
        MessageHud.instance.m_shown.Clear();
        if (Player != null) Console.WriteLine($"  player: {Describe(Player.GetInventory())}");
        foreach (var pair in ContainerZdos)
        {
            var container = Containers.TryGetValue(pair.Key, out var c) && c != null ? c : null;
            Console.WriteLine(container != null
                ? $"  {pair.Key}: {Describe(container.GetInventory())}"
                : $"  {pair.Key}: (not loaded)");
        }
    }

    public static string Describe(Inventory inventory)
    {
        // Items are sorted by row and then by column, so (4,0) comes before (0,1). A line might
        // read "Wood x10, ArrowWood x2 q3 (equipped)".
        var items = inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .Select(i => $"{Utils.GetPrefabName(i.m_dropPrefab)} x{i.m_stack}{(i.m_quality > 1 ? " q" + i.m_quality : "")}{(i.m_equipped ? " (equipped)" : "")}").ToList();
        return items.Count == 0 ? "empty" : string.Join(", ", items);
    }

    // ---- helpers ----

    public GameObject NewPrefab(string name)
    {
        // Components on an object under the inactive Host.Prefabs do not start. The prefab itself
        // stays active, so copies instantiated without a parent come out active.
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Host.Prefabs.transform, false);
        return prefab;
    }

    public GameObject ItemPrefab(string name) =>
        ItemPrefabs.TryGetValue(name, out var prefab) ? prefab : throw new ScenarioException($"unknown item '{name}'");

    public ItemDrop.ItemData NewItem(string name, int stack)
    {
        // Clone gives each inventory entry its own item data, so changing the stack does not alter
        // the prefab's data.
        var item = ItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    // NAME[:COUNT][@X,Y]
    void Put(Inventory inventory, string spec)
    {
        // "ArrowWood:2@4,0" gives two ArrowWood at column 4, row 0, and "Wood" gives one Wood. A
        // spec with an @ position skips AddItem's placement and room check: the item is appended
        // directly and the inventory is told it changed.
        var at = spec.Split('@');
        var parts = at[0].Split(':');
        var item = NewItem(parts[0], parts.Length > 1 ? (int)ParseFloat(parts[1]) : 1);
        if (at.Length > 1)
        {
            var xy = at[1].Split(',').Select(v => (int)ParseFloat(v)).ToArray();
            item.m_gridPos = new Vector2i(xy[0], xy[1]);
            inventory.GetAllItems().Add(item);
            inventory.Changed(false, false);
        }
        else if (!inventory.AddItem(item)) throw new ScenarioException($"no room for {spec}");
    }

    /// <summary>
    /// "Wood:2,Stone" becomes Wood ×2 and Stone ×1. An undeclared item name throws a
    /// ScenarioException.
    /// </summary>
    Piece.Requirement[] Requirements(string list) => list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(entry =>
    {
        var parts = entry.Split(':');
        return new Piece.Requirement
        {
            m_resItem = ItemPrefab(parts[0]).GetComponent<ItemDrop>(),
            m_amount = parts.Length > 1 ? (int)ParseFloat(parts[1]) : 1
        };
    }).ToArray();

    static (string[] Head, string[] Contents) SplitContents(string[] args)
    {
        int colon = Array.IndexOf(args, ":");
        return colon < 0 ? (args, Array.Empty<string>()) : (args.Take(colon).ToArray(), args.Skip(colon + 1).ToArray());
    }

    /// <summary>
    /// A word containing '=' counts as an option, not a positional argument. Because positions are
    /// fixed, "station Forge range=5 0 0" fails with "missing X": options must come after the
    /// positional arguments.
    /// </summary>
    public static string Arg(string[] args, int index, string what) =>
        index < args.Length && !args[index].Contains('=') ? args[index] : throw new ScenarioException($"missing {what}");

    /// <summary>
    /// Scenarios give only X and Z; the height is always 0.
    /// </summary>
    public static Vector3 Position(string[] args, int index) =>
        new(ParseFloat(Arg(args, index, "X")), 0f, ParseFloat(Arg(args, index + 1, "Z")));

    /// <summary>
    /// Every word is scanned, positional words included. "key=value" is stored as an option, and a
    /// bare word starting with a letter becomes a flag with an empty value, which TryAdd does not
    /// let override an earlier entry. Numbers such as "2" or "-3", and words beginning with '=',
    /// are ignored.
    /// </summary>
    public static Dictionary<string, string> Options(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var arg in args)
        {
            int eq = arg.IndexOf('=');
            if (eq > 0) options[arg.Substring(0, eq)] = arg.Substring(eq + 1);
            else if (char.IsLetter(arg[0])) options.TryAdd(arg, "");
        }
        return options;
    }

    public static string Get(Dictionary<string, string> options, string key, string fallback) =>
        options.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// The invariant culture makes "2.5" parse with a decimal point on any machine.
    /// NumberStyles.Float also accepts a sign and an exponent.
    /// </summary>
    public static float ParseFloat(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new ScenarioException($"not a number: '{text}'");

    public static long ParseLong(string text) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : throw new ScenarioException($"not a whole number: '{text}'");

    // Words split on blanks; "double quotes" keep blanks.
    public static string[] Split(string line)
    {
        // Quote marks toggle the quoted state and are dropped, so english="Fine Wood" becomes the
        // single word "english=Fine Wood". The any flag keeps "" as an empty word instead of
        // discarding it.
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var ch in line)
        {
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(ch) && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
            else { word.Append(ch); any = true; }
        }
        if (any) words.Add(word.ToString());
        return words.ToArray();
    }
}
