/*
 * Decides, without changing any container, whether a cost needs storage at all and whether nearby
 * containers could cover it. CreatePayment subtracts what the player carries and returns the
 * shortfall, or null when vanilla handling should proceed. CanPay reports true when there is no
 * shortfall, and otherwise filters nearby containers by distance and eligibility and asks whether
 * they cover the shortfall while respecting reserves.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
namespace LocalCraftFromStoragePrime;

// A small immutable preflight result. Keeping it separate from Harmony code makes
// the vanilla/storage decision easy to test and impossible to partially mutate.
internal sealed class StoragePayment
{
    internal StoragePayment(MaterialLinkContext context, IReadOnlyList<MaterialAmount> materials)
    {
        Context = context;
        Materials = materials;
    }

    internal MaterialLinkContext Context { get; }
    internal IReadOnlyList<MaterialAmount> Materials { get; }
}

internal static class PaymentPreflight
{
    // Returns null when the existing vanilla prefix must run unchanged.
    internal static StoragePayment CreatePayment(
        MaterialLinkContext context,
        Piece.Requirement[] requirements,
        int qualityLevel,
        int itemQuality,
        int multiplier)
    {
        // No payment is possible without permission in the context, a player inventory,
        // requirements, or a positive multiplier.
        if (!context.AllowsPayment
            || context.PlayerInventory == null
            || requirements == null
            || multiplier <= 0)
            return null;

        var required = MaterialRequirements.CreateForPreflight(
            requirements,
            context.Station?.m_upgrader == true,
            qualityLevel,
            itemQuality,
            multiplier);
        var missing = StorageRules.CalculateShortfalls(required, key =>
            context.PlayerInventory.CountItems(key.Name, key.Quality));
        // An empty shortfall also yields null, since the player can pay unaided.
        return missing.Count > 0 ? new StoragePayment(context, missing) : null;
    }

    // It never mutates storage. An empty deficit is affirmative. Once an item is
    // missing, use a read-only copy of the existing container range checks plus
    // the same pure reserve rule.
    internal static bool CanPay(
        MaterialLinkContext context,
        Piece.Requirement[] requirements,
        int qualityLevel,
        int multiplier)
    {
        StoragePayment payment;
        using (MaterialLinkScope.Enter(null))
            payment = CreatePayment(context, requirements, qualityLevel, -1, multiplier);
        if (payment == null)
            return true;

        var containers = FindNearbyContainers(context);
        var inventories = new List<ContainerMaterialSource>(containers.Count);
        var distance = context.FeatureDistance(Plugin.Settings);
        foreach (var nearby in containers)
        {
            // Distances are compared squared against the feature distance squared.
            if ((nearby.Container.transform.position - context.Origin).sqrMagnitude > distance * distance)
                continue;
            if (!ContainerEligibility.Check(context.Player, nearby.Container, Plugin.Settings, out var nview)
                || nview == null)
                continue;
            var inventory = ContainerApi.LoadInventory(nearby.Container);
            // Containers whose inventory cannot be loaded are skipped rather than failing the
            // check.
            if (inventory != null)
                inventories.Add(new ContainerMaterialSource(inventory, Plugin.Settings));
        }

        using var _ = MaterialLinkScope.Enter(null);
        return StorageRules.CanCoverShortfalls(
            payment.Materials,
            inventories.Count,
            (i, key) => inventories[i].Count(key.Name, key.Quality),
            (i, key) => inventories[i].Reserve(key.Name, Plugin.Settings));
    }

    static IReadOnlyList<NearbyContainer> FindNearbyContainers(MaterialLinkContext context)
    {
        var settings = Plugin.Settings;
        var distance = context.FeatureDistance(settings);
        // Uses the same placement-versus-nearby search choice as the payment operation itself.
        return context.Mode == LinkMode.Placement
            ? ContainerDiscovery.FindForAction(
                context.Player,
                context.Origin,
                distance,
                settings,
                context.Station)
            : ContainerDiscovery.FindNearby(
                context.Player,
                context.Origin,
                distance,
                settings,
                context.Station);
    }
}
