/*
 * Checks the fixed-size structs written for the profile requests, each joining several datatypes
 * of a device into records. Items are stamped whole seconds after T0, and Since keeps a window
 * time at T0 so tests can place items just before it. Records reads back one request's records as
 * its struct after checking the answer and each size. The cases show which item stamps a record,
 * how items join by item id, how devices are numbered and how samples are grouped into rows.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Torritix.DataVault.DataProfile;

namespace DDVDataCollector.Tests;

public class ProfileRecordTests
{
    // Items are stamped T0 + s seconds: T0, an hour ago, is in the default window.
    private static readonly DateTime T0 = new(DateTime.UtcNow.AddHours(-1).Ticks / 10_000_000 * 10_000_000, DateTimeKind.Utc);

    /// <summary>
    /// The timestamp is written to whole seconds; T0 has no fraction, so Ft gives exactly the
    /// FILETIME the collector reads back.
    /// </summary>
    private static string I(string type, string id, int s, string value) =>
        $"{{\"datatype\":\"{type}\",\"itemId\":\"{id}\",\"timestamp\":\"{T0.AddSeconds(s):s}Z\",\"value\":{{{value.Replace('\'', '"')}}}}}";

    private static ulong Ft(int s) => (ulong)T0.AddSeconds(s).ToFileTimeUtc();

    // A registry window from T0: items stamped before it are left out.
    private static Dictionary<string, long> Since(string name) => new() { [name] = T0.ToFileTimeUtc() };

    /// <summary>
    /// Space-separated ids become one Collect line each, all in a single run.
    /// </summary>
    private static CollectorRun Run(string ids, IDictionary<string, long>? registry, params string[] items) =>
        CollectorRun.Run(string.Concat(ids.Split(' ').Select(id => $"Collect {id}\n")), items, registry);

    // The request's records, each of T's size, once it answered 0.
    private static T[] Records<T>(CollectorRun run, int id) where T : struct
    {
        Assert.Contains($"Collect {id} -> 0\n", run.Output);
        // The positions of this request's records in file order; the size check comes first
        // because Record reads SizeOf(T) bytes.
        var at = Enumerable.Range(0, run.Records.Count).Where(i => run.Records[i].Request == id).ToArray();
        Assert.All(at, i => Assert.Equal(Marshal.SizeOf(typeof(T)), run.Records[i].Bytes.Length));
        return at.Select(run.Record<T>).ToArray();
    }

    [Fact]
    public void HardwareInfoSummaryHoldsTheSystemsValues()
    {
        // The record holds these times as local time with its offset, so the expected UTC text is
        // converted the same way.
        static string Local(string utc) => DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture).UtcDateTime.ToLocalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        var run = CollectorRun.Run("Collect 1\n", new[]
        {
            I("SystemInformation", "SYS", 5, "'manufacturer':'Torritix','model':'L7440','serviceTag':'ABC1234','biosVersion':'1.21.0'"),
            I("CpuStaticInfo", "CPU0", 0, "'name':'Core i7','numberOfCores':10,'maxClockSpeedMhz':5200"),
            I("CpuStaticInfo", "CPU1", 1, "'name':'Other','numberOfCores':4"),
            I("CpuDynamicData", "CPU0", 2, "'currentClockSpeedMhz':2400"), I("CpuDynamicData", "CPU1", 3, "'currentClockSpeedMhz':3100"),
            I("VideoAdapterInfo", "GPU0", 0, "'name':'Iris Xe','driverVersion':'31.0'"),
            I("VideoAdapterInfo", "GPU1", 1, "'name':'Second','driverVersion':'9'"),
            I("MonitorInfo", "MON0", 0, "'name':'a'"), I("MonitorInfo", "MON1", 0, "'name':'b'"),
            I("OsRestartShutdownInfo", "OS", 0, "'lastRestartTime':'2026-06-13T07:30:00Z','lastShutdownTime':'2026-06-12T22:15:00Z'"),
            I("OsBootInfo", "OS", 0, "'lastStartTime':'2026-06-13T07:31:05Z'"), I("SystemboardInfo", "MB", 0, "'eppid':'CN0EPPID'"),
        }, restrictions: "{\"restrictedDatatypes\":[\"FanData\",\"ThermalInfo\"]}");

        // The header carries Ft(5), the SystemInformation item's stamp, and the identity fields
        // come from that item.
        var r = Assert.Single(Records<HardwareInfoSummData>(run, 1));
        Assert.Equal((Ft(5), "Torritix", "L7440", "ABC1234", "1.21.0"), (r.EntryHdr.TimeStamp, r.Manufacturer, r.Model, r.ServiceTag, r.BiosVersion));
        // Name, cores and top speed come from CPU0, the first static item; ProcessorCount counts
        // both static items, and the current speed is that of CPU1, the newer dynamic sample.
        Assert.Equal(("Core i7", 10u, 5200u, 2u, 3100u), (r.CpuName, r.NumberOfCores, r.MaxClockSpeedMhz, r.ProcessorCount, r.CurrentClockSpeedMhz));
        // Two MonitorInfo items give DisplayCount 2, the adapter fields come from GPU0, and the
        // store's restricted datatypes are joined with commas.
        Assert.Equal((2u, "Iris Xe", "31.0", "CN0EPPID", "FanData,ThermalInfo"), (r.DisplayCount, r.VideoAdapterName, r.VideoDriverVersion, r.Eppid, r.RestrictedDatatypes));
        Assert.Equal((Local("2026-06-13T07:31:05Z"), Local("2026-06-13T07:30:00Z"), Local("2026-06-12T22:15:00Z")), (r.LastStart, r.LastRestart, r.LastShutDown));
    }

    [Fact]
    public void CpuInfoDataGivesARecordOfTheCoresBeforeEachTotal()
    {
        static string Load(string id, int s, int load) => I("CpuDynamicData", id, s, $"'loadPercentage':{load}");
        // The CPU1 sample one second before T0 falls outside the window; PC_Cpu_total and
        // Cpu_total both count as totals.
        var run = Run("2", Since("CpuDataEntryPeriodicData"), I("CpuStaticInfo", "CPU0", 0, "'name':'c'"), Load("CPU1", -1, 90),
            Load("CPU0", 1, 10), Load("CPU1", 2, 15), Load("PC_Cpu_total", 3, 13), Load("CPU0", 4, 50), Load("Cpu_total", 5, 49), Load("CPU1", 6, 70));

        // Each total closes a record stamped with its time and holding the core loads seen since
        // the last total, in order: the first has 10 and 15, two cores, average 12 ((10 + 15) / 2
        // truncated) and total 13; the CPU1 sample after the last total gives no record.
        Assert.Equal(new (ulong, string, short, short, short)[] { (Ft(3), "10,15,0", 2, 12, 13), (Ft(5), "50,0,0", 1, 50, 49) }, Records<CpuDataEntryPeriodicData>(run, 2).Select(x =>
            (x.EntryHdr.TimeStamp, string.Join(",", x.PercentProcessorTime.Take(3)), x.NumberOfCores, x.AverageLoadPercentage, x.TotalLoadPercentage)));
    }

    [Fact]
    public void SmartInfoSummaryPrefersNvmeNamesAndCopiesAttributes()
    {
        var run = Run("3", null,
            I("SmartStaticInfo", "D0", 0, "'model':'SATA','serialNumber':'S0','firmwareRevision':'F0'"),
            I("SmartStaticInfo", "D1", 1, "'model':'raw','serialNumber':'raw','firmwareRevision':'raw'"),
            I("NvmeIdentifyControllerData", "D1", 0, "'model':'NVMe','serialNumber':'N1','firmwareRevision':'NF1'"),
            I("SmartDynamicInfo", "D0", 2, "'attributes':'AQID','thresholds':'BAU=','temperature':38"));

        // One record per SmartStaticInfo item, stamped with it and numbered in order; D1 takes its
        // names from its NVMe identify item, D0's dynamic item supplies the temperature and the
        // leading attribute and threshold bytes, and D1, with no dynamic item, keeps zeros.
        Assert.Equal(new[] { (Ft(0), 0u, "SATA", "S0", "F0", 38, "1,2,3,0", "4,5,0"), (Ft(1), 1u, "NVMe", "N1", "NF1", 0, "0,0,0,0", "0,0,0") },
            Records<DiskSmartDataProfile>(run, 3).Select(x => (x.EntryHdr.TimeStamp, x.DiskNumber, x.Model, x.SerialNumber, x.FirmwareRevision,
                x.Temperature, string.Join(",", x.SmartAttributes.Take(4)), string.Join(",", x.SmartThresholdData.Take(3)))));
    }

    [Fact]
    public void BatteryInfoSummaryJoinsLastDayCyclesAndHealthByItemId()
    {
        var run = Run("4", null,
            I("BatteryStaticData", "B0", 0, "'manufacturer':'Sanyo','name':'Primary','designCapacity':54000"),
            I("BatteryStaticData", "B1", 1, "'manufacturer':'LG','name':'Second','designCapacity':42000"),
            I("BatteryDynamicData", "B0", 2, "'cycleCount':120,'fullChargeCapacity':50000"),
            I("BatteryDynamicData", "B1", -2 * 86400, "'cycleCount':999"), I("BatteryAnalyticsData", "B1", 3, "'healthPercentage':91"));

        // B1's cycle count is two days old and stays 0, while B0's sample, inside the last day,
        // fills cycles and capacity; the health of 91 joins B1 by item id. Each record keeps its
        // static item's stamp although a later sample is joined.
        Assert.Equal(new[] { (Ft(0), 0u, "Sanyo", "Primary", 54000u, 120u, 50000u, 0u), (Ft(1), 1u, "LG", "Second", 42000u, 0u, 0u, 91u) },
            Records<BatterySummaryDataProfile>(run, 4).Select(x => (x.EntryHdr.TimeStamp, x.BatteryNumber, x.Manufacturer, x.Name,
                x.DesignCapacity, x.CycleCount, x.FullChargeCapacity, x.HealthPercentage)));
    }

    [Fact]
    public void BluetoothInfoGivesARowPerWindowedSample()
    {
        var run = Run("5", Since("BluetoothSummaryData"),
            I("BluetoothStaticInfo", "BT0", 0, "'name':'Mouse','address':'AA:01'"), I("BluetoothStaticInfo", "BT1", 1, "'name':'Phone'"),
            I("BluetoothStaticInfo", "BT2", 2, "'name':'Buds','address':'AA:03'"),
            I("BluetoothDynamicInfo", "BT1", -1, "'connected':true"), I("BluetoothDynamicInfo", "BT2", 10, "'connected':true"),
            I("BluetoothDynamicInfo", "BT0", 11, "'connected':false"), I("BluetoothDynamicInfo", "BT0", 12, "'connected':true"));

        // Rows go device by device in static order and sample by sample in time, each stamped with
        // its sample; BT1's only sample lies before T0, so it has no row, yet Buds keep index 2.
        Assert.Equal(new[] { (Ft(11), 0u, "Mouse", "AA:01", 0u), (Ft(12), 0u, "Mouse", "AA:01", 1u), (Ft(10), 2u, "Buds", "AA:03", 1u) },
            Records<BluetoothSummaryData>(run, 5).Select(x => (x.EntryHdr.TimeStamp, x.DeviceIndex, x.Name, x.Address, x.Connected)));
    }

    [Fact]
    public void LanAndWlanInfoGiveARowPerSampleOfEachAdapter()
    {
        var run = Run("6 7", null,
            I("LANStaticData", "L0", 0, "'description':'Intel LAN','macAddress':'00-11'"),
            I("LANStaticData", "L1", 1, "'description':'USB LAN','macAddress':'00-22'"),
            I("LANDynamicData", "L1", 2, "'linkSpeedMbps':100,'connected':true"), I("LANDynamicData", "L0", 3, "'linkSpeedMbps':1000,'connected':true"),
            I("LANDynamicData", "L0", 4, "'linkSpeedMbps':0"),
            I("WLANStaticData", "W0", 0, "'description':'AX211','macAddress':'00-33'"),
            I("WLANDynamicData", "W0", 5, "'ssid':'Home','signalQuality':80"), I("WLANDynamicData", "W0", 6, "'ssid':'Cafe','signalQuality':40"));

        // LAN rows run adapter by adapter in static order, L0's two samples before L1's; fields a
        // sample lacks read 0.
        Assert.Equal(new[] { (Ft(3), "Intel LAN", "00-11", 1000u, 1u), (Ft(4), "Intel LAN", "00-11", 0u, 0u), (Ft(2), "USB LAN", "00-22", 100u, 1u) },
            Records<NetworkDataProfile>(run, 6).Select(x => (x.EntryHdr.TimeStamp, x.Description, x.MacAddress, x.LinkSpeedMbps, x.Connected)));
        // The WLAN request gives one row per sample of W0, each with its own SSID and signal
        // quality.
        Assert.Equal(new[] { (Ft(5), "AX211", "00-33", "Home", 80u), (Ft(6), "AX211", "00-33", "Cafe", 40u) },
            Records<NetworkDataProfile>(run, 7).Select(x => (x.EntryHdr.TimeStamp, x.Description, x.MacAddress, x.Ssid, x.SignalQuality)));
    }

    [Fact]
    public void BiosLogHoldsTheWindowedEntriesOfAllFourKinds()
    {
        var run = Run("8", Since("LastBiosLogEntryTimeStamp"),
            I("PowerBiosLog", "P", -1, "'code':99"), I("PowerBiosLog", "P", 0, "'code':1,'description':'AC on'"),
            I("PowerBiosLog", "P", 1, "'code':2,'description':'AC off'"), I("ProgressBiosLog", "G", 2, "'code':16,'description':'POST'"),
            I("ThermalBiosLog", "T", 3, "'code':7,'description':'Hot'"), I("BiosLedBiosLog", "L", 4, "'code':9,'description':'Blink'"));

        // The entry before T0 is dropped and the one stamped exactly at T0 kept; the sub code
        // gives the kind: Power 1, Progress 2, Thermal 3, BiosLed 4.
        Assert.Equal(new[] { (Ft(0), 1u, 1u, "AC on"), (Ft(1), 1u, 2u, "AC off"), (Ft(2), 2u, 16u, "POST"), (Ft(3), 3u, 7u, "Hot"), (Ft(4), 4u, 9u, "Blink") },
            Records<BiosLogDataProfile>(run, 8).Select(x => (x.EntryHdr.TimeStamp, x.EntryHdr.SubCode, x.Code, x.Description)));
    }

    [Theory]
    [InlineData("PowerBiosLog", 1u)]
    [InlineData("ProgressBiosLog", 2u)]
    [InlineData("ThermalBiosLog", 3u)]
    [InlineData("BiosLedBiosLog", 4u)]
    public void BiosLogSucceedsWithEntriesOfOneKindOnly(string kind, uint subCode)
    {
        // A store holding one kind only still answers 0 with a single record.
        var r = Assert.Single(Records<BiosLogDataProfile>(Run("8", null, I(kind, "X", 0, "'code':5")), 8));
        Assert.Equal((subCode, 5u), (r.EntryHdr.SubCode, r.Code));
    }

    [Fact]
    public void StorageInfoSummaryJoinsFreeSpaceByItemId()
    {
        var run = Run("10", null,
            I("LogicalDriveStaticInfo", "VC", 0, "'name':'C:','fileSystem':'NTFS','sizeBytes':512110190592"),
            I("LogicalDriveStaticInfo", "VD", 1, "'name':'D:','fileSystem':'exFAT','sizeBytes':64000000000"),
            I("LogicalDriveDynamicInfo", "VC", 5, "'freeBytes':123456789012"));

        // Unlike disk and battery records, a drive record takes its free-space sample's stamp when
        // it has one: C: is stamped Ft(5), while D:, with none, keeps its static stamp and free
        // space 0.
        Assert.Equal(new[] { (Ft(5), 0u, "C:", "NTFS", 512110190592ul, 123456789012ul), (Ft(1), 1u, "D:", "exFAT", 64000000000ul, 0ul) },
            Records<LogicalDriveSummaryData>(run, 10).Select(x => (x.EntryHdr.TimeStamp, x.LogicalDriveIndex, x.Name, x.FileSystem, x.SizeBytes, x.FreeBytes)));
    }

    [Theory]
    [InlineData("Nvidia", 11, "NvidiaPerfDataProfile")]
    [InlineData("Amd", 13, "AtiPerfDataProfile")]
    public void GraphicCasesSplitSamplesAtGpuIndexZeroAndSumUpEveryGpu(string vendor, int id, string windowKey)
    {
        // The samples are listed out of time order in the store: they are taken in time order.
        var run = Run($"{id} {id + 1}", Since(windowKey), new[] { ("G0", -1, "99"), ("G1", 1, "5,'memoryUtilization':1,'temperature':-2"),
                ("G0", 0, "55,'memoryUtilization':30,'temperature':61"), ("G0", 2, "20"), ("G0", 4, "30"), ("G1", 3, "21") }
            .Select(x => I($"{vendor}GraphicDynamicInfo", x.Item1, x.Item2, "'gpuUtilization':" + x.Item3))
            .Append(I($"{vendor}GraphicStaticInfo", "G0", 0, "'name':'X1','driverVersion':'551.2','memoryMb':4096"))
            .Append(I($"{vendor}GraphicStaticInfo", "G1", 1, "'name':'X2','driverVersion':'552.1','memoryMb':8192")).ToArray());

        // In time order the samples run G0@0, G1@1, G0@2, G1@3, G0@4; each G0 sample, the first
        // GPU, opens a record stamped with its last sample and counting its samples, so the last
        // holds one GPU; the G0 sample before T0 is dropped and missing fields read 0.
        Assert.Equal(new[] { (Ft(1), 2u, "(55, 30, 61)(5, 1, -2)"), (Ft(3), 2u, "(20, 0, 0)(21, 0, 0)"), (Ft(4), 1u, "(30, 0, 0)(0, 0, 0)") }, id == 11
            ? Records<NvidiaPerfDataProfile>(run, 11).Select(x => (x.EntryHdr.TimeStamp, x.GpuCount, string.Concat(x.GpuData.Take(2).Select(g => (g.GpuUtilization, g.MemoryUtilization, g.Temperature)))))
            : Records<AtiPerfDataProfile>(run, 13).Select(x => (x.EntryHdr.TimeStamp, x.GpuCount, string.Concat(x.GpuData.Take(2).Select(g => (g.GpuUtilization, g.MemoryUtilization, g.Temperature))))));
        // The summary request writes one record holding both static items in order, stamped with
        // the later of them.
        Assert.Equal(new[] { (Ft(1), 2u, "(X1, 551.2, 4096)(X2, 552.1, 8192)") }, id == 11
            ? Records<NvidiaPerfSummaryDataProfile>(run, 12).Select(x => (x.EntryHdr.TimeStamp, x.GpuCount, string.Concat(x.GpuInfo.Take(2).Select(g => (g.Name, g.DriverVersion, g.MemoryMb)))))
            : Records<AtiPerfSummaryDataProfile>(run, 14).Select(x => (x.EntryHdr.TimeStamp, x.GpuCount, string.Concat(x.GpuInfo.Take(2).Select(g => (g.Name, g.DriverVersion, g.MemoryMb))))));
    }

    [Fact]
    public void DisksAndDrivesAreNumberedByFirstSeenItemId()
    {
        var run = Run("3 10", null,
            I("SmartStaticInfo", "", 0, "'model':'none'"), I("SmartStaticInfo", "Zeta", 1, "'model':'Z'"),
            I("SmartStaticInfo", "Alpha", 2, "'model':'A'"), I("SmartStaticInfo", "Zeta", 3, "'model':'Z2'"),
            I("LogicalDriveStaticInfo", "", 0, "'name':'none'"), I("LogicalDriveStaticInfo", "VolZ", 1, "'name':'Z:'"),
            I("LogicalDriveStaticInfo", "VolA", 2, "'name':'A:'"));

        // The item with an empty id gives no record; Zeta, seen first, is disk 0 and keeps that
        // number when seen again, and Alpha is 1.
        Assert.Equal(new[] { (0u, "Z"), (1u, "A"), (0u, "Z2") }, Records<DiskSmartDataProfile>(run, 3).Select(x => (x.DiskNumber, x.Model)));
        Assert.Equal(new[] { (0u, "Z:"), (1u, "A:") }, Records<LogicalDriveSummaryData>(run, 10).Select(x => (x.LogicalDriveIndex, x.Name)));
    }

    [Fact]
    public void InstalledApplicationsGiveOneRowPerName()
    {
        const string System = ",'systemComponent':true";
        var run = Run("21", null, new[] { "'name':'Dup','version':'1'" + System, "'version':'nameless'",
                "'name':'Solo','version':'s','publisher':'P'" + System, "'name':'Dup','version':'2','publisher':'Q'", "'name':'Dup','version':'3'",
                "'name':'Twin','version':'a'" + System, "'name':'Twin','version':'b'" + System }
            .Select((value, s) => I("InstalledApplicationInfo", $"A{s}", s, value)).ToArray());

        // Each name gives one row and the nameless item none; for Dup the row is its version 2
        // item, stamped Ft(3), and for Twin the first of its two items.
        Assert.Equal(new[] { (Ft(3), "Dup", "2", "Q", 0u, 0x10u), (Ft(2), "Solo", "s", "P", 1u, 0x10010u), (Ft(5), "Twin", "a", "", 1u, 0x20010u) },
            Records<ApplicationSummaryDataProfile>(run, 21).Select(x => (x.EntryHdr.TimeStamp, x.Name, x.Version, x.Publisher, x.SystemComponent, x.EntryHdr.SubCode)));
    }

    [Fact]
    public void EveryCaseAnswersNoDataFoundWithAnEmptyStore()
    {
        var ids = new[] { 1, 2, 3, 4, 5, 6, 7, 8, 10, 11, 12, 13, 14, 21 };
        // Every profile id in one run on an empty store must answer 2 and write no record.
        var run = Run(string.Join(" ", ids), null);

        Assert.All(ids, id => Assert.Contains($"Collect {id} -> 2\n", run.Output));
        Assert.Empty(run.Records);
    }
}
