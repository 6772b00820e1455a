/*
 * Copies fields of the TechHub datatypes into the fixed-layout data profile records, each parser
 * writing into a record passed by ref so that the caller's struct is filled in place. Parsers that
 * take a timestamp first call Stamp, which writes the record's marshalled size and the time into
 * its header. Items that come in several instances, such as disks, drives or GPUs, get a small
 * number from one of the static index caches, keyed by ItemId and handed out in order of first
 * sight. Several parsers add to a record over more calls, so the caller must keep the same record
 * between them.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Datatypes.DeviceQuery;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile;

/// <summary>
/// Fills the data profile records from the TechHub datatypes. A parser that gets a timestamp also
/// sets the record's size and time in its header.
/// </summary>
public static class DataProfileParserExtension
{
    /// <summary>
    /// Gives local time with its UTC offset, such as +02:00, at the end; the T is quoted so that it
    /// is written as a literal character.
    /// </summary>
    private const string Iso8601WithTimeZone = "yyyy-MM-dd'T'HH:mm:sszzz";

    /// <summary>
    /// The caches are static and shared by all callers; an index lasts until its cache is cleared,
    /// after which numbering starts again at 0.
    /// </summary>
    private static readonly Dictionary<ItemId, uint> DiskNumberIndexCache = new();
    private static readonly Dictionary<ItemId, uint> BatteryNumberIndexCache = new();
    private static readonly Dictionary<ItemId, uint> LogicalDriveIndexCache = new();
    private static readonly Dictionary<ItemId, uint> NvidiaGraphicDynamicIndexCache = new();
    private static readonly Dictionary<ItemId, uint> AmdGraphicDynamicIndexCache = new();

    private static void Stamp<T>(ref DataEntryHeader header, ulong timeStamp) where T : struct
    {
        // Marshal.SizeOf gives the unmanaged size of T, padding included; for
        // CpuDataEntryPeriodicData that is 16 header bytes, 256 load bytes and three shorts, 278
        // bytes rounded up to 280 for the 8-byte alignment of the header's ulong.
        header.Size = (uint)Marshal.SizeOf(typeof(T));
        header.TimeStamp = timeStamp;
    }

    /// <summary>The index cached for the item, or the next free one for an item not seen yet; false for no ItemId.</summary>
    private static bool GetIndexByItemID(Dictionary<ItemId, uint> cache, ItemId? itemId, out uint index)
    {
        // index is 0 whenever false is returned, so callers must check the result before using the
        // index.
        index = 0;
        // An ItemId with a null or empty Id gets no index and is not added to the cache.
        if (itemId is null || string.IsNullOrEmpty(itemId.Id))
        {
            return false;
        }
        if (!cache.TryGetValue(itemId, out index))
        {
            // The next index is the cache's current size, so indices run 0, 1, 2 in order of first
            // sight; items A, B, A get 0, 1, 0.
            index = (uint)cache.Count;
            cache[itemId] = index;
        }
        return true;
    }

    /// <summary>
    /// Each wrapper uses its own cache, so a disk and a battery can both get index 0.
    /// </summary>
    public static bool GetDiskNumberByItemID(ItemId itemId, out uint diskNumber) => GetIndexByItemID(DiskNumberIndexCache, itemId, out diskNumber);
    public static bool GetBatteryNumberByItemID(ItemId itemId, out uint batteryNumber) => GetIndexByItemID(BatteryNumberIndexCache, itemId, out batteryNumber);
    public static bool GetLogicalDriveIndexByItemID(ItemId itemId, out uint index) => GetIndexByItemID(LogicalDriveIndexCache, itemId, out index);
    public static bool GetNvidiaPerfDynamicIndexByItemID(ItemId itemId, out uint index) => GetIndexByItemID(NvidiaGraphicDynamicIndexCache, itemId, out index);
    public static bool GetAmdGraphicDynamicIndexByItemID(ItemId itemId, out uint index) => GetIndexByItemID(AmdGraphicDynamicIndexCache, itemId, out index);

    public static void CleanDiskNumberIndexCache() => DiskNumberIndexCache.Clear();
    public static void CleanLogicalDriveIndexCache() => LogicalDriveIndexCache.Clear();
    public static void CleanNvidiaGraphicDynamicIndexCache() => NvidiaGraphicDynamicIndexCache.Clear();
    public static void CleanAmdGraphicDynamicIndexCache() => AmdGraphicDynamicIndexCache.Clear();

    #region hardware info summary
    /// <summary>
    /// Within the summary record only this parser stamps the header; the other summary parsers add
    /// their fields to the same record.
    /// </summary>
    public static void ParseGenericSystemInfo(ref HardwareInfoSummData data, SystemInformation info, ulong timeStamp)
    {
        Stamp<HardwareInfoSummData>(ref data.EntryHdr, timeStamp);
        data.Manufacturer = info.Manufacturer;
        data.Model = info.Model;
        data.ServiceTag = info.ServiceTag;
        data.BiosVersion = info.BiosVersion;
    }

    public static void ParseCpuStaticInfo(ref HardwareInfoSummData data, CpuStaticInfo info)
    {
        data.CpuName = info.Name;
        data.NumberOfCores = info.NumberOfCores;
        data.MaxClockSpeedMhz = info.MaxClockSpeedMhz;
    }

    /// <summary>Counts the processor and keeps the highest current clock speed.</summary>
    public static void ParseProcessorInfo(ref HardwareInfoSummData data, ItemId? deviceId, CpuStaticInfo? info, CpuDynamicData? dynamicData)
    {
        // Adds one per call, so ProcessorCount equals the number of calls made on this record. The
        // clock speed keeps the highest value seen, and a missing dynamic sample counts as 0, so
        // 2400, then 3100, then none leaves 3100.
        data.ProcessorCount++;
        data.CurrentClockSpeedMhz = Math.Max(data.CurrentClockSpeedMhz, dynamicData?.CurrentClockSpeedMhz ?? 0);
    }

    public static void ParseDisplayCountInfo(ref HardwareInfoSummData data, uint displayCount) => data.DisplayCount = displayCount;

    public static void ParseVideoAdapterInfo(ref HardwareInfoSummData data, VideoAdapterInfo? info)
    {
        // A missing adapter writes empty strings for both fields.
        data.VideoAdapterName = info?.Name ?? string.Empty;
        data.VideoDriverVersion = info?.DriverVersion ?? string.Empty;
    }

    /// <summary>The time as local ISO 8601 text with its offset; empty when unknown.</summary>
    private static string FormatOsTime(Timestamp? time) =>
        time?.ToDateTime().ToLocalTime().ToString(Iso8601WithTimeZone, CultureInfo.InvariantCulture) ?? string.Empty;

    public static void ParseOsRestartShutdownInfo(ref HardwareInfoSummData data, OsRestartShutdownInfo? info)
    {
        // A null info or a null time gives an empty string; each time is converted from UTC to the
        // machine's local zone before it is formatted.
        data.LastRestart = FormatOsTime(info?.LastRestartTime);
        data.LastShutDown = FormatOsTime(info?.LastShutdownTime);
    }

    public static void ParseOsBootInfo(ref HardwareInfoSummData data, OsBootInfo? info) => data.LastStart = FormatOsTime(info?.LastStartTime);

    /// <summary>
    /// A missing systemboard record leaves Eppid empty.
    /// </summary>
    public static void ParseEPPIDFromSystemboardInfo(ref HardwareInfoSummData data, SystemboardInfo? info) => data.Eppid = info?.Eppid ?? string.Empty;

    /// <summary>
    /// Names are joined by commas without spaces; null restrictions give an empty string, and the
    /// ANSI field keeps at most 255 characters of the result.
    /// </summary>
    public static void ParseDatatypeRestrictionsInfo(ref HardwareInfoSummData data, DatatypeRestrictions? restrictions) =>
        data.RestrictedDatatypes = string.Join(",", restrictions?.RestrictedDatatypes ?? Enumerable.Empty<string>());
    #endregion hardware info summary

    #region cpu
    /// <summary>Writes the core's load at its position, adds it to the list and counts the core.</summary>
    public static void ParseCpuData(ref CpuDataEntryPeriodicData data, StampedDatatypeItem<CpuDynamicData> cpu, CpuStaticInfo? info, ref int coreNumber, List<int> loadPercentageList)
    {
        // coreNumber is the next free slot and must stay below 256. PercentProcessorTime must
        // already hold 256 bytes, because a default struct leaves the array null.
        data.PercentProcessorTime[coreNumber] = (byte)cpu.Value.LoadPercentage;
        loadPercentageList.Add((int)cpu.Value.LoadPercentage);
        // coreNumber is passed by ref so that the caller's counter moves on; after cores 0 to 3 it
        // is 4, which is the core count for ParseCpuTotalData.
        coreNumber++;
    }

    public static void ParseCpuTotalData(ref CpuDataEntryPeriodicData data, StampedDatatypeItem<CpuDynamicData> cpu, short numberOfCores, short averageLoadPercentage)
    {
        // The total sample's timestamp stamps the record, as a Windows file time counted in
        // 100-nanosecond ticks.
        Stamp<CpuDataEntryPeriodicData>(ref data.EntryHdr, (ulong)cpu.Timestamp.ToFileTime());
        data.NumberOfCores = numberOfCores;
        data.AverageLoadPercentage = averageLoadPercentage;
        data.TotalLoadPercentage = (short)cpu.Value.LoadPercentage;
    }
    #endregion cpu

    #region disk and battery
    /// <summary>NVMe identify data, where the disk has it, names the disk rather than its SMART data.</summary>
    public static void ParseDiskSmartBasicInfo(ref DiskSmartDataProfile data, SmartStaticInfo info, NvmeIdentifyControllerData? nvmeInfo, ulong timeStamp, uint diskNumber)
    {
        Stamp<DiskSmartDataProfile>(ref data.EntryHdr, timeStamp);
        data.DiskNumber = diskNumber;
        // Each field falls back to its SMART value on its own, so a null nvmeInfo takes all three
        // from SMART.
        data.Model = nvmeInfo?.Model ?? info.Model;
        data.SerialNumber = nvmeInfo?.SerialNumber ?? info.SerialNumber;
        data.FirmwareRevision = nvmeInfo?.FirmwareRevision ?? info.FirmwareRevision;
    }

    public static void ParseDiskSmartAttributeInfo(ref DiskSmartDataProfile data, SmartDynamicInfo info)
    {
        // Copies no more bytes than either side holds. Longer SMART data is cut at 512 bytes, and
        // shorter data leaves the rest of the buffer as it was. Both record arrays must already
        // hold 512 bytes.
        var attributes = info.Attributes.ToByteArray();
        var thresholds = info.Thresholds.ToByteArray();
        Array.Copy(attributes, data.SmartAttributes, Math.Min(attributes.Length, data.SmartAttributes.Length));
        Array.Copy(thresholds, data.SmartThresholdData, Math.Min(thresholds.Length, data.SmartThresholdData.Length));
        data.Temperature = info.Temperature;
    }

    public static void ParseBatteryStaticData(ref BatterySummaryDataProfile data, BatteryStaticData info, ulong timeStamp, uint batteryNumber)
    {
        Stamp<BatterySummaryDataProfile>(ref data.EntryHdr, timeStamp);
        data.BatteryNumber = batteryNumber;
        data.Manufacturer = info.Manufacturer;
        data.Name = info.Name;
        data.DesignCapacity = info.DesignCapacity;
    }

    public static void ParseBatteryCycleCountData(ref BatterySummaryDataProfile data, BatteryDynamicData info)
    {
        data.CycleCount = info.CycleCount;
        data.FullChargeCapacity = info.FullChargeCapacity;
    }

    public static void ParseBatteryAnalyticsData(ref BatterySummaryDataProfile data, BatteryAnalyticsData info) => data.HealthPercentage = info.HealthPercentage;
    #endregion disk and battery

    #region network
    public static void ParseBluetoothStaticInfo(ref BluetoothSummaryData data, uint deviceIndex, BluetoothStaticInfo info, ulong timeStamp)
    {
        Stamp<BluetoothSummaryData>(ref data.EntryHdr, timeStamp);
        data.DeviceIndex = deviceIndex;
        data.Name = info.Name;
        data.Address = info.Address;
    }

    /// <summary>
    /// Restamps the header, so the record's time is that of whichever sample was parsed last.
    /// </summary>
    public static void ParseBluetoothDynamicInfo(ref BluetoothSummaryData data, uint deviceIndex, BluetoothDynamicInfo info, ulong timeStamp)
    {
        Stamp<BluetoothSummaryData>(ref data.EntryHdr, timeStamp);
        data.DeviceIndex = deviceIndex;
        // The bool becomes 1 or 0 because the record field is a uint.
        data.Connected = info.Connected ? 1u : 0u;
    }

    /// <summary>
    /// LAN and WLAN share NetworkDataProfile, and each parser sets only its own fields and restamps
    /// the header. A static parse and a dynamic parse can therefore fill one record, whose time is
    /// that of the later call.
    /// </summary>
    public static void ParseLANStaticData(ref NetworkDataProfile data, LANStaticData info, ulong timeStamp)
    {
        Stamp<NetworkDataProfile>(ref data.EntryHdr, timeStamp);
        data.Description = info.Description;
        data.MacAddress = info.MacAddress;
    }

    public static void ParseLANDynamicData(ref NetworkDataProfile data, LANDynamicData info, ulong timeStamp)
    {
        Stamp<NetworkDataProfile>(ref data.EntryHdr, timeStamp);
        data.LinkSpeedMbps = info.LinkSpeedMbps;
        data.Connected = info.Connected ? 1u : 0u;
    }

    public static void ParseWLANStaticData(ref NetworkDataProfile data, WLANStaticData info, ulong timeStamp)
    {
        Stamp<NetworkDataProfile>(ref data.EntryHdr, timeStamp);
        data.Description = info.Description;
        data.MacAddress = info.MacAddress;
    }

    public static void ParseWLANDynamicData(ref NetworkDataProfile data, WLANDynamicData info, ulong timeStamp)
    {
        Stamp<NetworkDataProfile>(ref data.EntryHdr, timeStamp);
        data.Ssid = info.Ssid;
        data.SignalQuality = info.SignalQuality;
    }
    #endregion network

    #region bios log
    /// <summary>
    /// kind goes into the header's SubCode as 1 to 4, as the four wrappers below pass it, so one
    /// record type carries every BIOS log kind.
    /// </summary>
    private static void ParseBiosLog(ref BiosLogDataProfile data, uint kind, uint code, string description, ulong timeStamp)
    {
        Stamp<BiosLogDataProfile>(ref data.EntryHdr, timeStamp);
        // SubCode is set after Stamp, which writes only Size and TimeStamp.
        data.EntryHdr.SubCode = kind;
        data.Code = code;
        data.Description = description;
    }

    public static void ParsePowerBiosLog(ref BiosLogDataProfile data, PowerBiosLog log, ulong timeStamp) => ParseBiosLog(ref data, 1, log.Code, log.Description, timeStamp);
    public static void ParseProgressBiosLog(ref BiosLogDataProfile data, ProgressBiosLog log, ulong timeStamp) => ParseBiosLog(ref data, 2, log.Code, log.Description, timeStamp);
    public static void ParseThermalBiosLog(ref BiosLogDataProfile data, ThermalBiosLog log, ulong timeStamp) => ParseBiosLog(ref data, 3, log.Code, log.Description, timeStamp);
    public static void ParseBiosLedBiosLog(ref BiosLogDataProfile data, BiosLedBiosLog log, ulong timeStamp) => ParseBiosLog(ref data, 4, log.Code, log.Description, timeStamp);
    #endregion bios log

    #region storage
    public static void ParseLogicalDriveStaticInfo(ref LogicalDriveSummaryData data, LogicalDriveStaticInfo info, ulong timeStamp, uint logicalDriveIndex)
    {
        Stamp<LogicalDriveSummaryData>(ref data.EntryHdr, timeStamp);
        data.LogicalDriveIndex = logicalDriveIndex;
        data.Name = info.Name;
        data.FileSystem = info.FileSystem;
        data.SizeBytes = info.SizeBytes;
    }

    public static void ParseLogicalDriveDynamicInfo(ref LogicalDriveSummaryData data, LogicalDriveDynamicInfo info, ulong timeStamp)
    {
        // Only FreeBytes is written, so the static fields stay as an earlier
        // ParseLogicalDriveStaticInfo left them on the same record.
        Stamp<LogicalDriveSummaryData>(ref data.EntryHdr, timeStamp);
        data.FreeBytes = info.FreeBytes;
    }
    #endregion storage

    #region graphics
    public static void ParseNvidiaPerfDynamicInfo(ref NvidiaPerfDataProfile data, NvidiaGraphicDynamicInfo info, ulong timeStamp, uint index)
    {
        Stamp<NvidiaPerfDataProfile>(ref data.EntryHdr, timeStamp);
        // GpuCount grows to one past the highest index seen, so indices 2 then 0 on a zeroed
        // record give 3, with slot 1 left at its default. index must be below the 64 slots of
        // GpuData, and the array must already be allocated.
        data.GpuCount = Math.Max(data.GpuCount, index + 1);
        data.GpuData[index] = new NvidiaPerfGpuDataProfile
        {
            GpuUtilization = info.GpuUtilization,
            MemoryUtilization = info.MemoryUtilization,
            Temperature = info.Temperature,
        };
    }

    public static void ParseNvidiaPerfStaticInfo(ref NvidiaPerfSummaryDataProfile data, NvidiaGraphicStaticInfo info, ulong timeStamp, uint index)
    {
        Stamp<NvidiaPerfSummaryDataProfile>(ref data.EntryHdr, timeStamp);
        // Counts GPUs as ParseNvidiaPerfDynamicInfo does, but on the separate summary record and
        // its 64 GpuInfo slots.
        data.GpuCount = Math.Max(data.GpuCount, index + 1);
        data.GpuInfo[index] = new NvidiaInfoGpuDataProfile
        {
            Name = info.Name,
            DriverVersion = info.DriverVersion,
            MemoryMb = info.MemoryMb,
        };
    }

    public static void ParseAmdGraphicDynamicInfo(ref AtiPerfDataProfile data, AmdGraphicDynamicInfo info, ulong timeStamp, uint index)
    {
        Stamp<AtiPerfDataProfile>(ref data.EntryHdr, timeStamp);
        // The AMD parsers fill the Ati profile types with the same count-and-slot scheme as the
        // NVIDIA ones.
        data.GpuCount = Math.Max(data.GpuCount, index + 1);
        data.GpuData[index] = new AtiPerfGpuDataProfile
        {
            GpuUtilization = info.GpuUtilization,
            MemoryUtilization = info.MemoryUtilization,
            Temperature = info.Temperature,
        };
    }

    public static void ParseAmdGraphicStaticInfo(ref AtiPerfSummaryDataProfile data, AmdGraphicStaticInfo info, ulong timeStamp, uint index)
    {
        Stamp<AtiPerfSummaryDataProfile>(ref data.EntryHdr, timeStamp);
        data.GpuCount = Math.Max(data.GpuCount, index + 1);
        data.GpuInfo[index] = new AtiInfoGpuDataProfile
        {
            Name = info.Name,
            DriverVersion = info.DriverVersion,
            MemoryMb = info.MemoryMb,
        };
    }
    #endregion graphics

    /// <summary>
    /// Each application is its own record; when marshalled, the ANSI fields cut the name, version
    /// and publisher at 127, 63 and 127 characters.
    /// </summary>
    public static void ParseInstalledApplicationInfo(ref ApplicationSummaryDataProfile data, InstalledApplicationInfo info, ulong timeStamp)
    {
        Stamp<ApplicationSummaryDataProfile>(ref data.EntryHdr, timeStamp);
        data.Name = info.Name;
        data.Version = info.Version;
        data.Publisher = info.Publisher;
        data.SystemComponent = info.SystemComponent ? 1u : 0u;
    }
}
