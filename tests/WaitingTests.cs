/*
 * Covers the wait for nearby storage to load: StorageReadinessProbe.Capture sorts container
 * records into Unknown, KnownLoaded or KnownPending, ShouldBlock decides whether storing is held
 * back, the lcfs_storage_preview command forces the waiting state, StorageTraceBudget limits trace
 * events per second, and leaving the world ends an operation waiting for a peer. Scenario tests
 * read the world through the game source; the other tests feed fixed records through Records and
 * R.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LocalCraftFromStoragePrime.Example;
using Xunit;

namespace LocalCraftFromStoragePrime.Tests;

public class WaitingTests
{
    /// <summary>
    /// Turns the waiting check on for the scenario below.
    /// </summary>
    const string Guard = "config \"99 - Diagnostics\" WaitForNearbyContainers true\n";

    static int Count(Inventory inventory, string item) => inventory.CountItems("$item_" + item);

    [Fact]
    public void StoreNearbyWaitsForAPendingChestAndStoresOnceItLoads()
    {
        using var s = new Scenario();
        // chest2 is pending, so both DepositAction.Run and store move nothing, not even the wood
        // chest1 could take; after load chest2 the button state flips and one store empties both
        // stacks.
        s.Run("item Wood\nitem Stone\n" + Guard + "container chest1 3 0 : Wood:5\ncontainer chest2 -3 0 pending : Stone:5\n" +
              "player 0 0 : Wood:10 Stone:10\nbutton");
        var player = s.Runner.Player.GetInventory();
        Assert.Equal((false, true), s.Runner.ButtonState());
        DepositAction.Run();
        s.Run("store");
        Assert.Equal((10, 10, 5), (Count(player, "wood"), Count(player, "stone"), Count(s.Runner.Containers["chest1"].GetInventory(), "wood")));

        s.Run("load chest2\nbutton");
        Assert.Equal((true, false), s.Runner.ButtonState());
        s.Run("store");
        Assert.Equal((0, 0), (Count(player, "wood"), Count(player, "stone")));
        Assert.Equal(15, Count(s.Runner.Containers["chest1"].GetInventory(), "wood"));
        Assert.Equal(15, Count(s.Runner.Containers["chest2"].GetInventory(), "stone"));
    }

    // The world's records as the game source reads them: only selected, player-built chests within range count.
    [Theory]
    [InlineData("container c 3 0 pending", "KnownPending", 1)]
    [InlineData("container c 70 0 pending", "KnownLoaded", 0)]
    [InlineData("container c 3 0 pending creator=0", "KnownLoaded", 0)]
    [InlineData("container c 3 0 pending type=piece_chest_barrel", "KnownLoaded", 0)]
    public void CaptureCountsOnlyEligibleChestsOfTheWorld(string chest, string state, int known)
    {
        // Rows: a pending chest within range counts; one at 70 m is beyond the default 64 m range;
        // creator=0 is not player-built; a barrel is not among the default selected types.
        using var s = new Scenario();
        s.Run("item Wood\n" + chest + " : Wood:1\nplayer 0 0");
        var snapshot = StorageReadinessProbe.Capture(new GameStorageReadinessSource(UnityEngine.Vector3.zero, Plugin.Settings), Plugin.Settings.DepositRange);
        Assert.Equal((state, known), (snapshot.State.ToString(), snapshot.Known));
    }

    /// <summary>
    /// Hands Capture the given sequence unchanged, so a sequence that throws while being read
    /// reaches Capture as it is.
    /// </summary>
    sealed class Records : IStorageReadinessSource
    {
        readonly IEnumerable<StorageReadinessRecord> _records;
        public Records(IEnumerable<StorageReadinessRecord> records) => _records = records;
        public IEnumerable<StorageReadinessRecord> Read() => _records;
    }

    /// <summary>
    /// Builds a record that passes every check and is still pending by default; each argument flips
    /// one condition. With radius 10, d2 100 counts and 100.1 does not, so d2 is compared
    /// inclusively with the radius squared.
    /// </summary>
    static StorageReadinessRecord R(string id, float d2 = 1f, bool loaded = false, bool selected = true, bool built = true,
        bool active = true, bool zone = true, bool prefab = true) => new(id, d2, selected, built, active, zone, prefab, loaded, "");

    [Fact]
    public void CaptureCountsEachEligibleChestOnce()
    {
        var snapshot = StorageReadinessProbe.Capture(new Records(new[]
        {
            R("loaded", loaded: true), R("pending"), R("pending"), R("edge", d2: 100f, loaded: true),
            R("far", d2: 100.1f), R("nan", d2: float.NaN), R("type", selected: false), R("built", built: false),
            R("inactive", active: false), R("zone", zone: false), R("prefab", prefab: false),
        }), 10f);
        // The two pending records share an id and count once, so Known is 3 (pending, loaded,
        // edge) with 2 instantiated and 1 pending, while Scanned counts all 11 records read,
        // rejected ones included.
        Assert.Equal((StorageReadinessState.KnownPending, 3, 2, 1, 11),
            (snapshot.State, snapshot.Known, snapshot.Instantiated, snapshot.Pending, snapshot.Scanned));
        Assert.Equal(new[] { "pending", "loaded", "edge" }, snapshot.Details.Select(d => d.Id));
    }

    [Fact]
    public void CaptureKeepsPendingDetailsFirstWithinTheDetailWindow()
    {
        // Exactly MaxRecords records, which stays under the limit, with the 10 pending ones last.
        var records = Enumerable.Range(0, StorageReadinessProbe.MaxRecords - 10).Select(i => R("l" + i, loaded: true))
            .Concat(Enumerable.Range(0, 10).Select(i => R("p" + i)));
        var snapshot = StorageReadinessProbe.Capture(new Records(records), 10f);
        Assert.Equal((StorageReadinessState.KnownPending, StorageReadinessProbe.MaxRecords, 10), (snapshot.State, snapshot.Known, snapshot.Pending));
        Assert.Equal(StorageReadinessProbe.MaxDetails, snapshot.Details.Count);
        // Details are cut to MaxDetails, but pending entries are placed first, so none of the 10
        // is left out.
        Assert.All(snapshot.Details.Take(10), d => Assert.False(d.Instantiated));
        Assert.Equal(0, snapshot.PendingDetailsOmitted);
    }

    /// <summary>
    /// Yields one record, then throws while the sequence is being read.
    /// </summary>
    static IEnumerable<StorageReadinessRecord> Failing()
    {
        yield return R("a");
        throw new InvalidOperationException("world unavailable");
    }

    /// <summary>
    /// One record more than MaxRecords, a radius of zero or not finite, and an exception while
    /// reading all give Unknown with no known chests and the reason shown.
    /// </summary>
    [Theory]
    [InlineData(StorageReadinessProbe.MaxRecords + 1, 10f, "record limit")]
    [InlineData(1, 0f, "invalid radius")]
    [InlineData(1, float.NaN, "invalid radius")]
    [InlineData(1, float.PositiveInfinity, "invalid radius")]
    [InlineData(-1, 10f, "InvalidOperationException: world unavailable")]
    public void CaptureGivesUpAsUnknown(int count, float radius, string reason)
    {
        var records = count < 0 ? Failing() : Enumerable.Range(0, count).Select(i => R("c" + i));
        var snapshot = StorageReadinessProbe.Capture(new Records(records), radius);
        Assert.Equal((StorageReadinessState.Unknown, reason, 0), (snapshot.State, snapshot.Reason, snapshot.Known));
    }

    /// <summary>
    /// Blocking needs the first flag on, and then either the guard with KnownPending or the preview
    /// with any state; Unknown under the guard does not block, and with the first flag off nothing
    /// blocks, even in preview.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, "KnownPending", true)]
    [InlineData(true, true, false, "KnownLoaded", false)]
    [InlineData(true, true, false, "Unknown", false)]
    [InlineData(true, false, false, "KnownPending", false)]
    [InlineData(true, false, true, "KnownLoaded", true)]
    [InlineData(false, true, true, "KnownPending", false)]
    public void ShouldBlockOnlyWhenEnabledAndPendingUnderTheGuardOrPreviewing(bool enabled, bool guard, bool preview, string state, bool blocked)
    {
        var snapshot = new StorageReadinessSnapshot(Enum.Parse<StorageReadinessState>(state), 1, 0, 1, Array.Empty<StorageReadinessRecord>());
        Assert.Equal(blocked, StorageReadinessProbe.ShouldBlock(enabled, guard, preview, snapshot));
    }

    [Fact]
    public void PreviewCommandTurnsTheWaitingStateOnAndOff()
    {
        using var s = new Scenario();
        // The chest is loaded, yet with the preview on the button shows the waiting state and
        // store sends nothing.
        s.Run("item Wood\ncontainer chest1 3 0 : Wood:5\nplayer 0 0 : Wood:10\nbutton\nconsole lcfs_storage_preview on");
        Assert.True(Plugin.StorageLoadingPreview.Value);
        Assert.Equal((false, true), s.Runner.ButtonState());
        s.Run("store");
        Assert.Equal(10, Count(s.Runner.Player.GetInventory(), "wood"));
        Assert.Contains("  console: Store Nearby preview enabled. Sending is paused; use lcfs_storage_preview off to finish.", s.Output);

        // Turning the preview off restores the normal button state and says nothing was sent.
        s.Run("console lcfs_storage_preview off\nbutton");
        Assert.False(Plugin.StorageLoadingPreview.Value);
        Assert.Equal((true, false), s.Runner.ButtonState());
        Assert.Contains("  console: Store Nearby preview disabled. No items were sent.", s.Output);
    }

    /// <summary>
    /// The command needs exactly one argument, on or off, and a player in the world; every refusal
    /// leaves the preview off.
    /// </summary>
    [Theory]
    [InlineData("player 0 0", "lcfs_storage_preview", "Usage: lcfs_storage_preview on|off")]
    [InlineData("player 0 0", "lcfs_storage_preview maybe", "Usage: lcfs_storage_preview on|off")]
    [InlineData("player 0 0", "lcfs_storage_preview on now", "Usage: lcfs_storage_preview on|off")]
    [InlineData("", "lcfs_storage_preview on", "Enter a world before previewing Store Nearby.")]
    public void PreviewCommandRefusesBadUse(string world, string typed, string reply)
    {
        using var s = new Scenario();
        s.Run(world + "\nconsole " + typed);
        Assert.Contains("  console: " + reply, s.Output);
        Assert.False(Plugin.StorageLoadingPreview.Value);
    }

    [Fact]
    public void TraceBudgetAllowsEventsPerSecondAndCountsTheDropped()
    {
        var budget = new StorageTraceBudget();
        // The first EventsPerSecond calls within one second of 10.0 are allowed; two more before
        // 11.0 are dropped and counted.
        for (int i = 0; i < StorageTraceBudget.EventsPerSecond; i++) Assert.True(budget.Allow(10.0 + i * 0.001));
        Assert.False(budget.Allow(10.999));
        Assert.False(budget.Allow(10.9999));
        Assert.Equal(2, budget.Dropped);
        // A time one full second after the window start opens a new window, and a time earlier
        // than the window start also resets it; Dropped keeps counting across windows, reaching 3.
        Assert.True(budget.Allow(11.0));
        Assert.True(budget.Allow(5.0));
        for (int i = 1; i < StorageTraceBudget.EventsPerSecond; i++) budget.Allow(5.0);
        Assert.False(budget.Allow(5.5));
        Assert.Equal(3, budget.Dropped);
    }

    // Leaving while a craft waits on peer 2's reply ends the operation: nothing is taken and the preview is off.
    [Theory]
    [InlineData("leave", "context-reset world exit")]
    [InlineData("leave nosave", "context-reset disconnect")]
    public void LeavingTheWorldEndsAnOperationWaitingOnAPeer(string leave, string reset)
    {
        using var s = new Scenario().Run("item Wood\nitem Club type=OneHandedWeapon stack=1\nrecipe Club Club res=Wood:6\n" +
            "config \"99 - Diagnostics\" StorageReadinessDiagnostics true\ncontainer chest 2 0 owner=2 : Wood:10\nplayer 0 1\nconsole lcfs_storage_preview on");
        // The chest belongs to peer 2, so the craft waits on a remote reply and the access service
        // is busy.
        s.PressCraftUntilAPeerIsAsked("Club");
        Assert.True(ContainerAccessService.Busy);
        s.Run(leave);
        // Leaving resets the context, which ends the operation, turns the preview off, makes no
        // club and leaves all 10 wood in the chest.
        s.Host.Frames(1f);
        Assert.False(ContainerAccessService.Busy);
        Assert.Contains(reset, s.Output);
        Assert.False(Plugin.StorageLoadingPreview.Value);
        Assert.Equal((0, 10), (Count(s.Runner.Player.GetInventory(), "club"), Count(s.Runner.Containers["chest"].GetInventory(), "wood")));
    }
}
