/*
 * Reserves one container for a storage operation. Establish marks the chest in use if it was not
 * already, and records its stored item bytes. Valid checks that the view is still owned, the chest
 * is still in use, and those bytes are unchanged. Saved records the bytes again after the
 * operation writes, and Release undoes this hold's in-use mark and clears the discovery cache. The
 * calls go in this order: Establish, then any number of Valid and Saved calls, then Release.
 */
using System;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    internal sealed class ContainerHold
    {
        private readonly ContainerAccessAttempt _state;
        private readonly long _operation;
        /// <summary>
        /// True only when this hold set the in-use flag itself, so Release leaves alone a flag that
        /// was already set.
        /// </summary>
        private bool _setUse;
        /// <summary>
        /// The item data seen at Establish or at the last Saved call. Valid compares the current
        /// data against it.
        /// </summary>
        private byte[] _items;
        internal readonly Container Chest;
        internal readonly ZNetView View;
        internal readonly Inventory Inventory;

        internal ContainerHold(Container chest, ZNetView view, Inventory inventory, ContainerAccessAttempt state, long operation)
        {
            Chest = chest;
            View = view;
            Inventory = inventory;
            _state = state;
            _operation = operation;
        }

        internal void Establish()
        {
            if (!Chest.IsInUse())
            {
                _setUse = true;
                Chest.SetInUse(true);
            }
            _items = View.GetZDO().GetByteArray(ZDOVars.s_items, null);
            _state.Hold();
            Plugin.Debug(string.Format("Storage {0}: hold chest={1} revision={2}.", _operation, View.GetZDO().m_uid, View.GetZDO().DataRevision));
        }

        internal bool Valid()
        {
            return Chest != null && View != null && View.IsValid() && View.IsOwner() && Chest.IsInUse()
                && SameContents(_items, View.GetZDO().GetByteArray(ZDOVars.s_items, null));
        }

        /// <summary>
        /// Equal when both are the same array, or both are non-null with identical bytes. Two nulls
        /// count as equal, while a null on only one side counts as changed.
        /// </summary>
        private static bool SameContents(byte[] first, byte[] second)
        {
            return ReferenceEquals(first, second) || first != null && second != null && first.AsSpan().SequenceEqual(second);
        }

        internal void Saved()
        {
            _items = View.GetZDO().GetByteArray(ZDOVars.s_items, null);
        }

        /// <summary>
        /// If the view is no longer valid or owned, the in-use flag is cleared locally through
        /// ContainerApi instead of SetInUse. The finally block still releases the access state and
        /// clears the discovery cache when that step throws, so the next discovery rescans.
        /// </summary>
        internal void Release()
        {
            try
            {
                if (_setUse && Chest != null)
                {
                    if (View != null && View.IsValid() && View.IsOwner()) Chest.SetInUse(false);
                    else ContainerApi.ClearLocalUseFlag(Chest);
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(string.Format("Storage {0}: release failed: {1}", _operation, error.Message));
            }
            finally
            {
                _setUse = false;
                _state.Release();
                ContainerDiscovery.ClearCache();
            }
            Plugin.Debug(string.Format("Storage {0}: release chest={1}.", _operation, View != null && View.IsValid() ? View.GetZDO().m_uid.ToString() : "destroyed"));
        }
    }
}
