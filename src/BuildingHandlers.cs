/*
 * Harmony patches that let building count and pay for materials from nearby storage. They hook the
 * player's build requirement check, the placement update, the HUD piece info panel and the build
 * menu icon updates. Each prefix opens a MaterialLinkScope, which becomes the ambient context that
 * counting code reads. The postfix and finalizer dispose it, so the outer context comes back even
 * when the game method throws. A placement update holds an action scope and a link scope together.
 * A requirement check that runs while that placement scope is open can see it once its own scope
 * is disposed, and then uses it to decide whether to reject or preflight payment.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LocalCraftFromStoragePrime;

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    internal static class BuildRequirementPatch
    {
        /// <summary>
        /// Opens a BuildRequirement scope for this piece. When the piece or the settings don't
        /// qualify, or setup throws, EnterPiece hands back a scope that wraps a null context, so
        /// __state holds a disposable scope either way.
        /// </summary>
        private static void Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref MaterialLinkScope __state)
        {
            __state = MaterialLinkContextFactory.EnterPiece(
                __instance,
                piece,
                LinkMode.BuildRequirement,
                mode,
                "Build requirement check");
        }

        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result, MaterialLinkScope __state)
        {
            // Read before disposing, because Dispose puts back the previous context (possibly a
            // placement scope) and the build scope is still needed for the linkedBuild test below.
            var buildScope = MaterialLinkScope.Current;
            // Restores whatever context was ambient before the prefix. The finalizer disposes
            // again, but Dispose returns early once the scope is already disposed.
            __state?.Dispose();

            // Only a successful CanBuild check is tightened. Failed checks and other requirement
            // modes keep the game's result.
            if (!__result || mode != Player.RequirementMode.CanBuild)
            {
                return;
            }

            try
            {
                var placement = PlacementActionScope.Current;
                // Records on the open placement action the piece that just passed, but only when
                // that action belongs to this player.
                if (placement?.Player == __instance)
                {
                    placement.CheckedPiece = piece;
                }

                var placementScope = MaterialLinkScope.Current;
                // True when the game's check ran inside an active build-requirement context for
                // this same player and piece, so linked storage may have counted toward the
                // positive result.
                bool linkedBuild =
                    buildScope?.Mode == LinkMode.BuildRequirement &&
                    buildScope.Player == __instance &&
                    buildScope.Piece == piece &&
                    buildScope.IsActive;
                // True when, after disposal, the ambient scope is a placement scope for this
                // player and piece, meaning the check ran inside a placement update.
                bool placementUpdate =
                    placementScope?.Mode == LinkMode.Placement &&
                    placementScope.Player == __instance &&
                    placementScope.Piece == piece;

                bool storageSatisfies = true;
                // A positive linked result inside a placement action, but outside the matching
                // placement update, is checked again against the player's own inventory.
                // storageSatisfies stays true only when CalculateShortfalls returns an empty list
                // for the counts CountItems gives.
                if (placement?.Player == __instance && linkedBuild && !placementUpdate)
                {
                    var actual = new List<MaterialAmount>();
                    foreach (var resource in piece.m_resources)
                    {
                        // Requirements with no item or a non-positive amount are left out. Each
                        // kept one is recorded with quality -1.
                        if (resource.m_resItem != null && resource.m_amount > 0)
                        {
                            actual.Add(new MaterialAmount(
                                resource.m_resItem.m_itemData.m_shared.m_name, -1, resource.m_amount));
                        }
                    }

                    // A null-context scope clears the ambient link for the count, so CountItems
                    // runs with no link context. The using block restores the outer context
                    // afterwards.
                    using (MaterialLinkScope.Enter(null))
                    {
                        storageSatisfies = StorageRules.CalculateShortfalls(
                                actual,
                                key => __instance.GetInventory().CountItems(key.Name, -1, true)).Count == 0;
                    }
                }

                // RejectUnmatchedStorageCheck weighs these flags together with whether building is
                // free, either through the no-cost cheat or through the piece's world key. If it
                // rejects, the check fails.
                if (BuildActionRules.RejectUnmatchedStorageCheck(
                        placement?.Player == __instance,
                        linkedBuild,
                        placementUpdate,
                        storageSatisfies,
                        __instance.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
                {
                    __result = false;
                    return;
                }

                // Only a placement update for this same player and piece, where building isn't
                // free, goes on to the payment preflight. Every other case keeps the result.
                if (placementScope?.Mode != LinkMode.Placement
                    || placementScope.Player != __instance
                    || placementScope.Piece != piece
                    || __instance.NoCostCheat()
                    || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                {
                    return;
                }

                // The game's positive result is replaced by whether the placement context can
                // cover the piece's resources, with 0 and 1 passed as given.
                __result = PaymentPreflight.CanPay(placementScope, piece.m_resources, 0, 1);
            }
            catch (Exception ex)
            {
                // Any exception turns the check into a failure and logs a warning instead of
                // propagating.
                __result = false;
                Plugin.Log.LogWarning("Build linked-storage preflight failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs whether or not the game method or the postfix threw, so the scope is never left
        /// ambient. Returning __exception unchanged lets Harmony rethrow it.
        /// </summary>
        private static Exception Finalizer(Exception __exception, MaterialLinkScope __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement", typeof(bool), typeof(float))]
    internal static class PlacementPatch
    {
        /// <summary>
        /// Runs before each placement update and hands PlacementState to the postfix and finalizer.
        /// </summary>
        private static void Prefix(Player __instance, bool takeInput, ref PlacementState __state)
        {
            PlacementActionScope action = null;
            MaterialLinkScope link = null;

            try
            {
                // Without input, outside place mode, or while dead, no placement scope is opened.
                // If some link context is ambient, a null-context scope masks it for the length of
                // this update.
                if (!takeInput || !__instance.InPlaceMode() || __instance.IsDead())
                {
                    if (MaterialLinkScope.Current != null)
                    {
                        __state = new PlacementState(null, MaterialLinkScope.Enter(null));
                    }
                    return;
                }

                action = PlacementActionScope.Enter(__instance);
                // SelectedPiece can be null, for example with no build tool. ForPiece then returns
                // null and the link scope wraps no context.
                link = MaterialLinkContextFactory.EnterPiece(
                    __instance,
                    MaterialLinkContextFactory.SelectedPiece(__instance),
                    LinkMode.Placement,
                    null,
                    "Placement");
            }
            catch (Exception ex)
            {
                // If setup throws, the update still gets a placement action, reusing one already
                // entered, paired with a null link so no storage is used.
                Plugin.Log.LogWarning("Placement could not use linked storage: " + ex.GetType().Name + ": " + ex.Message);
                __state = new PlacementState(action ?? PlacementActionScope.Enter(__instance), MaterialLinkScope.Enter(null));
                return;
            }

            __state = new PlacementState(action, link);
        }

        private static void Postfix(PlacementState __state)
        {
            __state?.Dispose();
        }

        /// <summary>
        /// Covers the case where UpdatePlacement throws and the postfix never runs. The exception
        /// itself is passed on unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, PlacementState __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo", typeof(Piece))]
    internal static class BuildRequirementDisplayPatch
    {
        /// <summary>
        /// The HUD panel is always evaluated for the local player, in BuildDisplay mode, with the
        /// search origin at the player.
        /// </summary>
        private static void Prefix(Piece piece, ref MaterialLinkScope __state)
        {
            __state = MaterialLinkContextFactory.EnterPiece(
                Player.m_localPlayer,
                piece,
                LinkMode.BuildDisplay,
                null,
                "Build requirement display");
        }

        private static void Postfix(Hud __instance, Piece piece, MaterialLinkScope __state)
        {
            // The timestamp is taken only when the display scope really holds a BuildDisplay
            // context. Otherwise 0 is passed to the diagnostics.
            var buildDisplay = MaterialLinkScope.Current?.Mode == LinkMode.BuildDisplay;
            long rowsStarted = buildDisplay ? PerformanceDiagnostics.Timestamp() : 0L;
            try
            {
                // Recolors the requirement rows using the display context while it is still
                // ambient, that is before the finally block disposes it.
                BuildRequirementColors.Refresh(__instance, MaterialLinkScope.Current);
            }
            catch (Exception ex)
            {
                // Color failures are logged only at debug level and swallowed, so the info panel
                // still appears.
                Plugin.Debug("Could not refresh build requirement colors: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // In finally, so the diagnostics call and the disposal both run even when the
                // refresh throws.
                PerformanceDiagnostics.OnBuildUi(true, rowsStarted);
                __state?.Dispose();
            }
        }

        private static Exception Finalizer(Exception __exception, MaterialLinkScope __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(BuildUiPieceButton), "UpdateRequirements")]
    internal static class BuildIconColorPatch
    {
        private static bool Prefix()
        {
            // Returning false skips the game's per-button requirement update while BuildMenuIcons
            // is enabled. The BuildUi postfixes below recolor the icons instead.
            return !BuildMenuIcons.Enabled;
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdatePieceBuildStatus")]
    internal static class HiddenBuildIconStatusPatch
    {
        private static bool Prefix(Hud __instance)
        {
            // Shares its skip rule with the "all" variant so both status updates stop under the
            // same conditions.
            return !HiddenBuildIconStatusAllPatch.ShouldSkip(__instance);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdatePieceBuildStatusAll")]
    internal static class HiddenBuildIconStatusAllPatch
    {
        private static bool Prefix(Hud __instance)
        {
            return !ShouldSkip(__instance);
        }

        /// <summary>
        /// Skips while the mod and building-from-storage are both enabled and the build UI object
        /// is active. In any other state the game's status update runs.
        /// </summary>
        internal static bool ShouldSkip(Hud hud)
        {
            return Plugin.Settings.Enabled && Plugin.Settings.BuildingFromStorage &&
                   hud.m_buildUi != null && hud.m_buildUi.gameObject.activeSelf;
        }
    }

    [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
    internal static class BuildIconBatchSetupPatch
    {
        private static void Postfix(BuildUi __instance)
        {
            // After the buttons are rebuilt, the icons are recolored with true. The per-frame
            // Update postfix below passes false.
            BuildMenuIcons.RefreshBuildAvailabilityIconColors(__instance, true);
        }
    }

    [HarmonyPatch(typeof(BuildUi), "Update")]
    internal static class BuildIconBatchUpdatePatch
    {
        private static void Postfix(BuildUi __instance)
        {
            BuildMenuIcons.RefreshBuildAvailabilityIconColors(__instance, false);
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class GuardedBuildPatch
    {
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions,
            System.Reflection.Emit.ILGenerator generator)
        {
            // Rewrites the IL of TryPlacePiece through PaymentSeams.Build, which receives the
            // generator so it can emit new labels or locals.
            return PaymentSeams.Build(instructions, generator);
        }
    }
