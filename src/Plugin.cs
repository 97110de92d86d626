/*
 * BepInEx entry point that wires the storage features into the game. Awake binds and reads
 * configuration, then validates patch contracts and applies Harmony patches plus the container
 * registry; a failed contract check or patch error leaves the plugin logged as disabled with its
 * patches removed. Update drives the per-frame ticks, including compensation retries and container
 * access. A settings change ends active storage access, re-reads settings and clears the caches
 * built from them, and OnDestroy tears everything down.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LocalCraftFromStoragePrime;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("valheim.exe")]
[BepInIncompatibility("")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "TalsaTix.valheim.localcraftfromstorageprime";
    public const string PluginName = "Local Craft From Storage Prime";
    public const string PluginVersion = "1.3.0";

    private HarmonyLib.Harmony _harmony;
    private PluginConfiguration _configuration;

    internal static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Holds defaults until Awake replaces them with the configured values.
    /// </summary>
    internal static RuntimeSettings Settings { get; private set; } = RuntimeSettings.Default;
    /// <summary>
    /// Static copy of the instance configuration so the static accessors below can reach it; before
    /// Awake they return null and DebugEnabled is false.
    /// </summary>
    private static PluginConfiguration _configurationStatic;
    internal static ConfigEntry<bool> DebugLogging => _configurationStatic?.DebugLogging;
    internal static bool DebugEnabled => DebugLogging?.Value == true;
    internal static ConfigEntry<bool> StoragePerfDiagnostics =>
        _configurationStatic?.StoragePerfDiagnostics;
    internal static ConfigEntry<bool> StorageReadinessDiagnostics =>
        _configurationStatic?.StorageReadinessDiagnostics;
    internal static ConfigEntry<bool> StorageLoadingPreview =>
        _configurationStatic?.StorageLoadingPreview;

    private void Awake()
    {
        Log = Logger;
        _configuration = new PluginConfiguration(Config);
        _configurationStatic = _configuration;
        _configuration.Bind();
        // Startup passes true, the same flag OnSettingChanged passes only when the reserves entry
        // changed.
        _configuration.ReadSettings(true);
        Settings = _configuration.Current;
        Config.SettingChanged += OnSettingChanged;
        Logger.LogInfo($"Build identity: {typeof(Plugin).Assembly.ManifestModule.ModuleVersionId:D}.");
        // A failed contract check returns before any patch is applied, leaving the plugin loaded
        // but inert.
        if (!PatchContracts.TryValidate(out var contractFailure))
        {
            Logger.LogError($"{PluginName} disabled: {contractFailure}.");
            return;
        }
        try
        {
            _harmony = new HarmonyLib.Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            ContainerRegistry.Initialize();
            Logger.LogInfo("Storage discovery: lifecycle registry (one startup seed; no recurring global searches).");
        }
        catch (Exception e)
        {
            // Removes any patches that were applied before the failure and clears the registry, so
            // a half-installed state is not left behind.
            try { _harmony?.UnpatchSelf(); }
            catch (Exception restoreException)
            {
                Logger.LogError($"{PluginName} could not remove partial patches: {restoreException.GetType().Name}: {restoreException.Message}");
            }
            _harmony = null;
            ContainerRegistry.Clear();
            Logger.LogError($"{PluginName} disabled: patch installation failed: {e.GetType().Name}: {e.Message}");
            return;
        }
        Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Craft: {Settings.CraftingDistance:0.#}m, build: {Settings.BuildingDistance:0.#}m, deposit: {Settings.DepositRange:0.#}m.");
        // A failing preview command is only a warning; the rest of the plugin stays active.
        try { StorageReadinessMonitor.RegisterPreviewCommand(); }
        catch (Exception previewFailure) { Logger.LogWarning($"Store Nearby preview command unavailable: {previewFailure.GetType().Name}: {previewFailure.Message}"); }
    }

    private void Update()
    {
        PerformanceDiagnostics.TickFrame();
        PaymentOperation.RetryRecovery();
        ContainerAccessService.Tick();
        StorageReadinessMonitor.Tick();
        DepositButton.RefreshAvailability();
        DepositItemCatalogue.Tick(
            Settings,
            _configuration.ExportDepositCatalogue.Value);
    }

    private void OnDestroy()
    {
        ContainerAccessService.Reset("plugin destroyed");
        Config.SettingChanged -= OnSettingChanged;
        DepositButton.Destroy();
        ContainerDiscovery.ClearCache();
        HammerMaterialReader.Clear();
        DepositItemCatalogue.Clear();
        _harmony?.UnpatchSelf();
        ContainerRegistry.Clear();
        StorageTrace.Stop("plugin destroyed");
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs args)
    {
        // Active storage access is ended before the new settings are read.
        ContainerAccessService.Finish("settings changed");
        _configuration.ReadSettings(_configuration.IsReservesEntry(args));
        Settings = _configuration.Current;
        // The flag passed is true when the plugin or depositing is now disabled.
        StorageReadinessMonitor.Reset(
            "settings changed",
            !Settings.Enabled || !Settings.DepositEnabled);
        ContainerDiscovery.ClearCache();
        HammerMaterialReader.Clear();
        DepositButton.RefreshLabel();
        DepositButton.RefreshVisibility();
    }

    /// <summary>
    /// Writes only when the debug logging entry exists and is enabled.
    /// </summary>
    internal static void Debug(string message)
    {
        if (DebugLogging?.Value == true)
            Log.LogDebug(message);
    }
}
