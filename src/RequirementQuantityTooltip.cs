/*
 * Shows "required/available" quantities in crafting requirement tooltips. While a requirement row
 * renders, Begin binds the row component to the current recipe context and opens a
 * RequirementQuantityCapture frame for the player's inventory and material. Observe records a
 * pooled count only for the matching query. RequirementQuantityRenderState.Finish closes the frame
 * and passes the result to Complete, which keeps it only if the row's version has not moved. On
 * hover, BeginHover swaps the tooltip text for the numbers and returns a state that Restore uses
 * to undo the swap. A hover that arrived before its quantity is tracked and restarted when
 * Complete publishes it. BuildActionRules holds pure comparisons for placement tolerances and
 * ranges.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace LocalCraftFromStoragePrime;

internal static class RequirementQuantityCapture
{
    /// <summary>
    /// Per thread, so each thread keeps its own chain of frames.
    /// </summary>
    [ThreadStatic]
    private static Frame _current;
    [ThreadStatic]
    private static long _nextToken;

    /// <summary>
    /// Frames nest like a stack: the returned Scope holds the enclosing frame, which End puts back.
    /// </summary>
    internal static Scope Begin( object inventory, string name )
    {
        Frame previous = _current;
        long token = ++_nextToken;
        // Token 0 means "no frame" (a default Frame has it), so it is skipped if the counter
        // wraps.
        if( token == 0 )
            token = ++_nextToken;
        _current = new Frame { Token = token, Inventory = inventory, Name = name };
        return new Scope( previous, token );
    }

    internal static void Observe( object inventory, string name, int quality, bool matchWorldLevel,
        int pooled, bool pooledValid )
    {
        // Observe only the exact authoritative pass. Per-chest reads are not it.
        if( _current.Token == 0 || !object.ReferenceEquals( inventory, _current.Inventory ) ||
            name != _current.Name || quality != -1 || !matchWorldLevel )
            return;
        _current.Observed = true;
        _current.Pooled = pooled;
        _current.PooledValid = pooledValid;
    }

    internal static Result End( Scope scope )
    {
        // A default Scope, or a frame that is no longer on top, yields a default Result whose
        // Active is false, and the current frame is left as it is.
        if( scope.Token == 0 || _current.Token != scope.Token )
            return default( Result );
        var result = new Result( _current );
        _current = scope.Previous;
        return result;
    }

    internal readonly struct Scope
    {
        internal Scope( Frame previous, long token ) { Previous = previous; Token = token; }
        internal Frame Previous { get; }
        internal long Token { get; }
    }

    internal readonly struct Result
    {
        /// <summary>
        /// Active distinguishes a real result from the default value.
        /// </summary>
        internal Result( Frame frame )
        {
            Active = true;
            Observed = frame.Observed;
            PooledValid = frame.PooledValid;
            Pooled = frame.Pooled;
        }

        internal bool Active { get; }
        internal bool Observed { get; }
        internal bool PooledValid { get; }
        internal int Pooled { get; }
    }

    internal struct Frame
    {
        internal long Token;
        internal object Inventory;
        internal string Name;
        internal bool Observed;
        internal bool PooledValid;
        internal int Pooled;
    }
}

/// <summary>
/// Carries one row render from Begin to Finish. A default instance, used for ineligible rows, has
/// no Row and a zero token, so Finish does nothing with it beyond the null-safe dispose.
/// </summary>
internal struct RequirementQuantityRenderState
{
    internal RequirementQuantityTooltip Row;
    internal int Version;
    internal RequirementQuantityCapture.Scope Capture;
    internal MaterialLinkScope LinkScope;

    internal void Finish( bool succeeded )
    {
        try
        {
            // Closes the capture frame before Complete runs. An exception is only logged, and
            // LinkScope is disposed regardless.
            RequirementQuantityCapture.Result result = RequirementQuantityCapture.End( Capture );
            if( result.Active && Row != null )
                Row.Complete( Version, result, succeeded );
        }
        catch( Exception ex )
        {
            Plugin.Debug( "Could not observe material quantity: " + ex.GetType().Name + ": " + ex.Message );
        }
        finally { LinkScope?.Dispose(); }
    }
}

/// <summary>
/// Remembers the tooltip text and topic replaced by BeginHover, plus the replacement string.
/// </summary>
internal readonly struct RequirementQuantityHoverState
{
    internal RequirementQuantityHoverState( string original, string topic, string decorated )
    {
        Original = original; Topic = topic; Decorated = decorated;
    }

    internal string Original { get; }
    internal string Topic { get; }
    internal string Decorated { get; }

    internal void Restore( UITooltip tooltip )
    {
        // Restored only while the tooltip still holds the exact string instance this hover set, so
        // text changed by something else in between is kept.
        if( Decorated != null && object.ReferenceEquals( tooltip.m_text, Decorated ) )
            tooltip.m_text = Original;
        // The topic comes back only if it is still empty.
        if( Decorated != null && tooltip.m_topic == "" )
            tooltip.m_topic = Topic;
    }
}

internal sealed class RequirementQuantityTooltip : MonoBehaviour
{
    /// <summary>
    /// Row whose numbers the tooltip is currently showing. Clear hides the tooltip when it is this
    /// row.
    /// </summary>
    private static RequirementQuantityTooltip _hovered;
    /// <summary>
    /// Row under the pointer whose hover may need restarting once its quantity arrives.
    /// </summary>
    private static RequirementQuantityTooltip _tracking;
    /// <summary>
    /// Caps debug trace lines; Prepare resets it to 32.
    /// </summary>
    private static int _traceRemaining = 32;
    /// <summary>
    /// The one panel moved by PlaceAbovePointer, with its original pivot and offset for
    /// ClearHovered. Only the most recent call's values are kept.
    /// </summary>
    private static RectTransform _positionedPanel;
    private static Vector2 _originalPivot;
    private static Vector2 _originalOffset;
    private Player _player;
    private object _owner;
    private CraftingStation _station;
    private RuntimeSettings _settings;
    private string _material;
    private long _epoch;
    private GameObject _hoverTarget;
    private bool _hasQuantity;
    private bool _restartHover;
    /// <summary>
    /// Bumped by Bind and Clear, so a Complete from an earlier render is ignored.
    /// </summary>
    private int _version;
    private int _required;
    private int _quantity;

    /// <summary>
    /// Adds this component to each requirement element that has a UITooltip and lacks one.
    /// </summary>
    internal static void Prepare( InventoryGui gui )
    {
        foreach( GameObject element in gui.m_recipeRequirementList )
        {
            if( element != null && element.GetComponent<UITooltip>() != null &&
                element.GetComponent<RequirementQuantityTooltip>() == null )
                element.AddComponent<RequirementQuantityTooltip>();
        }
        _traceRemaining = 32;
    }

    /// <summary>
    /// Eligible only when quantities and crafting from storage are on, the link context is for this
    /// player with a recipe, and the current list is that recipe's display. Required amount is the
    /// amount for the quality times the multiplier; e.g. 3 × 2 = 6. Ineligible rows are cleared and
    /// get a default state.
    /// </summary>
    internal static RequirementQuantityRenderState Begin( Transform root, Piece.Requirement req, Player player, int quality, int multiplier )
    {
        MaterialLinkContext context = MaterialLinkScope.Current;
        RuntimeSettings settings = Plugin.Settings;
        object owner = context?.Recipe;
        bool eligible = settings.Enabled && settings.ShowMaterialQuantities && settings.CraftingFromStorage &&
            context?.Player == player && owner != null && MaterialLinkScope.IsCurrentRecipeDisplayList( player );
        int required = req?.m_resItem == null ? 0 : req.GetAmount( quality ) * multiplier;
        RequirementQuantityTooltip row = root.GetComponent<RequirementQuantityTooltip>();
        if( !eligible || req?.m_resItem == null || required <= 0 || root.GetComponent<UITooltip>() == null )
        {
            if( row != null )
                row.Clear();
            return default( RequirementQuantityRenderState );
        }
        string material = req.m_resItem.m_itemData.m_shared.m_name;
        if( row == null )
            row = root.gameObject.AddComponent<RequirementQuantityTooltip>();
        row.Bind( player, owner, context.Station, settings, material, required );
        return new RequirementQuantityRenderState
        {
            Row = row,
            Version = row._version,
            Capture = RequirementQuantityCapture.Begin( context.PlayerInventory, material )
        };
    }

    private void Bind( Player player, object owner, CraftingStation station,
        RuntimeSettings settings, string material, int required )
    {
        long epoch = ContainerAccessService.SessionEpoch;
        // Any change in the binding key clears the old state, hiding the tooltip if this row is
        // showing. The stored quantity is dropped and the version bumped even when nothing
        // changed, so numbers always come from the latest render.
        if( !ReferenceEquals( _player, player ) || _owner != owner || !ReferenceEquals( _station, station ) ||
            !ReferenceEquals( _settings, settings ) || _material != material || _required != required || _epoch != epoch )
            Clear();
        _player = player; _owner = owner; _station = station; _settings = settings;
        _material = material; _required = required; _epoch = epoch;
        _hasQuantity = false; _version++;
    }

    /// <summary>
    /// Stale versions are ignored and failed renders clear the row. A quantity is stored only when
    /// the pooled query was observed and valid. If this row is tracked with a pending restart,
    /// hover is restarted once, so the tooltip is rebuilt with the numbers.
    /// </summary>
    internal void Complete( int version, RequirementQuantityCapture.Result result, bool succeeded )
    {
        if( version != _version )
            return;
        if( !succeeded )
        {
            Clear();
            return;
        }
        if( result.Observed && result.PooledValid )
        {
            _quantity = result.Pooled;
            _hasQuantity = true;
        }
        if( _restartHover && ReferenceEquals( _tracking, this ) && _hoverTarget != null )
        {
            Trace( "publish-restart", this );
            _restartHover = false;
            try
            {
                UITooltip tooltip = GetComponent<UITooltip>();
                if( tooltip == null )
                    return;
                tooltip.OnHoverStart( _hoverTarget );
            }
            finally { _restartHover = false; }
        }
    }

    /// <summary>
    /// Stored numbers are shown only if the bound settings object is still Plugin.Settings with the
    /// options on, the player is the local player, and the session epoch is unchanged.
    /// </summary>
    private bool IsCurrent()
    {
        return _settings != null && ReferenceEquals( _settings, Plugin.Settings ) && _settings.Enabled &&
            _settings.ShowMaterialQuantities && _settings.CraftingFromStorage &&
            ReferenceEquals( _player, Player.m_localPlayer ) && _epoch == ContainerAccessService.SessionEpoch;
    }

    /// <summary>
    /// Always clears the previous decoration and tracking first. With the options on, this row is
    /// tracked with a pending restart. Only when its quantity is ready and current, and the tooltip
    /// has text, is the text replaced (e.g. "6/14") and the topic emptied, ending the pending
    /// restart. The ref target becomes the tooltip's own object whenever the row is tracked.
    /// </summary>
    internal static RequirementQuantityHoverState BeginHover( UITooltip tooltip, ref GameObject target )
    {
        ClearHovered();
        RequirementQuantityTooltip row = tooltip.GetComponent<RequirementQuantityTooltip>();
        CancelTracking();
        RuntimeSettings settings = Plugin.Settings;
        if( row == null || !settings.Enabled || !settings.CraftingFromStorage || !settings.ShowMaterialQuantities )
            return default( RequirementQuantityHoverState );
        target = tooltip.gameObject;
        row._hoverTarget = target;
        row._restartHover = true;
        _tracking = row;
        Trace( "enter", row );
        if( !row._hasQuantity || !row.IsCurrent() || string.IsNullOrEmpty( tooltip.m_text ) )
            return default( RequirementQuantityHoverState );

        row._restartHover = false;
        string original = tooltip.m_text;
        string topic = tooltip.m_topic;
        string replacement = row._required.ToString( CultureInfo.InvariantCulture ) +
            "/" + row._quantity.ToString( CultureInfo.InvariantCulture );
        tooltip.m_text = replacement;
        tooltip.m_topic = "";
        _hovered = row;
        return new RequirementQuantityHoverState( original, topic, replacement );
    }

    internal static void PlaceAbovePointer( GameObject tooltip )
    {
        // Moves the tooltip's first child panel so its bottom centre sits 18 units above the
        // anchor, saving the old pivot and offset first.
        if( tooltip == null || tooltip.transform.childCount == 0 )
            return;
        var panel = tooltip.transform.GetChild( 0 ) as RectTransform;
        if( panel == null )
            return;
        _positionedPanel = panel;
        _originalPivot = panel.pivot;
        _originalOffset = panel.anchoredPosition;
        panel.pivot = new Vector2( 0.5f, 0f );
        panel.anchoredPosition = new Vector2( 0f, 18f );
    }

    internal static void ClearHovered()
    {
        if( _positionedPanel != null )
            { _positionedPanel.pivot = _originalPivot; _positionedPanel.anchoredPosition = _originalOffset; }
        _positionedPanel = null;
        _hovered = null;
    }

    /// <summary>
    /// Only leaving the tracked row's own object stops tracking. Exits from other objects are
    /// ignored.
    /// </summary>
    internal static void EndHover( UITooltip tooltip )
    {
        if( _tracking != null && ReferenceEquals( _tracking.gameObject, tooltip.gameObject ) )
        { Trace( "exit", _tracking ); CancelTracking(); }
    }

    private static void CancelTracking()
    {
        if( _tracking != null )
            { _tracking._restartHover = false; _tracking._hoverTarget = null; }
        _tracking = null;
    }

    private static void Trace( string phase, RequirementQuantityTooltip row )
    {
        // Tracing needs debug logging and the remaining allowance.
        if( !Plugin.DebugEnabled || _traceRemaining <= 0 )
            return;
        _traceRemaining--;
        Plugin.Debug( "[QuantityTooltip] " + phase + ": ready=" + row._hasQuantity + ", pending=" + row._restartHover + ", required=" + row._required + "." );
        if( _traceRemaining == 0 )
            Plugin.Debug( "[QuantityTooltip] Trace limit reached for this UI instance." );
    }

    internal static void Hide( Transform root )
    {
        RequirementQuantityTooltip tooltip = root.GetComponent<RequirementQuantityTooltip>();
        if( tooltip != null )
            tooltip.Clear();
    }

    private void Clear()
    {
        // A tracked row with a target keeps it and is flagged for restart, so a later Complete can
        // reopen its hover; otherwise the target is dropped below.
        _restartHover = ReferenceEquals( _tracking, this ) && _hoverTarget != null;
        _hasQuantity = false; _player = null; _owner = null; _station = null;
        _settings = null; _material = null; _version++;
        if( ReferenceEquals( _hovered, this ) ) UITooltip.HideTooltip();
        if( !_restartHover ) _hoverTarget = null;
    }

    /// <summary>
    /// Tracking is cancelled before Clear, so a disabled row neither keeps its hover target nor
    /// asks for a restart.
    /// </summary>
    private void OnDisable()
    {
        if( ReferenceEquals( _tracking, this ) )
            CancelTracking();
        Clear();
    }

    private void OnDestroy()
    {
        OnDisable();
    }
}

/// <summary>
/// Pure comparisons used to match build actions and check ranges.
/// </summary>
internal static class BuildActionRules
{
    internal const float PlacementDistanceTolerance = 0.1f;
    internal const float PlacementAngleTolerance = 1f;
    internal const float StationDisplacementTolerance = 0.1f;

    /// <summary>
    /// A null or empty expected name never matches, even against an equal ghost name.
    /// </summary>
    internal static bool SamePieceName(string ghostPieceName, string expectedPieceName)
    {
        return !string.IsNullOrEmpty(expectedPieceName) && ghostPieceName == expectedPieceName;
    }

    /// <summary>
    /// Matches on the same ghost, or the same prefab and piece, within tolerance. A tolerance of
    /// 0.1 means distanceSquared must be at most 0.01. Negative distances or angles are rejected.
    /// </summary>
    internal static bool SamePlacement(bool sameGhost, bool samePrefab, bool samePiece,
        float distanceSquared, float angle)
    {
        return (sameGhost || (samePrefab && samePiece))
            && distanceSquared >= 0f
            && distanceSquared <= PlacementDistanceTolerance * PlacementDistanceTolerance
            && angle >= 0f && angle <= PlacementAngleTolerance;
    }

    /// <summary>
    /// True only when every condition holds: the action is this player's, the check is linked, the
    /// outer piece differs, carried items fall short, and it is not a free build.
    /// </summary>
    internal static bool RejectUnmatchedStorageCheck(bool actionMatchesPlayer, bool linkedCheck,
        bool outerMatchesPiece, bool carriedCovers, bool freeBuild)
    {
        return actionMatchesPlayer && linkedCheck && !outerMatchesPiece && !carriedCovers && !freeBuild;
    }

    internal static bool IsWithinRange(float distanceSquared, float radius)
    {
        return distanceSquared <= radius * radius;
    }

    /// <summary>
    /// The origin must be in range. When live-player range applies, a missing live distance fails
    /// the check.
    /// </summary>
    internal static bool SourceEligible(float originDistanceSquared, float? livePlayerDistanceSquared,
        float radius, bool usesLivePlayerRange)
    {
        return IsWithinRange(originDistanceSquared, radius) &&
            (!usesLivePlayerRange || (livePlayerDistanceSquared.HasValue &&
                IsWithinRange(livePlayerDistanceSquared.Value, radius)));
    }

    internal static bool IsPlayerDisplaced(float distanceSquared, float radius)
    {
        // Strictly greater: exactly at the radius is not displaced.
        return distanceSquared > radius * radius;
    }

    internal static bool IsStationDisplaced(float distanceSquared)
    {
        // A station counts as moved beyond 0.1, meaning distanceSquared above 0.01.
        return distanceSquared > StationDisplacementTolerance * StationDisplacementTolerance;
    }
}
