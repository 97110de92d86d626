// Craft commands: press Craft at a station, show and hover a recipe's requirement rows, open a chest by hand.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace LocalCraftFromStoragePrime.Example;

public sealed partial class ScenarioRunner
{
    partial void RegisterCraft()
    {
        Commands["craft"] = Craft;
        Commands["requirements"] = ShowRequirements;
        Commands["hover"] = HoverRequirement;
        Commands["open"] = OpenContainer;
    }

    Recipe RecipeNamed(string name) =>
        Recipes.TryGetValue(name, out var recipe) ? recipe : throw new ScenarioException($"unknown recipe '{name}'");

    InventoryGui SelectRecipe(string name, int amount = 1)
    {
        var gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible()) gui.Show(null);
        gui.m_multiCrafting = amount > 1;
        gui.m_multiCraftAmount = amount;
        gui.SetSelectedRecipe(RecipeNamed(name));
        return gui;
    }

    // craft RECIPE [AMOUNT] [cancel]: select the recipe, press Craft (with cancel, press Cancel as soon as the craft
    // waits on storage), run frames until the craft and its storage work are done
    void Craft(string[] args)
    {
        var name = Arg(args, 0, "RECIPE");
        bool cancel = args.Length > 1 && args[^1].Equals("cancel", StringComparison.OrdinalIgnoreCase);
        int amount = args.Length > (cancel ? 2 : 1) ? (int)ParseFloat(args[1]) : 1;
        Console.WriteLine($"> craft {name}{(amount > 1 ? " " + amount : "")}{(cancel ? " cancel" : "")}");
        var gui = SelectRecipe(name, amount);
        gui.OnCraftPressed();
        for (float t = 0; cancel && t < 10f && gui.m_craftTimer >= 0f && !ContainerAccessService.Busy; t += EngineLoop.StepSeconds)
            Host.Frames(EngineLoop.StepSeconds);
        if (cancel && ContainerAccessService.Busy)
        {
            Console.WriteLine("  Cancel pressed while the craft waits on storage");
            gui.OnCraftCancelPressed();
        }
        for (float t = 0; t < 10f && (gui.m_craftTimer >= 0f || ContainerAccessService.Busy); t += 0.1f) Host.Frames(0.1f);
        Host.Frames(0.1f);
        PrintState();
    }

    // requirements RECIPE: each requirement row's item, amount and colour (watched for a moment: a short row flashes red)
    void ShowRequirements(string[] args)
    {
        var name = Arg(args, 0, "RECIPE");
        Console.WriteLine($"> requirements {name}");
        var gui = SelectRecipe(name);
        var rows = gui.m_recipeRequirementList.Where(r => r.transform.Find("res_icon").GetComponent<UnityEngine.UI.Image>().enabled).ToList();
        var colours = rows.Select(_ => new HashSet<string>()).ToList();
        for (int frame = 0; frame < 20; frame++)
        {
            Host.Frames(0.02f);
            for (int i = 0; i < rows.Count; i++) colours[i].Add(ColourName(Amount(rows[i]).color));
        }
        for (int i = 0; i < rows.Count; i++)
            Console.WriteLine($"  row {i}: {rows[i].transform.Find("res_name").GetComponent<TMP_Text>().text} {Amount(rows[i]).text} " +
                (colours[i].Contains("red") ? "red (missing)" : string.Join("/", colours[i])));
    }

    static TMP_Text Amount(GameObject row) => row.transform.Find("res_amount").GetComponent<TMP_Text>();
    static string ColourName(Color c) => c == Color.red ? "red" : c == Color.white ? "white" : c.ToString();

    // hover RECIPE ITEM: point at the recipe's requirement row of ITEM and print the tooltip
    void HoverRequirement(string[] args)
    {
        var name = Arg(args, 0, "RECIPE");
        var item = Arg(args, 1, "ITEM");
        Console.WriteLine($"> hover {name} {item}");
        var gui = SelectRecipe(name);
        Host.Frames(0.1f);
        var recipe = RecipeNamed(name);
        int index = Array.FindIndex(recipe.m_resources, r => r.m_resItem != null && r.m_resItem.gameObject == ItemPrefab(item));
        if (index < 0) throw new ScenarioException($"recipe '{name}' does not need {item}");
        var row = gui.m_recipeRequirementList[index];
        var tooltip = row.GetComponent<UITooltip>();
        tooltip.OnHoverStart(row);
        Host.Frames(0.1f);
        Console.WriteLine($"  tooltip: {(UITooltip.ShownText ?? "(hidden)").Replace("\n", " | ")}");
        tooltip.OnPointerExit(null);
    }

    // open CHEST: the player opens the chest by hand (the game's interact), frames, then what the inventory window shows
    void OpenContainer(string[] args)
    {
        var name = Arg(args, 0, "CHEST");
        Console.WriteLine($"> open {name}");
        var chest = Containers.TryGetValue(name, out var found) && found != null ? found : throw new ScenarioException($"container '{name}' is not loaded");
        chest.Interact(Player, false, false);
        Host.Frames(0.5f);
        var open = InventoryGui.instance.m_currentContainer;
        Console.WriteLine($"  open container: {(open == null ? "none" : Containers.FirstOrDefault(p => p.Value == open).Key ?? open.name)}");
        PrintState();
    }
}
