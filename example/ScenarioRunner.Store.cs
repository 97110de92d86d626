// Store Nearby commands: the player's clicks on the inventory's Store Nearby button, equipping and dragging items.
using System;
using System.Linq;
using UnityEngine.UI;

namespace LocalCraftFromStoragePrime.Example;

public sealed partial class ScenarioRunner
{
    partial void RegisterStore()
    {
        Commands["store"] = _ => Store();
        Commands["equip"] = args => { Console.WriteLine($"> equip {Arg(args, 0, "ITEM")}"); Player.EquipItem(PlayerItem(args[0])); };
        Commands["drag"] = args => { Console.WriteLine($"> drag {Arg(args, 0, "ITEM")}"); InventoryGui.instance.m_dragItem = PlayerItem(args[0]); };
    }

    public Button StoreButton => InventoryGui.instance.m_player.Find("LCFSP_StoreNearbyButton")?.GetComponent<Button>();

    ItemDrop.ItemData PlayerItem(string name) =>
        Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ScenarioException($"the player carries no '{name}'");

    // store: open the inventory (the button checks for containers in range once a second), click Store Nearby, frames until done.
    void Store()
    {
        Console.WriteLine("> store");
        var gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible()) gui.Show(null);
        Host.Frames(1.2f);
        var button = StoreButton;
        if (button == null || !button.gameObject.activeInHierarchy) Console.WriteLine("  button: hidden");
        else if (!button.interactable) Console.WriteLine("  button: disabled");
        else
        {
            Console.WriteLine($"  button: \"{button.GetComponentInChildren<TMPro.TMP_Text>(true)?.text}\"");
            button.OnPointerClick(null);
            for (float t = 0; t < ActionSeconds && ContainerAccessService.Busy; t += 0.1f) Host.Frames(0.1f);
        }
        PrintState();
        if (!ContainerAccessService.Busy && !gui.IsContainerOpen()) gui.Hide();
    }
}
