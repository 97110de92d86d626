/*
 * Clones the game's Take All button (or Stack All when Take All is missing) into the player
 * inventory panel as Store Nearby, then keeps its size, visibility and interactivity in step with
 * settings and nearby containers. Create builds the clone and a hidden waiting label, then calls
 * RefreshLabel and RefreshVisibility. RefreshVisibility leads into RefreshAvailability, which
 * reruns layout and operation state and checks container range at most once per second. All state
 * is static and shared by these methods, and Destroy resets every field so the next Create starts
 * clean.
 */
namespace LocalCraftFromStoragePrime
{
    /// <summary>
    /// Clones the game's Take All (or Stack All) button into the player inventory panel
    /// as the Store Nearby button.
    /// </summary>
    internal static class DepositButton
    {
        /// <summary>
        /// A null button means no clone exists, and every refresh method returns early on it.
        /// </summary>
        private static UnityEngine.UI.Button _button;
        private static TMPro.TMP_Text _label;
        /// <summary>
        /// Set only when the clone lacks a ButtonTextColor, so RefreshOperationState greys the
        /// label itself and restores _labelColor when operable.
        /// </summary>
        private static bool _manualLabelTint;
        private static readonly UnityEngine.Color DisabledFrameColor = new(0.566f, 0.566f, 0.566f, 0.502f);
        private static UnityEngine.Color _labelColor = UnityEngine.Color.white;

        // The clone's custom label is independent of the game's localization key. The button is
        // widened to fit the label text, measured against the stock button's padding.
        private static UnityEngine.RectTransform _rect;
        /// <summary>
        /// The panel the clone is parented to; its width limits the button's width and the waiting
        /// label's placement.
        /// </summary>
        private static UnityEngine.RectTransform _panel;
        /// <summary>
        /// Cached Stack All transform whose right edge the clone is aligned to.
        /// </summary>
        private static UnityEngine.RectTransform _stackRect;
        /// <summary>
        /// The clone's size at creation; its height is always restored, and its width is used while
        /// the panel cannot be measured.
        /// </summary>
        private static UnityEngine.Vector2 _baseSize;
        /// <summary>
        /// Stock width minus the preferred width of the reference text "Store Nearby", measured
        /// once per clone.
        /// </summary>
        private static float _padding;
        private static float _desiredWidth;
        /// <summary>
        /// Lets RefreshLayout skip work when neither the panel width nor the label has changed.
        /// </summary>
        private static float _lastPanelWidth;
        private static bool _measuredPadding;
        /// <summary>
        /// Set when the label text changes, so the desired width is measured again.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Set while a layout could not be completed, so the next refresh retries it.
        /// </summary>
        private static bool _pendingLayout;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so each alignment fills the same array.
        /// </summary>
        private static readonly UnityEngine.Vector3[] _corners = new UnityEngine.Vector3[4];
        private static TMPro.TMP_Text _waitingLabel;
        /// <summary>
        /// Unscaled time of the next range check; zero forces a check on the next availability
        /// refresh.
        /// </summary>
        private static float _nextRangeCheck;
        /// <summary>
        /// Last known range result, kept when discovery gives no answer.
        /// </summary>
        private static bool _nearby;
        /// <summary>
        /// Right offset used until Stack All can be measured.
        /// </summary>
        private const float FallbackRightOffset = -1.3f;
        /// <summary>
        /// Accepted right-offset range: at most 5 units past the panel edge and at most 50 units
        /// inside it.
        /// </summary>
        private const float MaxOverhang = 5f;
        private const float MaxInset = -50f;
        /// <summary>
        /// With a top-right pivot on a bottom-right anchor, this hangs the button 10 units below
        /// the panel; it is also the waiting label's horizontal gap.
        /// </summary>
        private const float VerticalOffset = -10f;

        internal static void RefreshOperationState()
        {
            if (_button == null) return;
            // Operable needs a nearby container, access not busy, and storage readiness not
            // blocked.
            var blocked = StorageReadinessMonitor.Blocked;
            var operable = DepositRules.CanActivate(_nearby, ContainerAccessService.Busy) && !blocked;
            _button.interactable = operable;
            if (_waitingLabel != null)
            {
                // The waiting text shows only while storage is blocked and no container access is
                // running.
                var wait = blocked && !ContainerAccessService.Busy;
                if (_waitingLabel.gameObject.activeSelf != wait) _waitingLabel.gameObject.SetActive(wait);
                if (wait && _rect != null && _panel != null)
                {
                    // Space left beside the button after a 24-unit margin. For example, a 600-wide
                    // panel with a 180-wide button gives 396, so the text sits left of the button,
                    // vertically centred and 280 wide. A 400 panel with a 220 button gives 156, so
                    // the text drops below the button's right edge.
                    var sideSpace = _panel.rect.width - _rect.rect.width - 24f;
                    var horizontal = sideSpace >= 200f;
                    var rect = _waitingLabel.rectTransform;
                    rect.anchorMin = rect.anchorMax =
                        horizontal ? new(0, .5f) : new(1, 0);
                    rect.pivot = horizontal ? new(1, .5f) : new(1, 1);
                    rect.anchoredPosition =
                        horizontal ? new(VerticalOffset, 0) : new(0, -6f);
                    rect.SetSizeWithCurrentAnchors(
                        UnityEngine.RectTransform.Axis.Horizontal,
                        UnityEngine.Mathf.Max(0, UnityEngine.Mathf.Min(280f, horizontal ? sideSpace : _panel.rect.width)));
                }
            }
            // Manual tint applies only when the clone has no ButtonTextColor to do it.
            if (_manualLabelTint && _label != null) _label.color = operable ? _labelColor : UnityEngine.Color.grey;
        }

        private static void TryAlignRightOffset(InventoryGui gui)
        {
            // Does nothing until the panel has a positive, finite width.
            if (_rect == null || _panel == null || gui == null || !DepositLabel.IsPositiveFinite(_panel.rect.width)) return;
            if (_stackRect == null && gui.m_stackAllButton != null)
                _stackRect = gui.m_stackAllButton.GetComponent<UnityEngine.RectTransform>();
            if (_stackRect == null ||
                !DepositLabel.IsPositiveFinite(_stackRect.rect.width) ||
                !DepositLabel.IsPositiveFinite(_stackRect.rect.height)) return;
            // Corner index 2 is the top-right corner, so the offset compares Stack All's right
            // edge with the panel's right edge in panel space.
            _stackRect.GetWorldCorners(_corners);

            // Only accept an offset within the expected range; otherwise keep the fallback offset.
            var offset = _panel.InverseTransformPoint(_corners[2]).x - _panel.rect.xMax;
            if (offset <= MaxOverhang && offset >= MaxInset)
            {
                // Skip when the position is already aligned.
                if (UnityEngine.Mathf.Abs(_rect.anchoredPosition.x - offset) < .01f &&
                    _rect.anchoredPosition.y == VerticalOffset) return;
                _rect.anchoredPosition = new(offset, VerticalOffset);
                Plugin.Debug($"Store Nearby: aligned right offset to Place Stacks ({offset:0.##} UI units).");
            }
        }

        internal static void Create(InventoryGui gui)
        {
            // Clears any earlier clone and all its state first, so repeated calls never leave two
            // buttons.
            Destroy();
            var source = gui.m_takeAllButton != null ? gui.m_takeAllButton : gui.m_stackAllButton;
            if (source == null || gui.m_player == null)
            {
                Plugin.Log.LogWarning("Could not create the Deposit button because the inventory controls were unavailable.");
                return;
            }

            // Parenting the clone to the same inventory panel gives it that panel's exact bounds.
            var clone = UnityEngine.Object.Instantiate(source.gameObject, gui.m_player, false);
            clone.name = "LCFSP_StoreNearbyButton";

            _button = clone.GetComponent<UnityEngine.UI.Button>();
            if (_button == null)
            {
                // Fields stay reset, so later refreshes see no button.
                UnityEngine.Object.Destroy(clone);
                Plugin.Log.LogWarning("Could not create the Deposit button.");
                return;
            }
            var rect = clone.GetComponent<UnityEngine.RectTransform>();
            _rect = rect;
            _panel = gui.m_player;
            _baseSize = rect.rect.size;

            // Anchoring at the bottom-right with a top-right pivot places the clone's top-right
            // corner at the panel's bottom-right corner.
            rect.anchorMin = new UnityEngine.Vector2(1, 0);
            rect.anchorMax = new UnityEngine.Vector2(1, 0);
            rect.pivot = new UnityEngine.Vector2(1, 1);
            rect.anchoredPosition = new UnityEngine.Vector2(FallbackRightOffset, VerticalOffset);
            // Normalize any scale inherited from the source button.
            rect.localScale = UnityEngine.Vector3.one;
            TryAlignRightOffset(gui);

            // The clone carries the source's localized label; derive ours instead.
            foreach (var localize in clone.GetComponentsInChildren<Localize>(true)) localize.enabled = false;
            _label = clone.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (_label != null)
            {
                // Auto sizing is swapped for one fixed size, so text measurements in RefreshLayout
                // stay stable.
                var fit = DepositLabel.FixedFontSize(_label.enableAutoSizing, _label.fontSize, _label.fontSizeMax);
                // Rich text and control characters are off, so the configured label shows
                // literally; no wrapping with an ellipsis truncates overflow.
                _label.richText = false;
                _label.parseCtrlCharacters = false;
                _label.textWrappingMode = TMPro.TextWrappingModes.PreserveWhitespaceNoWrap;
                _label.enableAutoSizing = false;
                _label.fontSize = fit;
                _label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            }
            else Plugin.Log.LogWarning("Store Nearby button has no TMP label; custom text and sizing are unavailable.");

            ApplyDisabledStyle(clone, _button, _label);

            if (_label != null)
            {
                // Copying the configured label gives the waiting text the same font. As a child of
                // the clone, it hides and is destroyed with the button.
                var waiting = UnityEngine.Object.Instantiate(_label.gameObject, clone.transform, false);
                waiting.name = "LCFSP_StorageWaitingText";
                _waitingLabel = waiting.GetComponent<TMPro.TMP_Text>();
                if (_waitingLabel != null)
                {
                    _waitingLabel.text = "Nearby containers are loading.\nPlease wait.";
                    _waitingLabel.fontSize = _label.fontSize * 0.8f;
                    _waitingLabel.textWrappingMode = TMPro.TextWrappingModes.Normal;
                    _waitingLabel.alignment = TMPro.TextAlignmentOptions.Right;
                    _waitingLabel.color = new UnityEngine.Color(1f, 0.85f, 0.55f, 1f);
                    _waitingLabel.raycastTarget = false;
                    var waitingRect = _waitingLabel.rectTransform;
                    waitingRect.anchorMin = waitingRect.anchorMax = new(0, .5f);
                    waitingRect.pivot = new(1, .5f);
                    waitingRect.anchoredPosition = new(VerticalOffset, 0);
                    // Only the height is set here; the width and placement are recalculated in
                    // RefreshOperationState.
                    waitingRect.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Vertical, 44f);
                }
                waiting.SetActive(false);
            }
            RefreshLabel(); // reads the shared BepInEx setting
            // A fresh event drops the listeners copied from the source, so clicking never runs
            // Take All.
            _button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            _button.onClick.AddListener(DepositAction.Run);
            RefreshVisibility(gui);
        }

        /// <summary>
        /// Makes the disabled state visible, through the game's ButtonTextColor if present and
        /// otherwise through manual label tint.
        /// </summary>
        private static void ApplyDisabledStyle(UnityEngine.GameObject clone, UnityEngine.UI.Button button, TMPro.TMP_Text label)
        {
            var styles = clone.GetComponent<ButtonTextColor>();
            if (styles != null) styles.m_disabledColor = UnityEngine.Color.grey;
            else if (label != null)
            {
                _manualLabelTint = true;
                _labelColor = label.color;
            }

            // A button with transition None cannot show a disabled state. Choose the clone's
            // image when no target graphic is assigned.
            if (button.targetGraphic == null) button.targetGraphic = clone.GetComponent<UnityEngine.UI.Image>() ?? clone.GetComponentInChildren<UnityEngine.UI.Image>(true);
            if (button.targetGraphic != null)
            {
                // Switching to ColorTint lets disabledColor take effect.
                if (button.transition == UnityEngine.UI.Selectable.Transition.None)
                    button.transition = UnityEngine.UI.Selectable.Transition.ColorTint;
                var colors = button.colors;
                colors.disabledColor = DisabledFrameColor;
                button.colors = colors;
            }
        }

        /// <summary>
        /// Returns early when the padding is measured and the text is unchanged; otherwise it marks
        /// the width for remeasuring and lays out at once.
        /// </summary>
        internal static void RefreshLabel()
        {
            if (_label == null) return;
            var text = Plugin.Settings.DepositButtonLabel;
            if (_measuredPadding && _label.text == text) return;
            _label.text = text;
            _dirty = true;
            _pendingLayout = true;
            RefreshLayout();
        }

        private static void RefreshLayout(InventoryGui gui = null)
        {
            if (_rect == null || _panel == null || _label == null) return;
            // Alignment is retried on every call, because Stack All may become measurable later.
            TryAlignRightOffset(gui ?? InventoryGui.instance);
            var panelWidth = _panel.rect.width;
            if (!_pendingLayout && panelWidth == _lastPanelWidth) return;

            // The base size is read again from the clone if creation captured an invalid size.
            if (!DepositLabel.IsPositiveFinite(_baseSize.x) || !DepositLabel.IsPositiveFinite(_baseSize.y))
                _baseSize = _rect.rect.size;
            // Never let invalid UI geometry replace the last good base size.
            if (!DepositLabel.IsPositiveFinite(_baseSize.x) || !DepositLabel.IsPositiveFinite(_baseSize.y)) return;
            // Keep the base size until the panel is measurable.
            if (!DepositLabel.IsPositiveFinite(panelWidth))
            {
                SetSize(_baseSize.x);
                _pendingLayout = true;
                return;
            }

            // Example: a base width of 180 and a reference text width of 120 give padding 60; a
            // label 100 wide then wants 160. Empty text wants 0, leaving TryFitWidth to apply the
            // minimum derived from the height.
            if (_dirty || !_measuredPadding)
            {
                // Returns with _dirty still set, so measuring is retried once a font is assigned.
                if (_label.font == null) return;
                var newText = _label.text;
                var referenceWidth = _measuredPadding ? 0f : _label.GetPreferredValues("Store Nearby").x;
                var textWidth = !string.IsNullOrEmpty(newText) ? _label.GetPreferredValues(newText).x : 0f;
                if (!_measuredPadding)
                {
                    // Wait for a valid preferred width before measuring the padding.
                    if (!DepositLabel.IsPositiveFinite(referenceWidth)) return;
                    _padding = UnityEngine.Mathf.Max(0, _baseSize.x - referenceWidth);
                    _measuredPadding = true;
                }
                _desiredWidth = !string.IsNullOrEmpty(newText) ? textWidth + _padding : 0f;
                _dirty = false;
            }

            var fitted = DepositLabel.TryFitWidth(DepositLabel.GetMinimumWidth(_baseSize.y),
                panelWidth, _desiredWidth, out var width);
            if (fitted) SetSize(width);
            // A failed fit keeps the layout pending, so it is retried even if the panel width
            // stays the same.
            _pendingLayout = !fitted;
            _lastPanelWidth = panelWidth;
        }

        private static void SetSize(float width)
        {
            if (_rect == null) return;
            // Writes only an axis whose size differs, and always restores the base height.
            if (_rect.rect.width != width) _rect.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Horizontal, width);
            if (_rect.rect.height != _baseSize.y) _rect.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Vertical, _baseSize.y);
        }

        internal static void RefreshVisibility(InventoryGui gui = null)
        {
            // Resets the range timer, so the availability refresh below checks range immediately.
            _nextRangeCheck = 0f;
            if (_button != null)
            {
                gui ??= InventoryGui.instance;
                // Shown only with a live GUI, both settings enabled, and DepositRules approving
                // for the current container-open state.
                _button.gameObject.SetActive(gui != null &&
                    DepositRules.ShowButton(Plugin.Settings.Enabled && Plugin.Settings.DepositEnabled, gui.IsContainerOpen()));
                RefreshAvailability(gui);
            }
        }

        internal static void RefreshAvailability(InventoryGui gui = null)
        {
            // While hidden the timer is reset, so the range check runs on the first visible
            // refresh.
            if (_button == null || !_button.gameObject.activeInHierarchy || !InventoryGui.IsVisible())
            {
                _nextRangeCheck = 0;
                return;
            }
            RefreshLayout(gui);
            RefreshOperationState();

            // Layout and operation state refresh every call, but range is checked at most once per
            // second of unscaled time.
            if (UnityEngine.Time.unscaledTime < _nextRangeCheck) return;
            _nextRangeCheck = UnityEngine.Time.unscaledTime + 1f;
            var player = Player.m_localPlayer;
            // With no local player, the button is treated as out of range and disabled.
            if (player == null) { _nearby = false; _button.interactable = false; return; }

            var inspected = ContainerDiscovery.AnyWithinRange(player.transform.position, Plugin.Settings.DepositRange);
            // A null result keeps the previous range state rather than flipping it.
            var nearby = inspected ?? _nearby;
            if (nearby != _nearby) Plugin.Debug($"Store Nearby: container {(nearby ? "found" : "not found")} within {Plugin.Settings.DepositRange:0.#}m.");
            _nearby = nearby;
            RefreshOperationState();
        }

        internal static void Destroy()
        {
            // Destroying the button object also removes the waiting label, which is its child.
            if (_button != null) { UnityEngine.Object.Destroy(_button.gameObject); _button = null; }
            _label = null;
            _waitingLabel = null;
            _manualLabelTint = false; _labelColor = UnityEngine.Color.white;
            _rect = null;
            _panel = null;
            _stackRect = null;
            _baseSize = UnityEngine.Vector2.zero;
            _padding = 0;
            _desiredWidth = 0;
            _lastPanelWidth = 0;
            _measuredPadding = false;
            _dirty = false;
            _pendingLayout = false;
            _nearby = false;
            _nextRangeCheck = 0;
        }
    }
}
