/*
 * Retries failed restore actions until they succeed or their session ends. Each Tick abandons
 * entries whose IsCurrent check fails, skips entries still waiting out their backoff, and removes
 * any entry whose Restore completes. Failures double the wait up to a 30 second cap and are
 * reported to Failed at most once every 30 seconds per entry.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using System;
namespace LocalCraftFromStoragePrime;

sealed class RecoveryQueue
{
    readonly Func<double> _now;
    readonly List<Entry> _pending = new();

    /// <summary>
    /// Without an injected clock, time is the Stopwatch timestamp in seconds.
    /// </summary>
    internal RecoveryQueue(Func<double> now = null) =>
        _now = now ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);

    internal void Add(Func<bool> isCurrent, Action restore, Action abandoned,
        Action<Exception, int> failed = null) =>
        _pending.Add(new Entry { IsCurrent = isCurrent, Restore = restore, Abandoned = abandoned, Failed = failed });

    internal void Tick()
    {
        // Loops over a snapshot so entries can be removed during the pass.
        foreach (var entry in _pending.ToArray())
        {
            if (!entry.IsCurrent())
            {
                entry.Abandoned();
                _pending.Remove(entry);
                continue;
            }
            var now = _now();
            if (now < entry.NextAttempt)
                continue;
            try
            {
                entry.Restore();
                _pending.Remove(entry);
            }
            catch (Exception failure)
            {
                entry.Attempts++;
                // Waits after attempts 1 to 6 are 1, 2, 4, 8, 16 and 30 seconds, then 30 every
                // time after.
                entry.NextAttempt = now + Math.Min(30d, Math.Pow(2d, Math.Min(5, entry.Attempts - 1)));
                // NextReport starts at zero, so the first failure is always reported.
                if (now >= entry.NextReport)
                {
                    entry.NextReport = now + 30d;
                    entry.Failed?.Invoke(failure, entry.Attempts);
                }
            }
        }
    }

    sealed class Entry
    {
        internal Func<bool> IsCurrent;
        internal Action Restore;
        internal Action Abandoned;
        internal Action<Exception, int> Failed;
        internal double NextAttempt, NextReport;
        internal int Attempts;
    }

    // Shared across tiny operation object lifetimes, whose Finish path can still
    // have uncommitted debit to compensate after an intermediate exception.
    internal static RecoveryQueue Shared { get; } = new();
}
