/*
 * Defines the base for a storage operation that advances through Step and holds containers through
 * ContainerHold objects. It also defines StorageAbort, an exception whose message is a reason
 * string. Each operation captures the network, scene, session epoch and settings when it is
 * created. InvalidReason compares these against the current state, and Finish releases every hold.
 * Subclasses supply Kind, CanUse and Step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    internal sealed class StorageAbort : Exception
    {
        internal StorageAbort(string reason) : base(reason) { }
    }

    internal abstract class StorageOperation
    {
        private double _last = ContainerAccessService.Now;
        private readonly ZNet _network = ZNet.instance;
        private readonly ZNetScene _scene = ZNetScene.instance;
        private readonly long _epoch = ContainerAccessService.SessionEpoch;
        internal long Id;
        internal readonly Player Player;
        internal readonly RuntimeSettings Settings = Plugin.Settings;
        internal readonly double Started = ContainerAccessService.Now;
        internal readonly List<ContainerHold> Holds = new List<ContainerHold>();
        internal ContainerAccessAttempt Waiting;
        internal Container WaitingChest;

        protected StorageOperation(Player player)
        {
            Player = player;
        }

        internal bool IsOriginalSession
        {
            get
            {
                return Player != null && Player == Player.m_localPlayer && _network != null && _scene != null
                    && _network == ZNet.instance && _scene == ZNetScene.instance
                    && _epoch == ContainerAccessService.SessionEpoch;
            }
        }

        /// <summary>
        /// Each call records the current time, so two calls more than 0.5 apart return "scheduling
        /// gap". An age of 5 or more returns "operation timeout", and that check comes first.
        /// Example: started at 10 and checked at 14.8 and 15.0, the second call gives the timeout.
        /// Returns null while the operation may go on.
        /// </summary>
        internal virtual string InvalidReason()
        {
            double now = ContainerAccessService.Now;
            string cause = now - Started >= 5 ? "operation timeout"
                : now - _last > 0.5 ? "scheduling gap" : null;
            _last = now;
            if (cause != null) return cause;
            if (!IsOriginalSession) return "session changed";
            // Replacing the settings instance and disabling the plugin both end the operation.
            if (!ReferenceEquals(Settings, Plugin.Settings) || !Plugin.Settings.Enabled) return "settings changed";
            if (Player.IsDead() || Player.IsTeleporting()) return "player unavailable";
            return null;
        }

        internal abstract StorageOperationKind Kind { get; }
        internal abstract bool CanUse(Container chest);
        internal abstract void Step();

        /// <summary>
        /// The base ignores the reason, releases every hold and empties the list.
        /// </summary>
        internal virtual void Finish(StorageFinishReason reason)
        {
            foreach (var hold in Holds) hold.Release();
            Holds.Clear();
        }
    }
}
