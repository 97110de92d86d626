/*
 * Tests the storage performance diagnostics at two levels. End to end, it runs Scenario and reads
 * the five-second [PerfDiag] lines from the output. Directly, it works on fresh
 * PerformanceCounters and PreparationTrace objects and asserts exact counts, buckets and
 * percentiles. The end-to-end tests share the static PerformanceDiagnostics.Counters, so Dispose
 * resets it after each test. Close is the common way to end a window and fetch both the summary
 * and the attribution strings.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace LocalCraftFromStoragePrime.Tests;

public class PerformanceTests : IDisposable
{
    // The first frame runs with the setting off, so the diagnostics take their baseline afresh.
    const string World = "item Wood\nitem Stone\nitem Club type=OneHandedWeapon stack=1\nstation piece_workbench 0 0\n" +
        "recipe Club Club station=piece_workbench res=Wood:6,Stone:2\ncontainer chest1 2 0 : Wood:4 Stone:2\nplayer 0 1 : Wood:2\nwait 0.02\n";
    const string On = "config \"99 - Diagnostics\" StoragePerformanceDiagnostics true\n";
    /// <summary>
    /// These keys list the attribution columns in the order they appear, and
    /// EachEnumValueLandsInItsOwnColumn rebuilds whole column groups from them.
    /// </summary>
    static readonly string[] KindKeys = "rc,rn,rd,br,bn,bd,pl,cs,ba,uk".Split(','), MissKeys = "nocache,player,station,radius,origin,expired,callback,other".Split(',');

    public void Dispose() => PerformanceDiagnostics.Counters.Reset();

    static string[] PerfLines(Scenario s) => s.Output.Split('\n').Where(l => l.Contains("[PerfDiag]")).ToArray();

    /// <summary>
    /// Ends both windows at once. The assertion ties success of TryCloseWindow to a non-empty
    /// summary.
    /// </summary>
    static (string Summary, string Attribution) Close(PerformanceCounters c, double seconds = 5.0)
    {
        bool closed = c.TryCloseWindow(seconds, 0, 0, 0, out var summary);
        c.TryCloseAttributionWindow(out var attribution);
        Assert.Equal(closed, summary.Length > 0);
        return (summary, attribution);
    }

    // The open panel loads the chest once a frame for its requirement rows (250 frames in the window), the craft checks
    // once more; discovery rescans when its 0.25 s cache runs out (every 13th frame).
    [Fact]
    public void CraftFromAChestIsCountedInTheFiveSecondSummary()
    {
        using var s = new Scenario().Run(World + On + "craft Club");
        Assert.Equal(1, s.Runner.Player.GetInventory().CountItems("$item_club"));
        Assert.Empty(s.Runner.Containers["chest1"].GetInventory().GetAllItems());
        // No window has closed before five seconds have passed, so nothing is written yet.
        Assert.Empty(PerfLines(s));
        // Waiting six more seconds closes exactly one window, which gives three lines: summary,
        // attribution and prepTrace.
        s.Run("wait 6");
        var lines = PerfLines(s);
        Assert.Equal(3, lines.Length);
        // 250 frames in 5 s means the loop steps 20 ms per frame.
        Assert.Contains("[PerfDiag] backend=registry 5.0s window: frames=250 ", lines[0]);
        Assert.Contains("| enum presence=5 ", lines[0]);
        Assert.Contains("| enum scan=19 ", lines[0]);
        Assert.Contains("| enum capture=0 ", lines[0]);
        Assert.Contains("scans(incl.)=19 ", lines[0]);
        Assert.Contains("craftLoad(incl.)=251 ", lines[0]);
        Assert.Contains("inv=251(max1)", lines[0]);
        Assert.Contains("spikes>50ms=0(", lines[0]);
        Assert.Contains("[PerfDiag] attr: frames=250 ", lines[1]);
        Assert.Contains("prep=rc:0,rn:1,rd:250,br:0,bn:0,bd:0,pl:0,cs:0,ba:0,uk:0 ", lines[1]);
        Assert.Contains("loadCalls=251 ", lines[1]);
        // The 1 nocache miss and the 18 expired misses add up to the 19 scans, which matches 250
        // frames divided by 13 rounded down.
        Assert.Contains("miss=nocache:1,player:0,station:0,radius:0,origin:0,expired:18,callback:0,other:0 ", lines[1]);
        // The line may carry a prefix before the tag, so it is compared from the tag onward.
        Assert.StartsWith("[PerfDiag] prepTrace: schema=1 hasCall=1 ", lines[2].Substring(lines[2].IndexOf("[PerfDiag]")));
        Assert.DoesNotContain("slow frame", s.Output);
    }

    // A stalled frame (80 ms) is logged as slow only with the setting on; off, nothing is recorded or written.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SlowFrameIsLoggedAndOffRecordsNothing(bool on)
    {
        using var s = new Scenario().Run(World + (on ? On : "") + "craft Club");
        var clock = typeof(EngineLoop).GetField("s_time", BindingFlags.NonPublic | BindingFlags.Static);
        // This adds 0.06 s to the private static engine clock, so the next frame measures 20+60=80
        // ms, which is over the 50 ms spike threshold.
        clock.SetValue(null, (double)clock.GetValue(null) + 0.06);
        s.Run("wait 6");
        var lines = PerfLines(s);
        if (!on)
        {
            Assert.Empty(lines);
            // With the setting off even frames go uncounted, not just the log lines.
            Assert.Equal((0L, 0L, 0L), (PerformanceDiagnostics.Counters.Frames, PerformanceDiagnostics.Counters.CraftLoads, PerformanceDiagnostics.Counters.DiscoveryScans));
            return;
        }
        Assert.Single(lines, l => l.Contains("[PerfDiag] slow frame 80.0ms enum=no."));
        Assert.Contains(lines, l => l.Contains("maxFrame=80.0ms(maxEnum=no) spikes>50ms=1(enum=0)"));
    }

    // Each enum value lands in its own column of the summary and attribution lines.
    [Theory]
    [InlineData("RecipeCheck", "rc")]
    [InlineData("RecipeCheckNested", "rn")]
    [InlineData("RecipeDisplay", "rd")]
    [InlineData("BuildRequirement", "br")]
    [InlineData("BuildRequirementNested", "bn")]
    [InlineData("BuildDisplay", "bd")]
    [InlineData("Placement", "pl")]
    [InlineData("Consumption", "cs")]
    [InlineData("BuildAvailability", "ba")]
    [InlineData("Unknown", "uk")]
    [InlineData("NoCachedResult", "nocache")]
    [InlineData("PlayerChanged", "player")]
    [InlineData("StationChanged", "station")]
    [InlineData("RadiusChanged", "radius")]
    [InlineData("OriginChanged", "origin")]
    [InlineData("TimeExpired", "expired")]
    [InlineData("CallbackDiagnostics", "callback")]
    [InlineData("SettingsChanged", "other")]
    [InlineData("Presence", "presence")]
    [InlineData("DiscoveryScan", "scan")]
    [InlineData("Capture", "capture")]
    public void EachEnumValueLandsInItsOwnColumn(string value, string key)
    {
        var c = new PerformanceCounters();
        // A frame and a discovery hit are recorded first, so the window has a frame and activity
        // before the value under test is added.
        c.TickFrame(20, false);
        c.OnDiscoveryHit(0);
        // The value is tried as a CraftPathKind first, then as a DiscoveryMissReason, and finally
        // as an EnumerateCaller.
        if (Enum.TryParse<CraftPathKind>(value, out var kind))
        {
            c.OnContextCreated(kind);
            c.BeginCraftPreparation(kind);
            c.EndCraftPreparation(1);
        }
        else if (Enum.TryParse<DiscoveryMissReason>(value, out var reason)) c.OnDiscoveryCacheMiss(reason);
        else c.OnEnumerate(Enum.Parse<EnumerateCaller>(value), 1, 1);
        var (summary, attribution) = Close(c);
        // Builds the expected group with 1 for the tested key and 0 for every other key, for
        // example "rc:0,rn:1,…".
        string List(string[] keys) => string.Join(",", keys.Select(k => k + ":" + (k == key ? 1 : 0)));
        if (KindKeys.Contains(key)) Assert.Contains($"ctx={List(KindKeys)} prep={List(KindKeys)} ", attribution);
        else if (MissKeys.Contains(key)) Assert.Contains($"miss={List(MissKeys)} ", attribution);
        else foreach (var caller in new[] { "presence", "scan", "capture" }) Assert.Contains($"enum {caller}={(caller == key ? 1 : 0)} ", summary);
    }

    // Shorter than five seconds, or five seconds of frames with no storage work: nothing is written.
    [Theory]
    [InlineData(4.99, true, false)]
    [InlineData(5.0, false, false)]
    [InlineData(5.0, true, true)]
    public void WindowIsWrittenOnlyAfterFiveSecondsWithActivity(double seconds, bool activity, bool written)
    {
        var c = new PerformanceCounters();
        c.TickFrame(20, false);
        if (activity) c.OnDiscoveryScan(1, 1);
        var (summary, attribution) = Close(c, seconds);
        Assert.Equal(written, summary.Length > 0 && attribution.Length > 0);
        if (written) Assert.Contains("scans(incl.)=1 ", summary);
        // A window that does not close keeps its one frame. At five seconds the frame count goes
        // back to 0 even when nothing is written.
        Assert.Equal(seconds < 5.0 ? 1 : 0, c.Frames);
    }

    // A value on an edge belongs to the bucket above it; the last bucket holds everything past the last edge.
    [Theory]
    [InlineData(4.99, 0, 0.99, 0)]
    [InlineData(5.0, 1, 1.0, 1)]
    [InlineData(49.99, 8, 499.99, 10)]
    [InlineData(50.0, 9, 500.0, 11)]
    [InlineData(4999.0, 18, 9999.0, 11)]
    [InlineData(5000.0, 19, -1.0, 0)]
    public void SamplesFallInTheirBuckets(double frameMs, int frameBucket, double preparationMs, int preparationBucket)
    {
        // Worked edges: a 50.0 ms frame falls into bucket 9 but is not a spike, because the spike
        // count only takes frames above 50. A preparation of −1 ms lands in bucket 0 and one of
        // 9999 ms lands in the last bucket, 11.
        var c = new PerformanceCounters();
        c.TickFrame(frameMs, false);
        c.BeginCraftPreparation(CraftPathKind.RecipeDisplay);
        c.EndCraftPreparation(preparationMs);
        Assert.Equal(1, c.FrameBucketCount(frameBucket));
        Assert.Equal(1, c.PreparationBucketCount(preparationBucket));
        Assert.Equal(frameMs > 50.0 ? 1 : 0, c.Spikes);
    }

    // Percentiles are the upper edge of the bucket holding the ceil(n*p)-th sample.
    [Theory]
    [InlineData(0, 0, 0.5, 0.0)]
    [InlineData(95, 5, 0.95, 11.11111111111111)]
    [InlineData(94, 6, 0.95, 80.0)]
    [InlineData(99, 1, 0.99, 11.11111111111111)]
    [InlineData(98, 2, 0.99, 80.0)]
    [InlineData(0, 3, 0.0, 80.0)]
    public void PercentileIsTheUpperEdgeOfItsBucket(int fast, int slow, double percentile, double expected)
    {
        var c = new PerformanceCounters();
        // Fast frames take 10 ms and slow ones 70 ms. Their buckets' upper edges are the expected
        // 11.11… and 80.
        for (int i = 0; i < fast; i++) c.TickFrame(10, false);
        for (int i = 0; i < slow; i++) c.TickFrame(70, false);
        // With 95 fast and 5 slow frames at p=0.95, ceil(100·0.95)=95 picks the last fast frame.
        // With 94 fast frames that 95th sample is slow. With no frames the result is 0.
        Assert.Equal(expected, c.FramePercentile(percentile));
    }

    // A nested preparation is part of the outer one: one sample of the outer kind, the inner's work added to it;
    // the window keeps the longest sample and the first frame after it.
    [Fact]
    public void PreparationTraceCountsNestedWorkOnceAndKeepsThePeak()
    {
        var trace = new PreparationTrace();
        var c = new PerformanceCounters();
        void Prepare(CraftPathKind kind, int frame, double ms, bool nested)
        {
            trace.Begin(kind, frame, 0); c.BeginCraftPreparation(kind);
            trace.Load(1, true, true, true); c.OnContainerLoad(1, true, true, true);
            if (nested)
            {
                trace.Begin(CraftPathKind.RecipeCheckNested, frame, 0); c.BeginCraftPreparation(CraftPathKind.RecipeCheckNested);
                trace.Load(2, true, false, false); c.OnContainerLoad(2, true, false, false);
                trace.Scan(); trace.Complete(9);
                trace.End(2, 0); c.EndCraftPreparation(2);
            }
            trace.Complete(1);
            trace.End(ms, 0); c.EndCraftPreparation(ms);
        }
        // This load happens outside any preparation, so the peak's load count of 2 below leaves it
        // out.
        trace.Load(5, true, true, true);
        Prepare(CraftPathKind.RecipeDisplay, 10, 4, true);
        trace.Tick(11, 30);
        Prepare(CraftPathKind.Consumption, 12, 3, false);
        trace.Tick(13, 40);
        var peak = trace.Peak;
        // Peak loads: the outer load plus the nested one give 2 loads. LoadMs is 1+2=3 and
        // MaxLoadMs is 2. OtherMs is the 4 ms total minus 3 ms of loads, which leaves 1.
        Assert.Equal((CraftPathKind.RecipeDisplay, 10, 4.0, 1), (peak.Kind, peak.Frame, peak.Ms, peak.Sources));
        Assert.Equal((2, 1, 1, 1, 1, 3.0, 2.0, 1.0), (peak.Loads, peak.LoadTrue, peak.LoadFalse, peak.LoadNull, peak.Scans, peak.LoadMs, peak.MaxLoadMs, peak.OtherMs));
        // The peak remembers the first tick after it, frame 11 at 30 ms, and not the later frame
        // 13.
        Assert.Equal((true, 11, 30.0), (peak.HasNextTick, peak.NextTickFrame, peak.NextTickMs));
        Assert.Equal((13, 40.0, 1, 3.0), (trace.WorstTick.Frame, trace.WorstTick.IntervalMs, trace.WorstTick.Preparations, trace.WorstTick.PreparationMs));
        // The nested RecipeCheckNested preparation adds no sample of its own, so there are 2
        // preparations. Its load still counts, giving 3 load calls.
        Assert.Equal((2L, 1L, 1L, 0L, 3L), (c.Preparations, c.PreparationCount(CraftPathKind.RecipeDisplay), c.PreparationCount(CraftPathKind.Consumption), c.PreparationCount(CraftPathKind.RecipeCheckNested), c.LoadCalls));
        Prepare(CraftPathKind.BuildDisplay, 14, 9, false);
        // At 9 ms this preparation beats the 4 ms peak, and no tick has followed it yet.
        Assert.Equal((CraftPathKind.BuildDisplay, false), (trace.Peak.Kind, trace.Peak.HasNextTick));
        Assert.Contains("hasCall=1 callFrame=14 mode=BuildDisplay completed=True ms=9.000", trace.FormatWindow());
        trace.ClearWindow();
        Assert.Contains("hasCall=0 ", trace.FormatWindow());
    }
}
