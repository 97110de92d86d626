/*
 * Starts the plug-in once with no config file and checks start-up: the banner with the default 64
 * m ranges, no disabled notice, the patch contracts, that each class marked HarmonyPatch has at
 * least one applied patch, and that every config entry was written.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace LocalCraftFromStoragePrime.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsPatchesEveryTargetAndWritesEverySetting()
    {
        using var scenario = new Scenario();
        Assert.Contains("Local Craft From Storage Prime 1.3.0 loaded. Craft: 64m, build: 64m, deposit: 64m.", scenario.Output);
        Assert.DoesNotContain("disabled", scenario.Output);
        Assert.True(PatchContracts.TryValidate(out var failure), failure);

        // Collects the declaring classes of all prefixes, postfixes, transpilers and finalizers
        // owned by this plug-in's GUID, so a patch class with none applied fails below.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == Plugin.PluginGuid)
            .Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
        Assert.NotEmpty(patchClasses);
        foreach (var patchClass in patchClasses) Assert.Contains(patchClass, applied);

        var config = File.ReadAllText(LocalCraftFromStoragePrime.Example.Host.ConfigFilePath);
        foreach (var definition in scenario.Host.Plugin.Config.Keys)
            Assert.Contains($"{definition.Key} = ", config);
        Assert.Contains("[05 - Store Nearby]", config);
    }
}
