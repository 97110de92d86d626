/*
 * Describes the material link in effect and tracks it per thread. MaterialLinkContext captures the
 * mode, player, station, recipe or piece and search origin, and caches its counting inventories
 * and display snapshot the first time they are read. MaterialLinkContextFactory builds contexts
 * only for the local player while the matching setting is on, and wraps them in MaterialLinkScope.
 * Scopes act as a per-thread stack held in thread-static fields: entering saves the previous
 * context and installs the new one, disposing puts the saved one back. Scopes therefore have to be
 * disposed in reverse order of entry, and a null-context scope masks any outer context until
 * disposed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LocalCraftFromStoragePrime;

    internal sealed class MaterialLinkContext
    {
        private IReadOnlyList<ContainerMaterialSource> _countingInventories;
        private HammerMaterialSnapshot _displaySnapshot;

        /// <summary>
        /// PathKind is classified against the ambient scope when the context is built, so the same
        /// mode yields a different kind when nested. The origin comes from the override first, then
        /// the station, then the player, then zero.
        /// </summary>
        internal MaterialLinkContext(LinkMode mode, Player player, CraftingStation station, Recipe recipe, Piece piece, Vector3? originOverride = null, bool requiresFreshBuildSources = false)
        {
            Mode = mode;
            PathKind = ClassifyPathKind(mode, MaterialLinkScope.Current?.Mode);
            RequiresFreshBuildSources = requiresFreshBuildSources;
            Player = player;
            PlayerInventory = player?.GetInventory();
            Station = station;
            Recipe = recipe;
            Piece = piece;
            StationOrigin = station != null ? station.transform.position : (Vector3?)null;
            Origin = originOverride
                ?? (station != null
                    ? station.transform.position
                    : player?.transform.position ?? Vector3.zero);
            // Active only with a real mode, a player and that player's inventory. Inactive
            // contexts count nothing and pay nothing.
            IsActive = mode != LinkMode.None && player != null && PlayerInventory != null;
        }

        internal LinkMode Mode { get; }

        internal CraftPathKind PathKind { get; }

        internal bool RequiresFreshBuildSources { get; }

        internal Player Player { get; }

        internal Inventory PlayerInventory { get; }

        internal CraftingStation Station { get; }

        internal Recipe Recipe { get; }

        internal Piece Piece { get; }

        internal Vector3 Origin { get; }

        internal Vector3? StationOrigin { get; }

        internal bool IsActive { get; }

        /// <summary>
        /// The four checking and display modes count, while Consumption and Placement pay (see
        /// AllowsPayment). No mode does both.
        /// </summary>
        internal bool AllowsCounting
        {
            get
            {
                return IsActive &&
                       (Mode == LinkMode.RequirementCheck ||
                        Mode == LinkMode.RequirementDisplay ||
                        Mode == LinkMode.BuildRequirement ||
                        Mode == LinkMode.BuildDisplay);
            }
        }

        internal bool AllowsPayment
        {
            get
            {
                return IsActive && (Mode == LinkMode.Consumption || Mode == LinkMode.Placement);
            }
        }

        /// <summary>
        /// Build modes search within BuildingDistance and crafting modes within CraftingDistance.
        /// Any other mode gets a zero radius.
        /// </summary>
        internal float FeatureDistance(RuntimeSettings settings)
        {
            switch (Mode)
            {
                case LinkMode.RequirementCheck:
                case LinkMode.RequirementDisplay:
                case LinkMode.Consumption:
                    return settings.CraftingDistance;
                case LinkMode.BuildRequirement:
                case LinkMode.BuildDisplay:
                case LinkMode.Placement:
                    return settings.BuildingDistance;
                default:
                    return 0f;
            }
        }

        internal IReadOnlyList<ContainerMaterialSource> CountingInventories
        {
            get
            {
                // Loaded on first access and cached for this context's lifetime, so container
                // changes after that are not seen through this context.
                return _countingInventories ?? (_countingInventories = LinkedMaterialCounts.LoadCountingInventories(this));
            }
        }

        internal HammerMaterialSnapshot DisplaySnapshot
        {
            get
            {
                // Cached the same way. Without a player an unavailable snapshot stamped with
                // unscaled time is used, and CountAvailable then falls back to live counting.
                return _displaySnapshot ?? (_displaySnapshot = Player != null
                    ? HammerMaterialReader.GetOrRefresh(Player, Plugin.Settings)
                    : HammerMaterialSnapshot.Unavailable(Time.unscaledTime));
            }
        }

        /// <summary>
        /// Example: a BuildRequirement context created while a Placement scope is ambient becomes
        /// BuildRequirementNested. Without an action scope it becomes BuildAvailability. A
        /// Placement context counts as nested only under another Placement scope.
        /// </summary>
        internal static CraftPathKind ClassifyPathKind(LinkMode mode, LinkMode? ambient)
        {
            switch (mode)
            {
                case LinkMode.RequirementCheck:
                    return IsActionScope(ambient) ? CraftPathKind.RecipeCheckNested : CraftPathKind.Unknown;
                case LinkMode.RequirementDisplay:
                    return CraftPathKind.RecipeDisplay;
                case LinkMode.BuildRequirement:
                    return IsActionScope(ambient) ? CraftPathKind.BuildRequirementNested : CraftPathKind.BuildAvailability;
                case LinkMode.BuildDisplay:
                    return CraftPathKind.BuildDisplay;
                case LinkMode.Placement:
                    return ambient == LinkMode.Placement ? CraftPathKind.BuildRequirementNested : CraftPathKind.Placement;
                case LinkMode.Consumption:
                    return CraftPathKind.Consumption;
                default:
                    return CraftPathKind.Unknown;
            }
        }

        private static bool IsActionScope(LinkMode? ambient)
        {
            return ambient == LinkMode.BuildRequirement ||
                   ambient == LinkMode.Consumption ||
                   ambient == LinkMode.Placement;
        }
    }

    internal static class MaterialLinkContextFactory
    {
        internal static MaterialLinkContext ForRecipe(Player player, Recipe recipe, LinkMode mode, bool discovery = false)
        {
            var settings = Plugin.Settings;
            // No context is made for discovery calls, non-local players, disabled settings, a
            // missing recipe, or recipes that require only one ingredient.
            if (discovery || !IsLocalPlayer(player) || !settings.Enabled || !settings.CraftingFromStorage ||
                recipe == null || recipe.m_requireOnlyOneIngredient)
            {
                return null;
            }

            var station = player.GetCurrentCraftingStation();
            var context = new MaterialLinkContext(mode, player, station, recipe, null);
            PerformanceDiagnostics.OnContextCreated(context.PathKind);
            return context;
        }

        internal static MaterialLinkContext ForCraftRecipe(Player player, LinkMode mode)
        {
            var gui = InventoryGui.instance;
            // The craft recipe is read through a reflected field. A missing field or value leaves
            // the recipe null, and ForRecipe then returns null.
            var recipe = gui != null ? PatchContracts.CraftRecipeField?.GetValue(gui) as Recipe : null;
            return ForRecipe(player, recipe, mode);
        }

        internal static MaterialLinkContext ForSelectedRecipe(Player player, LinkMode mode)
        {
            var gui = InventoryGui.instance;
            object selected = gui != null ? PatchContracts.SelectedRecipeField?.GetValue(gui) : null;
            // The selected entry is an untyped object whose recipe is read through a reflected
            // property.
            var recipe = selected != null ? PatchContracts.SelectedRecipeProperty?.GetValue(selected) as Recipe : null;
            return ForRecipe(player, recipe, mode);
        }

        internal static MaterialLinkContext ForPiece(Player player, Piece piece, LinkMode mode, Player.RequirementMode? requirementMode = null)
        {
            var settings = Plugin.Settings;
            // Pieces without resources and CanAlmostBuild checks never get a linked context.
            if (!IsLocalPlayer(player) || !settings.Enabled || !settings.BuildingFromStorage ||
                piece == null || piece.m_resources == null || piece.m_resources.Length == 0 ||
                requirementMode == Player.RequirementMode.CanAlmostBuild)
            {
                return null;
            }

            if (mode == LinkMode.BuildDisplay)
            {
                // Display contexts skip the station lookup and search around the player.
                var display = new MaterialLinkContext(mode, player, null, null, piece, player.transform.position);
                PerformanceDiagnostics.OnContextCreated(display.PathKind);
                return display;
            }

            var ambient = MaterialLinkScope.Current;
            // Fresh sources are required only for a CanBuild check on the same player and piece as
            // the ambient placement scope.
            bool requiresFreshBuildSources =
                mode == LinkMode.BuildRequirement &&
                requirementMode == Player.RequirementMode.CanBuild &&
                ambient?.Mode == LinkMode.Placement &&
                ambient.Player == player &&
                ambient.Piece == piece;

            CraftingStation station = null;
            if (piece.m_craftingStation != null)
            {
                // A station-bound piece reuses the ambient scope's station for the same player and
                // piece, and otherwise searches for one in range. With no station in range, no
                // context is made, so storage can't help.
                station = ambient?.Player == player && ambient.Piece == piece && ambient.Station != null
                    ? ambient.Station
                    : CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position);
                if (station == null)
                {
                    return null;
                }
            }

            var context = new MaterialLinkContext(mode, player, station, null, piece, player.transform.position, requiresFreshBuildSources);
            PerformanceDiagnostics.OnContextCreated(context.PathKind);
            return context;
        }

        internal static Piece SelectedPiece(Player player)
        {
            var buildTool = player?.GetBuildTool();
            if (buildTool is null)
            {
                return null;
            }

            return buildTool.GetSelectedPiece();
        }

        internal static bool IsLocalPlayer(Player player)
        {
            // Unity's overloaded equality also treats destroyed objects as null here.
            return player != null && Player.m_localPlayer != null && player == Player.m_localPlayer;
        }

        /// <summary>
        /// This and the other Enter wrappers log any exception from building the context and return
        /// a null-context scope, so callers still get something to dispose.
        /// </summary>
        internal static MaterialLinkScope EnterRecipe(Player player, Recipe recipe, LinkMode mode, bool discovery, string operation)
        {
            try
            {
                return MaterialLinkScope.Enter(ForRecipe(player, recipe, mode, discovery));
            }
            catch (Exception ex)
            {
                return EnterFailed(operation, ex);
            }
        }

        internal static MaterialLinkScope EnterSelectedRecipe(Player player, LinkMode mode, string operation, bool recipeDisplayList = false)
        {
            try
            {
                return MaterialLinkScope.Enter(ForSelectedRecipe(player, mode), recipeDisplayList);
            }
            catch (Exception ex)
            {
                return EnterFailed(operation, ex);
            }
        }

        internal static MaterialLinkScope EnterCraftRecipe(Player player, LinkMode mode, string operation)
        {
            try
            {
                return MaterialLinkScope.Enter(ForCraftRecipe(player, mode));
            }
            catch (Exception ex)
            {
                return EnterFailed(operation, ex);
            }
        }

        internal static MaterialLinkScope EnterPiece(Player player, Piece piece, LinkMode mode, Player.RequirementMode? requirementMode, string operation)
        {
            try
            {
                return MaterialLinkScope.Enter(ForPiece(player, piece, mode, requirementMode));
            }
            catch (Exception ex)
            {
                return EnterFailed(operation, ex);
            }
        }

        private static MaterialLinkScope EnterFailed(string operation, Exception error)
        {
            Plugin.Log.LogWarning(operation + " could not use linked storage: " + error.GetType().Name + ": " + error.Message);
            return MaterialLinkScope.Enter(null);
        }
    }

    internal sealed class MaterialLinkScope : IDisposable
    {
        /// <summary>
        /// Thread-static, so each thread keeps its own ambient context and nesting.
        /// </summary>
        [ThreadStatic]
        private static MaterialLinkContext _current;

        [ThreadStatic]
        private static MaterialLinkContext _recipeDisplayListContext;

        /// <summary>
        /// Counts open scopes in BuildRequirement, Consumption or Placement mode. While any are
        /// open, RequiresFreshSources is true.
        /// </summary>
        [ThreadStatic]
        private static int _freshSourceScopes;

        private readonly MaterialLinkContext _previous;
        private readonly MaterialLinkContext _previousRecipeDisplayListContext;
        private readonly bool _requiresFreshSources;
        private bool _disposed;

        /// <summary>
        /// Saves both ambient fields for Dispose. Without the list flag the display-list marker is
        /// cleared, so nested scopes don't inherit it.
        /// </summary>
        private MaterialLinkScope(MaterialLinkContext context, bool recipeDisplayList)
        {
            _previous = _current;
            _previousRecipeDisplayListContext = _recipeDisplayListContext;
            var mode = context?.Mode;
            _requiresFreshSources =
                mode == LinkMode.BuildRequirement ||
                mode == LinkMode.Consumption ||
                mode == LinkMode.Placement;
            if (_requiresFreshSources)
            {
                _freshSourceScopes++;
            }

            _current = context;
            _recipeDisplayListContext = recipeDisplayList ? context : null;
        }

        internal static MaterialLinkContext Current
        {
            get { return _current; }
        }

        internal static bool RequiresFreshSources
        {
            get { return _freshSourceScopes > 0; }
        }

        /// <summary>
        /// True only while the innermost context is the very one entered with the display-list
        /// flag, in RequirementDisplay mode, for this player.
        /// </summary>
        internal static bool IsCurrentRecipeDisplayList(Player player)
        {
            return _current != null &&
                   ReferenceEquals(_current, _recipeDisplayListContext) &&
                   _current.Mode == LinkMode.RequirementDisplay &&
                   _current.Player == player;
        }

        internal static MaterialLinkScope Enter(MaterialLinkContext context, bool recipeDisplayList = false)
        {
            return new MaterialLinkScope(context, recipeDisplayList);
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so a postfix and a finalizer can both dispose without
            // unbalancing the counter or the stack.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_requiresFreshSources)
            {
                // Decrements only when this scope incremented, which keeps the fresh-source count
                // balanced.
                _freshSourceScopes--;
            }

            _current = _previous;
            _recipeDisplayListContext = _previousRecipeDisplayListContext;
        }
    }
