// Build commands: place the hammer's piece and show the build menu, as the player's input reaches the game.
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LocalCraftFromStoragePrime.Example;

public sealed partial class ScenarioRunner
{
    partial void RegisterBuild()
    {
        Commands["build"] = Build;
        Commands["buildmenu"] = BuildMenu;
    }

    // build PIECE X Z: close the inventory (the place input does not reach the player while it is shown),
    // select the piece in the hammer, ghost at X Z, the place input, frames until done
    void Build(string[] args)
    {
        Console.WriteLine("> build " + string.Join(" ", args));
        InventoryGui.instance.Hide();
        var piece = SelectPiece(Arg(args, 0, "PIECE"));
        Player.m_placementGhost.transform.position = Position(args, 1);
        Player.m_placeInput = true;
        Host.Frames(ActionSeconds);
        PrintState();
        PrintPlaced(piece);
    }

    // buildmenu [PIECE]: open the build menu, print its icon colours and the selected piece's requirement rows, close it
    void BuildMenu(string[] args)
    {
        Console.WriteLine("> buildmenu " + string.Join(" ", args));
        if (args.Length > 0) SelectPiece(args[0]); else EquipHammer();
        Hud.instance.TogglePieceSelection();
        Host.Frames(EngineLoop.StepSeconds);
        foreach (var button in Hud.instance.m_buildUi.m_pieceButtons.Where(b => b.Piece != null))
            Console.WriteLine($"  icon {button.Piece.name}: {ColorName(button.m_icon.color)}");
        Hud.instance.TogglePieceSelection();
        var selected = Player.GetSelectedPiece();
        if (selected == null) return;
        Hud.instance.SetupPieceInfo(selected);
        foreach (var row in Hud.instance.m_requirementItems)
        {
            var amount = row.transform.Find("res_amount").GetComponent<TMPro.TMP_Text>();
            if (amount.text.Length == 0) continue;
            var name = row.transform.Find("res_name").GetComponent<TMPro.TMP_Text>().text;
            var icon = row.transform.Find("res_icon").GetComponent<UnityEngine.UI.Image>();
            Console.WriteLine($"  requirement {name} {amount.text}: amount {ColorName(amount.color)}, icon {ColorName(icon.color)}");
        }
    }

    // Equips the hammer (the first tool carrying the runner's piece table), selects the piece and runs a frame for its ghost.
    public Piece SelectPiece(string name)
    {
        var piece = PiecePrefabs.TryGetValue(name, out var found) ? found : throw new ScenarioException($"unknown piece '{name}'");
        EquipHammer();
        Hammer.SetSelected(piece);
        Host.Frames(EngineLoop.StepSeconds);
        return piece;
    }

    void EquipHammer()
    {
        if (Player == null) throw new ScenarioException("no player");
        if (Player.GetBuildTool() == Hammer) return;
        var hammer = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces == Hammer)
            ?? throw new ScenarioException("the player carries no hammer (an item of type=Tool)");
        Player.EquipItem(hammer);
    }

    // Placed copies of the piece in the world (the ghost has no ZDO and the prefab is inactive).
    public Piece[] Placed(Piece piece) => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
        .Where(p => p.gameObject.name == piece.gameObject.name && p != piece && p.GetComponent<ZNetView>()?.IsValid() == true).ToArray();

    void PrintPlaced(Piece piece)
    {
        var placed = Placed(piece);
        Console.WriteLine($"  placed {piece.name}: {placed.Length}" + string.Concat(placed.Select(p =>
            $" at ({p.transform.position.x:0.##}, {p.transform.position.z:0.##})")));
        Console.WriteLine("  requirements: " + string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
    }

    static string ColorName(Color c) => c == Color.white ? "white" : c == Color.red ? "red" : c.ToString();
}
