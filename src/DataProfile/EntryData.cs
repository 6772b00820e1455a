/*
 * Gives every entry type a shared record: a header plus the item's protobuf value as JSON in a
 * 4096-byte UTF-8 buffer. SetData builds the record, and StructureToPtr writes it into unmanaged
 * memory, which must hold at least GetStructureSize bytes. The sealed subclasses add no members;
 * they only give each entry kind its own type for the collector's generic RetrieveInfo.
 */
using System.Runtime.InteropServices;
using System.Text;
using Google.Protobuf;

namespace Torritix.DataVault.DataProfile;

/// <summary>
/// A record of one item: the header and the item's value as JSON in a fixed UTF-8 buffer, cut to
/// fit, so every entry has the same size.
/// </summary>
public abstract class EntryDataBase
{
    public const int JsonBufferSize = 4096;

    [StructLayout(LayoutKind.Sequential)]
    private struct EntryDataRecord
    {
        public DataEntryHeader EntryHdr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = JsonBufferSize)] public byte[] Json;
    }

    private EntryDataRecord _record;

    public void SetData(IMessage value, DateTimeOffset timestamp)
    {
        // The JSON is cut to 4096 bytes or padded with zero bytes, because the marshaller needs
        // the array at exactly the declared length; a 100-byte JSON text is followed by 3996
        // zeros.
        var json = Encoding.UTF8.GetBytes(JsonFormatter.Default.Format(value));
        Array.Resize(ref json, JsonBufferSize);
        // Size is 4112, the 16 header bytes plus the buffer; the time is a Windows file time, and
        // SubCode stays 0.
        _record.EntryHdr = new DataEntryHeader { Size = (uint)GetStructureSize(), TimeStamp = (ulong)timestamp.ToFileTime() };
        _record.Json = json;
    }

    public int GetStructureSize() => Marshal.SizeOf(typeof(EntryDataRecord));

    /// <summary>
    /// With false, the old contents at ptr are not released before the write; the caller owns that
    /// memory.
    /// </summary>
    public void StructureToPtr(IntPtr ptr) => Marshal.StructureToPtr(_record, ptr, false);
}

/// <summary>
/// These are marker types only, and each one behaves exactly as EntryDataBase.
/// </summary>
public sealed class EpsaLogEntryData : EntryDataBase { }
public sealed class KernelCrashEntryData : EntryDataBase { }
public sealed class WERBsodEventEntryData : EntryDataBase { }
public sealed class ApplicationCrashEntryData : EntryDataBase { }
public sealed class SmiOccurrenceEntryData : EntryDataBase { }
public sealed class DiagnosticPerformanceEntryData : EntryDataBase { }
public sealed class OperatingSystemSummData : EntryDataBase { }
public sealed class MonitorSummData : EntryDataBase { }
public sealed class MemoryEntryData : EntryDataBase { }
public sealed class MemorySummaryEntryData : EntryDataBase { }
public sealed class DimmSummaryEntryData : EntryDataBase { }
public sealed class PerfEventDataEntry : EntryDataBase { }
public sealed class DisplayInfoDataEntry : EntryDataBase { }
public sealed class AntiVirusDataEntry : EntryDataBase { }
public sealed class DriverSummaryEntryData : EntryDataBase { }
public sealed class UpdateSummaryEntryData : EntryDataBase { }
public sealed class PhysicalDiskDataEntry : EntryDataBase { }
public sealed class PhysicalDiskDynamicDataEntry : EntryDataBase { }
public sealed class CableEntryData : EntryDataBase { }
public sealed class SmartDiskTemperatureDataEntry : EntryDataBase { }
public sealed class NvmeHealthInfoDataEntry : EntryDataBase { }
public sealed class WWANSummaryEntryData : EntryDataBase { }
public sealed class FanPeriodicDataEntry : EntryDataBase { }
public sealed class FanSummaryDataEntry : EntryDataBase { }
public sealed class ThermistorPeriodicDataEntry : EntryDataBase { }
public sealed class ThermistorSummaryDataEntry : EntryDataBase { }
public sealed class PowerPlanEntryData : EntryDataBase { }
public sealed class BatteryInfoEntryData : EntryDataBase { }
public sealed class AdapterTypeDataEntry : EntryDataBase { }
public sealed class LidStateDataEntry : EntryDataBase { }
