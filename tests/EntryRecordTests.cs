/*
 * Checks the records written for the entry requests, each of which stores the items of one
 * datatype as JSON. Types maps a request id to its datatype and Values gives each datatype one
 * value. Check builds a store of items at given ages, runs a Collect per id and compares every
 * record in file order with the expected request id, item FILETIME and value text. The tests
 * differ in which ages an id keeps: all, those after a registry time, those within a day, or none
 * without a BSOD query time.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DDVDataCollector.Tests;

public class EntryRecordTests
{
    // Datatype -> value, written as the collector's JSON formatter writes it back (' for ").
    static readonly Dictionary<string, string> Values = new()
    {
        ["EpsaLog"] = "{ 'testName': 'Memory', 'errorCode': 7 }",
        ["BsodEvent"] = "{ 'bugCheckCode': '0x9F' }",
        ["WERBsodEvent"] = "{ 'reportId': 'R1' }",
        ["ApplicationCrashEvent"] = "{ 'applicationName': 'a.exe' }",
        ["SmiOccurrence"] = "{ 'smiCode': 3, 'count': 4 }",
        ["DiagnosticPerformanceEvent"] = "{ 'eventId': 100 }",
        ["OperatingSystemInfo"] = "{ 'name': 'Win', 'version': '23H2' }",
        ["MonitorInfo"] = "{ 'name': 'Panel' }",
        ["MemoryDynamicInfo"] = "{ 'availableMb': '2048' }",
        ["MemoryStaticInfo"] = "{ 'slotCount': 2 }",
        ["DimmInfo"] = "{ 'slot': 'A' }",
        ["OSSystemPerf"] = "{ 'eventName': 'Boot' }",
        ["BuiltInDisplayInfo"] = "{ 'onBattery': true }",
        ["SecurityProductInfo"] = "{ 'name': 'AV' }",
        ["DriverInfo"] = "{ 'version': '1.2' }",
        ["UpdateInfo"] = "{ 'installed': true }",
        ["PhysicalDiskStaticInfo"] = "{ 'sizeBytes': '512' }",
        ["PhysicalDiskDynamicInfo"] = "{ 'writeBytesPerSecond': '20' }",
        ["CableInfo"] = "{ 'connected': true }",
        ["SmartDynamicInfo"] = "{ 'attributes': 'AQI=', 'temperature': 38 }",
        ["SmartNvmeInfo"] = "{ 'percentageUsed': 3 }",
        ["WWANData"] = "{ 'model': 'LTE' }",
        ["FanData"] = "{ 'speedRpm': 2400 }",
        ["ThermalInfo"] = "{ 'temperature': -5 }",
        ["PowerPlan"] = "{ 'active': true }",
        ["BatteryDynamicData"] = "{ 'cycleCount': 12 }",
        ["ChargerDynamicInfo"] = "{ 'wattage': 65 }",
        ["LidStateChangeEvent"] = "{ 'lidOpen': true }",
    };

    // Request id -> the datatype it reads.
    static readonly Dictionary<int, string> Types = "9 EpsaLog 15 BsodEvent 16 WERBsodEvent 17 ApplicationCrashEvent 18 SmiOccurrence 19 DiagnosticPerformanceEvent 23 OperatingSystemInfo 24 MonitorInfo 25 MemoryDynamicInfo 26 MemoryStaticInfo 27 DimmInfo 28 OSSystemPerf 29 BuiltInDisplayInfo 30 SecurityProductInfo 31 DriverInfo 32 UpdateInfo 33 PhysicalDiskStaticInfo 34 PhysicalDiskDynamicInfo 35 CableInfo 36 SmartDynamicInfo 37 SmartNvmeInfo 38 WWANData 39 FanData 40 FanData 41 ThermalInfo 42 ThermalInfo 43 PowerPlan 44 BatteryDynamicData 45 ChargerDynamicInfo 46 EpsaLog 47 LidStateChangeEvent"
        .Split(' ').Select((w, i) => (w, i)).GroupBy(x => x.i / 2, x => x.w).ToDictionary(g => int.Parse(g.First()), g => g.Last());

    /// <summary>
    /// Unix seconds some hours back, the form these tests use for LastKernCrashTime and
    /// LastWERBsodEventQueryTime, unlike the FILETIMEs of the other registry times.
    /// </summary>
    static long UnixAgo(double hours) => DateTimeOffset.UtcNow.AddHours(-hours).ToUnixTimeSeconds();

    static CollectorRun Run(IEnumerable<int> ids, IEnumerable<string> items, IDictionary<string, long>? registry, int answer)
    {
        var run = CollectorRun.Run(string.Concat(ids.Select(i => $"Collect {i}\n")), items, registry);
        foreach (var id in ids)
            Assert.Contains($"Collect {id} -> {answer}\n", run.Output);
        return run;
    }

    // Each id's datatype gets one item per age (hours); every id must answer 0 and write, oldest
    // first, exactly the items that kept(id, age) lets through: header stamp = item time, JSON = value.
    static void Check(int[] ids, double[] ages, Func<int, double, bool> kept, IDictionary<string, long>? registry = null)
    {
        // Ids sharing a datatype (9 and 46, 39 and 40, 41 and 42) get its items once; ages go
        // oldest first, and the item id is i plus the age.
        var items = ids.Select(i => Types[i]).Distinct().SelectMany(t => ages.OrderByDescending(h => h)
            .Select(h => (t, h, s: CollectorRun.Item(t, "i" + h, TimeSpan.FromHours(h), Values[t].Replace('\'', '"'))))).ToList();
        var run = Run(ids, items.Select(i => i.s), registry, 0);
        // Expected, per id in the given order: the kept items of its datatype, oldest first; since
        // the value text is compared as is, Values must already be in the form the collector
        // writes.
        Assert.Equal(ids.SelectMany(id => items.Where(i => i.t == Types[id] && kept(id, i.h)).Select(i =>
        {
            var m = Regex.Match(i.s, "\"timestamp\":\"(.+?)\",\"value\":(.*)}$");
            return (id, DateTimeOffset.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToFileTime(), m.Groups[2].Value);
        })), run.Records.Select(r =>
        {
            var b = r.Bytes;
            // Each payload is 16 header bytes and 4096 text bytes: a uint32 holding the payload
            // size, a 64-bit timestamp at offset 8, then UTF-8 JSON ending in a zero byte with
            // only zeros after it.
            Assert.Equal(16 + 4096, b.Length);
            Assert.Equal((uint)b.Length, BitConverter.ToUInt32(b, 0));
            var end = Array.IndexOf(b, (byte)0, 16);
            Assert.True(end > 16 && b.Skip(end).All(x => x == 0));
            return (r.Request, BitConverter.ToInt64(b, 8), Encoding.UTF8.GetString(b, 16, end - 16));
        }));
    }

    [Fact]
    public void EveryEntryIdWritesEachItemAsJsonAndAnswersNoDataOnAnEmptyStore()
    {
        var ids = Types.Keys.ToArray();
        var registry = new Dictionary<string, long> { ["LastKernCrashTime"] = UnixAgo(24), ["LastWERBsodEventQueryTime"] = UnixAgo(24) };
        // Both ages lie inside every window, the BSOD times being a day back, so each id writes
        // both items; on an empty store every id answers 2 and writes nothing.
        Check(ids, new[] { 0.2, 0.7 }, (_, _) => true, registry);

        Assert.Empty(Run(ids, Array.Empty<string>(), registry, 2).Records);
    }

    [Fact]
    public void RegistryWindowWritesOnlyItemsAfterEachCasesRegistryTime()
    {
        var hours = new Dictionary<string, double>
        {
            ["LastDataRetrievalTime"] = 2, ["LastBiosLogEntryTimeStamp"] = 4, ["ApplicationCrashEntryData"] = 6,
            ["SmiOccurrenceEntryData"] = 8, ["DiagnosticPerformanceEntryData"] = 10,
        };
        // Ids 9, 17, 18 and 19 read their own registry time and the rest LastDataRetrievalTime; of
        // items 1 to 11 hours old, id 9, whose time is 4 hours back, keeps only the 1 and 3 hour
        // ones.
        string Key(int id) => id switch
        {
            9 => "LastBiosLogEntryTimeStamp", 17 => "ApplicationCrashEntryData", 18 => "SmiOccurrenceEntryData",
            19 => "DiagnosticPerformanceEntryData", _ => "LastDataRetrievalTime",
        };
        Check(new[] { 9, 17, 18, 19, 25, 28, 29, 34, 36, 37, 39, 41, 44, 47 }, new double[] { 1, 3, 5, 7, 9, 11 },
            (id, h) => h < hours[Key(id)], hours.ToDictionary(k => k.Key, k => CollectorRun.FileTimeAgo(TimeSpan.FromHours(k.Value))));
    }

    /// <summary>
    /// With no registry time ids 40 and 42 keep the 1-hour item and skip the 48-hour one.
    /// </summary>
    [Fact]
    public void OneDayWindowSkipsAnItemTwoDaysOld() =>
        Check(new[] { 40, 42 }, new double[] { 48, 1 }, (_, h) => h < 24);

    /// <summary>
    /// These ids write an item 72 hours old: no window applies to them.
    /// </summary>
    [Fact]
    public void NoWindowWritesAnItemThreeDaysOld() =>
        Check(new[] { 23, 24, 26, 27, 30, 31, 32, 33, 35, 38, 43, 45, 46 }, new double[] { 72 }, (_, _) => true);

    [Fact]
    public void BsodEventsAnswerNoDataWithoutTheirRegistryTimeAndThenWriteEventsAfterIt()
    {
        // Without the two registry times a 1-hour-old event still answers 2; with both 3 hours
        // back, of events 5 and 1 hours old only the newer is written.
        var items = new[] { "BsodEvent", "WERBsodEvent" }.Select(t => CollectorRun.Item(t, "i", TimeSpan.FromHours(1), Values[t].Replace('\'', '"')));
        Assert.Empty(Run(new[] { 15, 16 }, items, null, 2).Records);

        Check(new[] { 15, 16 }, new double[] { 5, 1 }, (_, h) => h < 3,
            new Dictionary<string, long> { ["LastKernCrashTime"] = UnixAgo(3), ["LastWERBsodEventQueryTime"] = UnixAgo(3) });
    }
}
