// Stand-in for Valheim's Game, GlobalKeys, ObjectDB, Recipe, DLCMan, Localization and Terminal (not the real game code): the world's item and recipe registry, English text and console commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public enum GlobalKeys { NoBuildCost, NoCraftCost, NoWorkbench }

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public bool m_shuttingDown;

    void Awake() { instance = this; m_playerStats = new Dictionary<PlayerStatType, float>(); }
    void OnDestroy() { if (instance == this) instance = null; }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1)
    {
        m_playerStats.TryGetValue(stat, out var v);
        m_playerStats[stat] = v + amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (ZNet.instance != null) ZNet.instance.Shutdown(save);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // Points each item prefab's data at its prefab (as the game does when it registers items).
    public void UpdateRegisters()
    {
        foreach (var prefab in m_items)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) drop.m_itemData.m_dropPrefab = prefab;
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class DLCMan
{
    public static DLCMan instance = new DLCMan();
    /// <summary>
    /// Returns true for every name in this stub; the game checks whether the named DLC is
    /// installed.
    /// </summary>
    public bool IsDLCInstalled(string name) => true;
}

// English words for the $tokens the plug-in and the stand-ins show; unknown tokens stay as they are.
public class Localization
{
    public static Localization instance = new Localization();
    static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    public Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["msg_added"] = "Added", ["msg_fireadding"] = "Adding $1 to the fire", ["msg_cantaddmore"] = "Can't add more $1",
        ["msg_donthaveany"] = "You don't have any", ["msg_outof"] = "Out of", ["msg_itsfull"] = "It's full",
        ["msg_noprocessableitems"] = "You don't have anything that can be processed", ["msg_wrongitem"] = "Wrong item",
        ["msg_inuse"] = "Someone else is using this", ["msg_cantopen"] = "You can't open this",
        ["msg_crafted"] = "Crafted", ["msg_missingrequirement"] = "Missing requirements", ["msg_invalidplacement"] = "Invalid placement",
        ["msg_broken"] = "Item is broken", ["inventory_full"] = "Inventory is full",
        ["inventory_takeall"] = "Take all", ["inventory_stackall"] = "Place stacks",
        ["item_wood"] = "Wood", ["item_finewood"] = "Fine wood", ["item_stone"] = "Stone", ["item_flint"] = "Flint",
        ["item_resin"] = "Resin", ["item_coal"] = "Coal", ["item_copperore"] = "Copper ore", ["item_tinore"] = "Tin ore",
        ["item_ironscrap"] = "Scrap iron", ["item_copper"] = "Copper", ["item_tin"] = "Tin", ["item_bronze"] = "Bronze",
        ["item_iron"] = "Iron", ["item_surtlingcore"] = "Surtling core", ["item_greydwarfeye"] = "Greydwarf eye",
        ["item_leatherscraps"] = "Leather scraps", ["item_deerhide"] = "Deer hide", ["item_raspberries"] = "Raspberries",
        ["item_blueberries"] = "Blueberries", ["item_hammer"] = "Hammer", ["item_club"] = "Club", ["item_axe_stone"] = "Stone axe",
        ["item_torch"] = "Torch", ["item_arrow_wood"] = "Wood arrow",
        ["piece_workbench"] = "Workbench", ["piece_forge"] = "Forge", ["piece_stonecutter"] = "Stonecutter",
        ["piece_chest_wood"] = "Chest", ["piece_chest"] = "Reinforced chest", ["piece_portal"] = "Portal",
        ["piece_firepit"] = "Campfire", ["piece_smelter"] = "Smelter", ["piece_charcoalkiln"] = "Charcoal kiln",
        ["piece_cookingstation"] = "Cooking station",
    };

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var w) ? w : m.Value);

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; words != null && i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}

// The console: ConsoleCommand registers a command by name; TryRunCommand runs typed text.
public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Writes to the process console in this stub; the game's Terminal adds the line to its
    /// on-screen output.
    /// </summary>
    public virtual void AddString(string text) => Console.WriteLine(text);

    public static bool TryRunCommand(string text, Terminal context)
    {
        var args = new ConsoleEventArgs(text, context);
        // None of the IsCheat, OnlyServer or other flags are checked here, so any registered
        // command runs; the game's Terminal refuses cheat commands unless cheats are enabled.
        if (args.Length == 0 || !commands.TryGetValue(args[0], out var command)) return false;
        command.RunAction(args);
        return true;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild;
        readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command; Description = description; this.action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Context = context;
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
}
