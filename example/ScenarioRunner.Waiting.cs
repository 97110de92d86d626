// Store Nearby's waiting state: a pending container loaded later, console commands typed, the button's state shown,
// and leaving the world, which resets it.
using System;
using System.Threading;

namespace LocalCraftFromStoragePrime.Example;

public sealed partial class ScenarioRunner
{
    sealed class ConsoleEcho : Terminal
    {
        public override void AddString(string text) => Console.WriteLine($"  console: {text}");
    }

    partial void RegisterWaiting()
    {
        // load NAME: the world creates the object of a container declared `pending`
        Commands["load"] = args =>
        {
            var name = Arg(args, 0, "NAME");
            Console.WriteLine($"> load {name}");
            LoadContainer(name);
            Host.Frames(0.1f);
            PrintState();
        };
        // console TEXT...: a line typed into the game's console
        Commands["console"] = args =>
        {
            var text = string.Join(" ", args);
            Console.WriteLine($"> console {text}");
            if (!Terminal.TryRunCommand(text, new ConsoleEcho())) Console.WriteLine("  console: unknown command");
            Host.Frames(0.1f);
            if (InventoryGui.IsVisible()) PrintButton();
        };
        // leave [nosave]: the player leaves the world (Game.Shutdown, which shuts ZNet down; nosave: ZNet.ShutdownWithoutSave);
        // prints the state and the preview setting. The world is gone: the last command of a scenario.
        Commands["leave"] = args =>
        {
            bool nosave = args.Length > 0 && args[0].Equals("nosave", StringComparison.OrdinalIgnoreCase);
            Console.WriteLine($"> leave{(nosave ? " nosave" : "")}");
            if (nosave) ZNet.instance.ShutdownWithoutSave();
            else Game.instance.Shutdown();
            PrintState();
            Console.WriteLine($"  StorageLoadingPreview: {Plugin.StorageLoadingPreview.Value}");
        };
        // button: open the inventory (if closed), look at Store Nearby for a moment, print its state
        Commands["button"] = _ =>
        {
            Console.WriteLine("> button");
            LookAtButton();
            PrintButton();
        };
    }

    // The plug-in samples readiness once a second of real time (a Stopwatch), so these frames are paced
    // at real time for a little over a second, as the game's would be.
    public void LookAtButton()
    {
        if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
        var until = DateTime.UtcNow.AddSeconds(1.1);
        while (DateTime.UtcNow < until) { Thread.Sleep(50); Host.Frames(0.05f); }
    }

    // "interactable" and "waiting" of the Store Nearby button, as the player sees them.
    public (bool Interactable, bool Waiting) ButtonState()
    {
        var button = StoreButton;
        var waiting = button?.transform.Find("LCFSP_StorageWaitingText");
        return (button != null && button.gameObject.activeInHierarchy && button.interactable,
            waiting != null && waiting.gameObject.activeInHierarchy);
    }

    void PrintButton()
    {
        var button = StoreButton;
        if (button == null || !button.gameObject.activeInHierarchy) { Console.WriteLine("  Store Nearby button: not shown"); return; }
        var (interactable, waiting) = ButtonState();
        var text = button.transform.Find("LCFSP_StorageWaitingText")?.GetComponent<TMPro.TMP_Text>()?.text ?? "";
        Console.WriteLine($"  Store Nearby button: {(interactable ? "interactable" : "disabled")}, waiting text "
            + (waiting ? $"shown: \"{text.Replace("\n", "\\n")}\"" : "hidden"));
    }
}
