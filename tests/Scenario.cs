using System;
using System.IO;
using LocalCraftFromStoragePrime.Example;

namespace LocalCraftFromStoragePrime.Tests;

// Loads the plug-in in the stand-in host exactly as the example does, in a fresh BepInEx folder,
// with the console captured.
public sealed class Scenario : IDisposable
{
    readonly TextWriter _console = Console.Out;
    readonly StringWriter _log = new();
    /// <summary>
    /// A unique temp folder per scenario keeps config files from leaking between tests.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "lcfsp-" + Guid.NewGuid().ToString("N"));
    public Host Host { get; }
    public ScenarioRunner Runner { get; }

    public Scenario(string existingConfig = null)
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // Redirected before the host is built, so messages written during load land in Output.
        Console.SetOut(_log);
        Host = new Host(Root);
        // Written before Load so the plug-in reads it at start, which the migration tests rely on.
        if (existingConfig != null) File.WriteAllText(Host.ConfigFilePath, existingConfig);
        Host.Load();
        Host.StartWorld();
        Runner = new ScenarioRunner(Host);
    }

    public Scenario Run(string text)
    {
        Runner.RunText(text);
        return this;
    }

    public string Output => _log.ToString();

    // Selects the recipe, presses Craft and runs frames until its storage work asks another peer for a chest.
    public void PressCraftUntilAPeerIsAsked(string recipe)
    {
        var gui = InventoryGui.instance;
        gui.Show(null);
        gui.SetSelectedRecipe(Runner.Recipes[recipe]);
        gui.OnCraftPressed();
        // Runs at most 100 frames of 0.02 s, two simulated seconds, and stops early once a request
        // is pending.
        for (int i = 0; i < 100 && ZNet.PendingCount == 0; i++) Host.Frames(0.02f);
    }

    public void Dispose()
    {
        // The console is restored and the folder removed even if disposing the host throws. A
        // folder still in use is left behind rather than failing the test.
        try { Host.Dispose(); }
        finally
        {
            Console.SetOut(_console);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
