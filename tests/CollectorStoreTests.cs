/*
 * Checks two collect requests through a collector process, then the window rule of Utils, and, in
 * this process, the window queries of RetrieveInfo and the refusal to collect once the shim is
 * unregistered. The in-process tests start the stub Agent and wait for MainShim to offer a
 * DDVShimCollector.
 */
using Torritix.Client.Framework.Agent;
using Torritix.DataVault.DataCollector.Console;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.DDVShim;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.UnifiedAgent.Common;
using static DDVDataCollector.Tests.CollectorRun;

namespace DDVDataCollector.Tests;

public class CollectorStoreTests
{
    [Fact]
    public void UptimeAnswersWhetherTheStoreHoldsItAndMiniConfigurationIsNoRecordRequest()
    {
        // Request 20 finds the uptime item and answers 0; 22 answers 1 and logs that it has no
        // auxiliary item; on an empty store 20 answers 2.
        var run = Run("Collect 20\nCollect 22\n", new[] { Item("OperatingSystemUptimeInfo", "OS", TimeSpan.FromHours(1), "{\"uptimeSeconds\":60}") });
        var empty = Run("Collect 20\n");

        Assert.Contains("Collect 20 -> 0\nCollect 22 -> 1\n", run.Output);
        Assert.Contains("No auxiliary storage item for dataprofile: DDVLITE_REQUEST_EMERGENCY_MINI_CONFIGURATION.", run.Log);
        Assert.Contains("Collect 20 -> 2\n", empty.Output);
    }

    [Fact]
    public void LastTimeOutsideTheLastDayBecomesOneDayAgo()
    {
        var now = DateTimeOffset.Now;
        var inside = now.AddHours(-2);

        // A time 2 hours back comes through the FILETIME round trip unchanged; 3 days back, an
        // hour ahead and FILETIME 0 all become one day ago, with a minute allowed because Utils
        // reads the clock after this test.
        Assert.Equal(inside, Utils.AdjustLastDatetimeToValidRange(inside.ToFileTime()));
        Assert.InRange(Utils.AdjustLastDatetimeToValidRange(now.AddDays(-3).ToFileTime()), now.AddDays(-1), now.AddDays(-1).AddMinutes(1));
        Assert.InRange(Utils.AdjustLastDatetimeToValidRange(now.AddHours(1).ToFileTime()), now.AddDays(-1), now.AddDays(-1).AddMinutes(1));
        Assert.InRange(Utils.AdjustLastDatetimeToValidRange(0), now.AddDays(-1), now.AddDays(-1).AddMinutes(1));
    }
}

/// <summary>The collector over a store file of the test's own, in this process (TECHHUB_STORE is the process's).</summary>
public class CollectorRetrievalTests
{
    /// <summary>
    /// With no fraction of a second, T0 survives the millisecond timestamps of At, so
    /// At(TimeSpan.Zero) is stamped exactly T0.
    /// </summary>
    private static readonly DateTimeOffset T0 = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5 * 3600);

    private static (DDVShimCollector Collector, MainShim Shim) Collector(params string[] items)
    {
        var store = Path.GetTempFileName();
        File.WriteAllText(store, $"{{\"items\":[{string.Join(",", items)}]}}");
        // TECHHUB_STORE is process-wide and the stub SDK reads it on each query, so a collector
        // reads whichever store was set last.
        Environment.SetEnvironmentVariable("TECHHUB_STORE", store);
        var agent = new Agent(new UnifiedAgentConfig(Guid.NewGuid(), Guid.NewGuid()));
        var shim = new MainShim(agent, agent.CreateLogger("test"));
        agent.Start();
        // Start raises Started on the stub agent thread; the collector appears some time after, so
        // the test polls for up to five seconds.
        Assert.True(SpinWait.SpinUntil(() => shim.GetShimObject<DDVShimCollector>() is not null, 5000));
        return (shim.GetShimObject<DDVShimCollector>()!, shim);
    }

    private static string At(TimeSpan after, uint load) =>
        $"{{\"datatype\":\"CpuDynamicData\",\"itemId\":\"CPU0\",\"timestamp\":\"{(T0 + after).UtcDateTime:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}\",\"value\":{{\"loadPercentage\":{load}}}}}";

    [Fact]
    public void RetrievalReadsItemsInTheWindowInTimeOrderOrNull()
    {
        var (collector, _) = Collector(At(TimeSpan.FromHours(2), 3), At(TimeSpan.FromHours(1), 2), At(TimeSpan.Zero, 1), At(TimeSpan.FromHours(4.5), 4));

        // The window is half-open, so the item at T0 + 2 h is left out and the other two come
        // oldest first; one hour back from now finds only the T0 + 4.5 h item; an empty window or
        // datatype gives null, not an empty list.
        Assert.Equal(new uint[] { 1, 2 }, collector.RetrieveInfo<CpuDynamicData>(T0, T0.AddHours(2))!.Select(item => item.Value.LoadPercentage));
        Assert.Equal(new uint[] { 4 }, collector.RetrieveInfo<CpuDynamicData>(TimeSpan.FromHours(1))!.Select(item => item.Value.LoadPercentage));
        Assert.Equal(4, collector.RetrieveInfo<CpuDynamicData>()!.Count);
        Assert.Null(collector.RetrieveInfo<CpuDynamicData>(T0.AddHours(3), T0.AddHours(4)));
        Assert.Null(collector.RetrieveInfo<CableInfo, CableEntryData>());
    }

    [Fact]
    public void CollectIsRejectedWhileTheShimIsStopping()
    {
        var (collector, shim) = Collector();
        shim.Unregister();
        var args = new DDVRequestStruct { RequestType = RequestType.Collect, RequestId = (int)DDVLITE_REQUEST.DDVLITE_REQUEST_OS_UPTIME_INFO };

        // After Unregister, a collect request must answer the internal-error code.
        Assert.Equal((int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_FAILURE_INTERNAL_ERROR, CollectionRequestProcessor.CollectionRequestHandler(args, collector));
    }
}
