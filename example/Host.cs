// The host's part: what BepInEx and the game do around the plug-in (stand-in host, not the real programs).
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LocalCraftFromStoragePrime.Example;

public sealed class Host : IDisposable
{
    public GameObject Manager { get; private set; }
    public Plugin Plugin { get; private set; }
    public GameObject Prefabs { get; private set; }
    public GameObject World { get; private set; }

    public Host(string bepInExRoot = null)
    {
        EngineLoop.Reset();
        Paths.SetRoot(bepInExRoot ?? Path.Combine(Environment.CurrentDirectory, "BepInEx"));
    }

    public static string ConfigFilePath => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

    // BepInEx's part: the manager object gets the plug-in component; its Awake runs at once.
    public void Load()
    {
        Manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(Manager);
        Plugin = Manager.AddComponent<Plugin>();
    }

    // The game's part: the world's singletons, created after the plug-in has loaded, as in the game.
    public void StartWorld()
    {
        Prefabs = new GameObject("_prefabs");
        Prefabs.SetActive(false);
        World = new GameObject("_GameMain");
        World.AddComponent<ZNet>();
        World.AddComponent<ZNetScene>();
        World.AddComponent<ZoneSystem>();
        World.AddComponent<ObjectDB>();
        World.AddComponent<Game>();
        var hud = new GameObject("Hud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Hud>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
    }

    public void Frames(float seconds) => EngineLoop.Run(seconds);

    public void Dispose()
    {
        if (Manager != null) Object.Destroy(Manager);
        EngineLoop.Reset();
    }
}
