// The host's part: BepInEx loading the plug-in, the game world and the player's input, played from a scenario file.
using System;
using System.IO;

namespace LocalCraftFromStoragePrime.Example;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: dotnet run --project example -- SCENARIO.txt");
            return 2;
        }
        using var host = new Host();
        host.Load();
        host.StartWorld();
        var runner = new ScenarioRunner(host);
        try { runner.RunFile(args[0]); }
        catch (ScenarioException error) { Console.Error.WriteLine(error.Message); return 1; }
        return 0;
    }
}
