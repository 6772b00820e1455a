/*
 * Declares the records as sequential structs that each start with a DataEntryHeader. Strings are
 * ANSI ByValTStr fields and arrays are ByValArray fields, so a record marshals to the same size
 * whatever it holds. Text longer than a field is cut to the field's size less one, which is left
 * for the terminating null. Each embedded array must have exactly its SizeConst elements when it
 * is marshalled, or StructureToPtr throws.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile;

// The fixed-layout records that the native service stores; each begins with its header, whose Size
// the native side reads first.

[StructLayout(LayoutKind.Sequential)]
public struct DataEntryHeader
{
    /// <summary>
    /// The header is 16 bytes: two uints, then a ulong at offset 8, with no padding; Size is the
    /// full record's marshalled size, header included, as Stamp and SetData write it.
    /// </summary>
    public uint Size;
    /// <summary>
    /// SubCode stays 0 except on BIOS log records, which keep their kind in it.
    /// </summary>
    public uint SubCode;
    /// <summary>
    /// Where a parser derives it from a DateTimeOffset, this is a Windows file time; otherwise it
    /// is whatever value the caller passes.
    /// </summary>
    public ulong TimeStamp;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct HardwareInfoSummData
{
    public DataEntryHeader EntryHdr;
    /// <summary>
    /// Each 64-character field holds up to 63 ANSI characters plus the null.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceTag;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string BiosVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string CpuName;
    public uint NumberOfCores;
    public uint MaxClockSpeedMhz;
    public uint ProcessorCount;
    public uint CurrentClockSpeedMhz;
    public uint DisplayCount;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string VideoAdapterName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string VideoDriverVersion;
    /// <summary>
    /// The three OS times are ISO 8601 text with an offset, 25 characters long, so they fit in 32.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string LastStart;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string LastRestart;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string LastShutDown;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Eppid;
    /// <summary>
    /// The comma-joined restricted datatype names are cut at 255 characters.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string RestrictedDatatypes;
}

[StructLayout(LayoutKind.Sequential)]
public struct CpuDataEntryPeriodicData
{
    public DataEntryHeader EntryHdr;
    /// <summary>
    /// One load byte per core, indexed by core number; marshalling needs this array at exactly 256
    /// bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] PercentProcessorTime;
    public short NumberOfCores;
    public short AverageLoadPercentage;
    public short TotalLoadPercentage;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct DiskSmartDataProfile
{
    public DataEntryHeader EntryHdr;
    public uint DiskNumber;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string SerialNumber;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FirmwareRevision;
    /// <summary>
    /// SMART attribute and threshold bytes are copied in raw; ParseDiskSmartAttributeInfo keeps
    /// these arrays at 512 bytes by copying into them instead of replacing them.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)] public byte[] SmartAttributes;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)] public byte[] SmartThresholdData;
    public int Temperature;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct BatterySummaryDataProfile
{
    public DataEntryHeader EntryHdr;
    public uint BatteryNumber;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    public uint DesignCapacity;
    public uint CycleCount;
    public uint FullChargeCapacity;
    public uint HealthPercentage;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct BluetoothSummaryData
{
    public DataEntryHeader EntryHdr;
    public uint DeviceIndex;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Address;
    /// <summary>
    /// 1 when connected, else 0, as the parsers convert the bool.
    /// </summary>
    public uint Connected;
}

/// <summary>A LAN or WLAN sample with its adapter's static data.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct NetworkDataProfile
{
    public DataEntryHeader EntryHdr;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string MacAddress;
    /// <summary>
    /// The LAN parsers fill the link speed and the WLAN parsers fill the SSID and signal quality;
    /// the other kind's fields keep their earlier values.
    /// </summary>
    public uint LinkSpeedMbps;
    public uint Connected;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Ssid;
    public uint SignalQuality;
}

/// <summary>A BIOS log entry; the header's SubCode tells its kind (1 power, 2 progress, 3 thermal, 4 LED).</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct BiosLogDataProfile
{
    public DataEntryHeader EntryHdr;
    public uint Code;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct LogicalDriveSummaryData
{
    public DataEntryHeader EntryHdr;
    public uint LogicalDriveIndex;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FileSystem;
    /// <summary>
    /// SizeBytes comes from the static info and FreeBytes from the dynamic info.
    /// </summary>
    public ulong SizeBytes;
    public ulong FreeBytes;
}

[StructLayout(LayoutKind.Sequential)]
public struct NvidiaPerfGpuDataProfile
{
    public uint GpuUtilization;
    public uint MemoryUtilization;
    public int Temperature;
}

[StructLayout(LayoutKind.Sequential)]
public struct NvidiaPerfDataProfile
{
    public DataEntryHeader EntryHdr;
    /// <summary>
    /// GpuCount is one past the highest slot written, so it counts the slots from 0 up to that one.
    /// </summary>
    public uint GpuCount;
    /// <summary>
    /// Each slot is 12 bytes, so the array takes 768 bytes and the record 16 + 4 + 768 = 788,
    /// padded to 792.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public NvidiaPerfGpuDataProfile[] GpuData;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct NvidiaInfoGpuDataProfile
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DriverVersion;
    public uint MemoryMb;
}

[StructLayout(LayoutKind.Sequential)]
public struct NvidiaPerfSummaryDataProfile
{
    public DataEntryHeader EntryHdr;
    public uint GpuCount;
    /// <summary>
    /// Each slot is 64 + 32 ANSI bytes and a uint, 100 bytes in all, and ParseNvidiaPerfStaticInfo
    /// fills them.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public NvidiaInfoGpuDataProfile[] GpuInfo;
}

[StructLayout(LayoutKind.Sequential)]
public struct AtiPerfGpuDataProfile
{
    public uint GpuUtilization;
    public uint MemoryUtilization;
    public int Temperature;
}

[StructLayout(LayoutKind.Sequential)]
public struct AtiPerfDataProfile
{
    /// <summary>
    /// Has the same layout as NvidiaPerfDataProfile and holds the AMD GPU samples.
    /// </summary>
    public DataEntryHeader EntryHdr;
    public uint GpuCount;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public AtiPerfGpuDataProfile[] GpuData;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct AtiInfoGpuDataProfile
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DriverVersion;
    public uint MemoryMb;
}

[StructLayout(LayoutKind.Sequential)]
public struct AtiPerfSummaryDataProfile
{
    public DataEntryHeader EntryHdr;
    public uint GpuCount;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public AtiInfoGpuDataProfile[] GpuInfo;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct ApplicationSummaryDataProfile
{
    public DataEntryHeader EntryHdr;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Version;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Publisher;
    /// <summary>
    /// 1 for a system component, else 0.
    /// </summary>
    public uint SystemComponent;
}
