/*
 * Handles action requests from the data-vault collector: each request id picks which device data
 * to read through the shim passed in, how to turn it into fixed-layout records, and which native
 * write call stores them. The entry handler first checks the request type and stop state, then
 * stores the shim in a static field so the helper methods can log and write through it. A first
 * switch builds struct records in place with the parser extension methods and writes them with
 * FlushToDDVDatabase. A second switch passes shim-built entry lists to
 * FlushEntryDataToDDVDatabase. Both helpers reuse one unmanaged buffer per call, and every path
 * returns a DDVLITE_REQUEST_RESULT code cast to int.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.DDVShim;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Datatypes.DeviceQuery;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataCollector.Console;

/// <summary>
/// Contains all logic for datavault request handler
/// </summary>
public class CollectionRequestProcessor
{
    /// <summary>
    /// Represents a shim used for data collection operations.
    /// </summary>
    private static DDVShimCollector _ddvShim;

    /// <summary>
    /// Define the Processor CPU(Total) ItemId constant used for retrieving CPU(Total) information.
    /// </summary>
    private static readonly ItemId _CpuTotalItemId = new("Cpu_total");

    /// <summary>
    /// Define the PC Processor CPU(Total) ItemId constant used for retrieving CPU(Total) information.
    /// </summary>
    private static readonly ItemId _PcCpuTotalItemId = new("PC_Cpu_total");

    /// <summary>
    /// Define the maximum interval time on DDV.
    /// </summary>
    private static readonly TimeSpan MaximumIntervalTimeOnDDV = TimeSpan.FromDays(1);

    #region DataVaultDll_to_flush_to_DB

    /// <summary>
    /// for dtpsshim to access backup db
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="data"></param>
    [DllImport("DDVDataCollector.Service.dll",
        CharSet = CharSet.Ansi,
        SetLastError = true,
        CallingConvention = CallingConvention.StdCall)]
    private static extern void WriteDataProfileToDataBase(int msg, nint data);

    /// <summary>
    /// Common flush data to dataVault database
    /// </summary>
    /// <typeparam name="EntryDataType"></typeparam>
    /// <param name="request"></param>
    /// <param name="infoList"></param>
    /// <returns></returns>
    private static DDVLITE_REQUEST_RESULT FlushEntryDataToDDVDatabase<EntryDataType>(
        int request,
        List<EntryDataType> infoList)
        where EntryDataType : EntryDataBase, new()
    {
        // The shim is only set by CollectionRequestHandler, so calling this helper before any
        // request has been handled returns the invalid-request code without touching native
        // memory.
        if (_ddvShim == null)
        {
            // Trace is used here because no shim exists yet to log through.
            Trace.WriteLine($"{nameof(FlushEntryDataToDDVDatabase)}<{typeof(EntryDataType).Name}>(): The {nameof(DDVShimCollector)} is empty");
            // An absent shim gives the invalid-request code; an empty list gives a different code,
            // so callers can tell a setup problem from missing data.
            return DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_INVALID_REQ;
        }
        else if (infoList == null || !infoList.Any())
        {
            // A null list and an empty list are treated alike; both give the no-data code, so a
            // shim query that finds nothing never reaches the native writer.
            _ddvShim.Log($"{nameof(FlushEntryDataToDDVDatabase)}<{typeof(EntryDataType)}>(): The list is empty");
            // Returning here also skips the allocation, so the finally block below is never
            // reached with an unallocated pointer on this path.
            return DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
        }

        // Starting at zero lets the finally block free the pointer even if the allocation itself
        // throws; freeing a zero pointer with FreeHGlobal does nothing.
        var dataPtr = IntPtr.Zero;
        // A single buffer serves the whole list, so every entry must report the same structure
        // size as the first one; an entry larger than the first would be written past the end of
        // the buffer.
        try
        {
            // Get the size of the data structure
            dataPtr = Marshal.AllocHGlobal(infoList[0].GetStructureSize());
            // GetStructureSize is called a second time only for this trace line; it must give the
            // same value as the one used for the allocation.
            Trace.WriteLine($"{nameof(FlushEntryDataToDDVDatabase)}(): [DTPSHIM] allocate structure size [{infoList[0].GetStructureSize()}]");
            // Each entry is written into the same buffer and sent to the native call at once, so
            // the native side must consume the data before the next loop pass overwrites it.
            foreach (var info in infoList)
            {
                // The entry serializes itself into the unmanaged buffer; the layout is decided by
                // the entry type, not by this method.
                info.StructureToPtr(dataPtr);

                // Call the DDV framework DataVault dll
                WriteDataProfileToDataBase(request, dataPtr);
            }
        }
        catch (Exception ex)
        {
            // Entries written before the failure are already stored; the loop stops at the failing
            // entry and the rest of the list is not written.
            _ddvShim.Log($"{nameof(FlushEntryDataToDDVDatabase)}<{typeof(EntryDataType).Name}>(): [DTPSHIM] An unexpected error occurred: {ex.Message}");
            // The return value is decided here, but the finally block still runs and frees the
            // buffer before the method leaves.
            return DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_FAILURE_INTERNAL_ERROR;
        }
        finally
        {
            // Free the allocated memory
            Marshal.FreeHGlobal(dataPtr);
        }

        // Success means every entry in the list went through the native call without a managed
        // exception; the native call itself returns nothing to check.
        return DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_SUCCESS;
    }
    #endregion DataVaultDll_to_flush_to_DB

    /// <summary>
    /// Retrieves the timestamp for the last entry data from the specified registry.
    /// </summary>
    /// <param name="entryDataName">The name of the entry data whose last timestamp value is to be retrieved.</param>
    /// <returns>A <see cref="DateTimeOffset"/> representing the timestamp of the last entry data in the specified registry.</returns>
    private static DateTimeOffset GetLastEntryDataTimeStamp(string entryDataName)
    {
        // Reads the stored file-time value for this entry name from the registry and clamps it
        // through AdjustLastDatetimeToValidRange, giving the start of the next incremental query
        // for that data profile.
        return Utils.AdjustLastDatetimeToValidRange(Utils.GetFileTimestampDataFromDDVRegistry(entryDataName));
    }

    /// <summary>
    ///  Common flush data to dataVault database
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="request"></param>
    /// <param name="infoList"></param>
    /// <returns></returns>
    private static DDVLITE_REQUEST_RESULT FlushToDDVDatabase<T>(int request, List<T> infoList) where T : struct
    {
        // Same guard order as the entry-data helper: the shim is checked first, because the
        // empty-list branch logs through it.
        if (_ddvShim == null)
        {
            // Trace is used because no shim is available to log through at this point.
            Trace.WriteLine($"{nameof(FlushToDDVDatabase)}<{typeof(T).Name}>(): The {nameof(DDVShimCollector)} is empty");
            return DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_INVALID_REQ;
        }
        else if (infoList == null || !infoList.Any())
        {
            // A null or empty list produces the no-data code and no native call.
            _ddvShim.Log($"{nameof(FlushToDDVDatabase)}<{typeof(T)}>(): The list is empty");
            return DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
        }

        // Kept at zero until allocation succeeds so the finally block can always free it.
        IntPtr dataPtr = IntPtr.Zero;
        // The buffer size comes from Marshal.SizeOf of the struct type, so every element of the
        // list fits the same buffer by construction.
        try
        {
            // Marshal.SizeOf measures the marshaled layout of T, which includes any fixed-size
            // arrays declared through marshaling attributes, not the managed size of the struct.
            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            // Each struct is marshaled into the shared buffer and written before the next one
            // replaces it, so the native writer sees one record per call in list order.
            foreach (var info in infoList)
            {
                // Arrays held by the struct are copied into the buffer according to T's marshaling
                // layout; callers give such arrays their full size before flushing so the copy
                // fills the fixed block.
                Marshal.StructureToPtr(info, dataPtr, false);

                // Call the DDV framework DataVault dll
                WriteDataProfileToDataBase(request, dataPtr);
            }
        }
        catch (Exception ex)
        {
            // Records already written stay written; only the records from the failing one onward
            // are skipped.
            _ddvShim.Log($"{nameof(FlushToDDVDatabase)}<{typeof(T)}>(): [DTPSHIM] An unexpected error occurred: {ex.Message}");
            // The finally block below still frees the buffer after this return value is chosen.
            return DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_FAILURE_INTERNAL_ERROR;
        }
        finally
        {
            // Runs on success, on the caught failure and on the early return from the catch, so
            // the buffer is released exactly once per call.
            Marshal.FreeHGlobal(dataPtr);
        }

        // Success is reported once every record in the list has been passed to the native writer.
        return DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_SUCCESS;
    }

    /// <summary>
    ///  Dump is datetime and zero (if not datetime).
    /// </summary>
    /// <param name="osTimeField"></param>
    /// <param name="osTime"></param>
    private static void CheckOsTime(string osTimeField, ref string osTime)
    {
        // Logs the raw field value first, so the log shows what the parser produced even when it
        // is cleared below.
        _ddvShim.Log("HardwareInfoSummData." + osTimeField + ": " + osTime);

        // The field is passed by ref, so clearing it here changes the field inside the caller's
        // struct before it is flushed.
        try
        {
            // DateTime.TryParse uses the current culture, so a string accepted on one culture
            // setting can be rejected on another; the culture values logged by the caller help
            // tell which one applied.
            if (DateTime.TryParse(osTime, out DateTime parsedTime))
            {
                // A parsable value is kept exactly as it was; only the parsed result is logged,
                // and the field itself is not reformatted.
                _ddvShim.Log($"HardwareInfoSummData.{osTimeField}: DateTime.TryParse({osTime}) returned {parsedTime}");
            }
            else
            {
                // A value that does not parse is logged with the text that failed.
                _ddvShim.Log($"HardwareInfoSummData.{osTimeField}: DateTime.TryParse({osTime}) failed");
                // An unparsable time becomes an empty string, so the stored record carries no time
                // rather than a malformed one.
                osTime = string.Empty;
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged in full and treated like a failed parse.
            _ddvShim.Log($"HardwareInfoSummData.{osTimeField}: DateTime.TryParse({osTime}) {ex}");
            // Clearing here matches the failed-parse branch, so the field ends up either valid or
            // empty.
            osTime = string.Empty;
        }
    }

    /// <summary>
    /// CollectionRequestHandler callback handlers
    /// </summary>
    /// <param name="args"></param>
    /// <param name="ddvShim"></param>
    /// <returns></returns>
    [return: MarshalAs(UnmanagedType.LPStr)]
    public static int CollectionRequestHandler(DDVRequestStruct args, DDVShimCollector ddvShim)
    {
        // Declared outside the switch because the SMART case fills it through an out argument on
        // each loop pass; its starting value is never read.
        uint cgDiskNumber = default;
        // Filled through an out argument in the battery case on each loop pass; the starting value
        // is never read.
        uint crBatteryNumber = default;

        // This handler only asks for actions not data
        if (args.RequestType != RequestType.ACTION || ddvShim == null)
        {
            // Requests that are not actions, or that come without a shim, are turned away before
            // the static shim field is replaced, so the field keeps the shim from the last
            // accepted request.
            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_INVALID_REQ;
        }

        // The request id is an int that each case compares against a DDVLITE_REQUEST value; an id
        // matching no case in either switch ends in the default branch of the second switch.
        var request = args.RequestId;

        // Store the ddvShim to _ddvShim for logging and etc.
        _ddvShim = ddvShim;
        // Captured once per request as local time; most time-ranged queries below end here, though
        // several cases move it forward to the current time.
        var queryEndTime = new DateTimeOffset(DateTime.Now);

        // A stopping shim rejects the request with the internal-error code after the shim has
        // already been stored, so the helpers still log through the current shim.
        if (_ddvShim.IsStopped)
        {
            // The request id is logged as a raw number here, unlike the later logs that cast it to
            // the enum name.
            _ddvShim.Log($"DDVLite is stopping, reject {args.RequestId}");

            // No data is read or written on this path.
            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_FAILURE_INTERNAL_ERROR;
        }

        // Query by metric has its own query time registry
        var queryStartTime = Utils.AdjustLastDatetimeToValidRange(
           Utils.GetFileTimestampDataFromDDVRegistry("LastDataRetrievalTime"));
        // Every exception raised inside either switch, including failures from the parser
        // extension methods, is caught below and turned into the internal-error code.
        try
        {
            // Traces the raw request id before the dispatch, so an id that later falls to the
            // invalid-request default still appears in the trace.
            Trace.WriteLine($"[{nameof(CollectionRequestHandler)}] Torritix.DataVault.Console.Program.DDVRequestHandler {request}");
            // Every case in this first switch returns except the mini-configuration case, which
            // breaks and falls through to the second switch.
            switch (request)
            {
                //Send all data on firmware data collector creation
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_HARDWARE_INFO_SUMMARY:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<SystemInformation>> systemInformationListItem = _ddvShim.RetrieveInfo<SystemInformation>();
                        // System information is the only required input for this profile; without
                        // at least one item the request ends with no data and nothing is written.
                        if (systemInformationListItem == null || !systemInformationListItem.Any())
                        {
                            // The cast to the request enum makes the log show the profile name
                            // rather than the raw number.
                            _ddvShim.Log($"No mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            // The optional queries below are not run on this path.
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Only the first video adapter is used; a null list or an empty list gives
                        // a null value, which is passed on to the parser as is.
                        List<StampedDatatypeItem<VideoAdapterInfo>> videoAdapterInfoListItem = _ddvShim.RetrieveInfo<VideoAdapterInfo>();
                        // The null-conditional chain makes a missing adapter list or item a null
                        // value instead of an exception.
                        VideoAdapterInfo VideoAdapterInfoItemValue = videoAdapterInfoListItem?.ElementAtOrDefault(0)?.Value;

                        // Only the count of this list is used, to fill the display count; the
                        // monitor items themselves are not parsed here.
                        List<StampedDatatypeItem<MonitorInfo>> MonitorInfoListItem = _ddvShim.RetrieveInfo<MonitorInfo>();
                        // Static CPU items drive the per-processor loop below; dynamic items are
                        // matched to them by item id.
                        List<StampedDatatypeItem<CpuStaticInfo>> cpuStaticInfoListItem = _ddvShim.RetrieveInfo<CpuStaticInfo>();
                        // Read without a time range, so the latest dynamic sample for each
                        // processor is what gets matched.
                        List<StampedDatatypeItem<CpuDynamicData>> cpuDynamicDataListItem = _ddvShim.RetrieveInfo<CpuDynamicData>();
                        // Only the first restart and shutdown item is used; a missing list or item
                        // gives null.
                        OsRestartShutdownInfo OsRestartShutdownItemValue = _ddvShim.RetrieveInfo<OsRestartShutdownInfo>()?.ElementAtOrDefault(0)?.Value;
                        // The first boot item feeds both the parser and the boot-time logs below.
                        OsBootInfo OsBootInfoItemValue = _ddvShim.RetrieveInfo<OsBootInfo>()?.ElementAtOrDefault(0)?.Value;

                        // The system board list is read once; only its first item is used for the
                        // EPPID field.
                        List<StampedDatatypeItem<SystemboardInfo>> systemboardInfoListItem = _ddvShim.RetrieveInfo<SystemboardInfo>();
                        // A missing board item gives null, which the EPPID parser receives as is.
                        SystemboardInfo systemboardInfo = systemboardInfoListItem?.ElementAtOrDefault(0)?.Value;

                        // A fresh token source is made just for this call and is never cancelled,
                        // so the restriction query runs without a cancellation signal.
                        DatatypeRestrictions datatypeRestriction = _ddvShim.RetrieveDatatypeRestrictions(new CancellationTokenSource());

                        // Data parsing
                        HardwareInfoSummData hardwareInfoSummData = default;
                        // Safe to index because the list was checked above to hold at least one
                        // item; only the first system information item is used.
                        SystemInformation systemInfoItemValue = systemInformationListItem.ElementAt(0).Value;
                        // This item's timestamp becomes the record's time value.
                        var systemInfoItemTime = systemInformationListItem.ElementAt(0).Timestamp;
                        // ToFileTime gives the Windows file time, the count of 100-nanosecond
                        // intervals since 1601 UTC, and the cast to ulong matches the record's
                        // time field.
                        DataProfileParserExtension.ParseGenericSystemInfo(ref hardwareInfoSummData, systemInfoItemValue, (ulong)systemInfoItemTime.ToFileTime());
                        // The CPU fields are filled only when a static CPU list came back; a null
                        // list leaves them at their default values.
                        if (cpuStaticInfoListItem != null)
                        {
                            // The summary-level CPU fields come from the first static item; the
                            // loop below then adds each processor.
                            DataProfileParserExtension.ParseCpuStaticInfo(ref hardwareInfoSummData, cpuStaticInfoListItem.ElementAtOrDefault(0).Value);
                            // Each static processor is parsed with its own matching dynamic
                            // sample, if any, into the same summary struct.
                            foreach (StampedDatatypeItem<CpuStaticInfo> cpuInfo in cpuStaticInfoListItem)
                            {
                                // The null-conditional reads tolerate a null element in the list,
                                // passing nulls on to the parser.
                                ItemId deviceId = cpuInfo?.ItemId;
                                CpuStaticInfo deviceInfo = cpuInfo?.Value;
                                // Finds the dynamic sample with the same item id; with no match,
                                // or no dynamic list, the parser gets null dynamic data.
                                CpuDynamicData deviceData = cpuDynamicDataListItem?.Where(x => x.ItemId == cpuInfo.ItemId).FirstOrDefault()?.Value;
                                // The summary struct is passed by ref, so each processor's fields
                                // land in the one record that is flushed at the end.
                                DataProfileParserExtension.ParseProcessorInfo(ref hardwareInfoSummData, deviceId, deviceInfo, deviceData);
                            }
                        }
                        // A null monitor list counts as zero displays.
                        DataProfileParserExtension.ParseDisplayCountInfo(ref hardwareInfoSummData, (uint)(MonitorInfoListItem?.Count ?? 0));
                        // Each remaining parser receives a value that may be null and writes its
                        // part of the same summary struct.
                        DataProfileParserExtension.ParseVideoAdapterInfo(ref hardwareInfoSummData, VideoAdapterInfoItemValue);
                        DataProfileParserExtension.ParseOsRestartShutdownInfo(ref hardwareInfoSummData, OsRestartShutdownItemValue);
                        DataProfileParserExtension.ParseOsBootInfo(ref hardwareInfoSummData, OsBootInfoItemValue);
                        // The EPPID field is taken from the system board item.
                        DataProfileParserExtension.ParseEPPIDFromSystemboardInfo(ref hardwareInfoSummData, systemboardInfo);
                        // Restriction data is copied into the summary record last among the
                        // parsers, just before the time fields are checked.
                        DataProfileParserExtension.ParseDatatypeRestrictionsInfo(ref hardwareInfoSummData, datatypeRestriction);

                        // The following logs record the boot time at each conversion step, so a
                        // wrong time in the stored record can be traced to the step that changed
                        // it.
                        _ddvShim.Log($"OsBootInfo.LastStartTime: {OsBootInfoItemValue?.LastStartTime}");

                        // With no boot item the chain yields null, and every log below prints an
                        // empty value rather than failing.
                        var lastStartTime = OsBootInfoItemValue?.LastStartTime.ToDateTime();
                        _ddvShim.Log($"OsBootInfo.LastStartTime.ToDateTime(): {lastStartTime}");

                        // The conversion to local time only shifts the value when the converted
                        // DateTime is not already marked as local.
                        DateTime? lastStartTimeLocal = lastStartTime?.ToLocalTime();
                        _ddvShim.Log($"OsBootInfo.LastStartTime.ToDateTime().ToLocalTime(): {lastStartTimeLocal}");

                        // With an unquoted colon in a custom format, .NET puts in the culture's
                        // time separator, so this format can produce different text under
                        // different cultures.
                        string iso8601WithTimeZone = "yyyy-MM-dd'T'HH:mm:sszzz";
                        // The first of each log pair formats with the current culture, the second
                        // with the invariant culture, so the two can be compared.
                        _ddvShim.Log($"OsBootInfo.LastStartTime.ToDateTime().ToLocalTime().ToString({iso8601WithTimeZone}): {lastStartTimeLocal?.ToString(iso8601WithTimeZone)}");
                        _ddvShim.Log($"OsBootInfo.LastStartTime.ToDateTime().ToLocalTime().ToString({iso8601WithTimeZone},CultureInfo.InvariantCulture): {lastStartTimeLocal?.ToString(iso8601WithTimeZone, CultureInfo.InvariantCulture)}");

                        // Quoting each separator makes the dashes and colons literal, so this
                        // format gives the same separators under any culture.
                        string iso8601WithTimeZoneRegex = "yyyy'-'MM'-'dd'T'HH':'mm':'sszzz";
                        _ddvShim.Log($"OsBootInfo.LastStartTime.ToDateTime().ToLocalTime().ToString({iso8601WithTimeZoneRegex}): {lastStartTimeLocal?.ToString(iso8601WithTimeZoneRegex)}");
                        _ddvShim.Log($"OsBootInfo.LastStartTime.ToDateTime().ToLocalTime().ToString({iso8601WithTimeZoneRegex},CultureInfo.InvariantCulture): {lastStartTimeLocal?.ToString(iso8601WithTimeZoneRegex, CultureInfo.InvariantCulture)}");

                        // Logs the culture name and LCID that DateTime parsing and formatting use
                        // for this thread.
                        _ddvShim.Log($"CultureInfo.CurrentCulture: {CultureInfo.CurrentCulture} {CultureInfo.CurrentCulture.LCID}");
                        // The thread's culture is logged as well, so a difference between the two
                        // culture sources would show up in the log.
                        _ddvShim.Log($"Thread.CurrentThread.CurrentCulture: {Thread.CurrentThread.CurrentCulture} {Thread.CurrentThread.CurrentCulture.LCID}");

                        // The three time fields are checked after every parser has run, so any
                        // string they hold that does not parse under the current culture is
                        // blanked before the flush.
                        CheckOsTime("LastStart", ref hardwareInfoSummData.LastStart);
                        CheckOsTime("LastRestart", ref hardwareInfoSummData.LastRestart);
                        CheckOsTime("LastShutDown", ref hardwareInfoSummData.LastShutDown);

                        // Data storage
                        return (int)FlushToDDVDatabase(request, new List<HardwareInfoSummData>
                        {
                            hardwareInfoSummData
                        });
                    }

                //performance data
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_CPU_INFO_DATA:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<CpuStaticInfo>> cpuStaticInfoListItem = _ddvShim.RetrieveInfo<CpuStaticInfo>();
                        // The CPU query starts at the last stored time for this profile, so only
                        // samples newer than the previous write are read, up to the request start
                        // time.
                        var queryTime = GetLastEntryDataTimeStamp(nameof(CpuDataEntryPeriodicData));
                        // Static CPU items are read without a time range, while dynamic samples
                        // are limited to the time window.
                        List<StampedDatatypeItem<CpuDynamicData>> cpuDynamicDataListItem = _ddvShim.RetrieveInfo<CpuDynamicData>(queryTime, queryEndTime);
                        // Both lists must hold data; without static items the per-core parser
                        // would have nothing to match against.
                        if (cpuDynamicDataListItem == null || !cpuDynamicDataListItem.Any() || cpuStaticInfoListItem == null || !cpuStaticInfoListItem.Any())
                        {
                            _ddvShim.Log($"No CPU static or dynamic data for dataprofile:{(DDVLITE_REQUEST)request}.");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Counts and loads are collected for one group of core samples and reset
                        // each time a total sample closes the group.
                        int coreNumber = 0;
                        List<int> loadPercentageList = new List<int>();
                        List<CpuDataEntryPeriodicData> cpuDataEntryPeriodicDataList = new List<CpuDataEntryPeriodicData>();
                        // The record type is a struct, so its byte array must be allocated here;
                        // the 256-byte size is what this code gives the block before the parser
                        // fills it.
                        CpuDataEntryPeriodicData deviceData = new CpuDataEntryPeriodicData
                        {
                            PercentProcessorTime = new byte[256],
                        };
                        // Samples are processed in the order the shim returns them; each group of
                        // per-core samples is expected to be followed by its total sample.
                        foreach (StampedDatatypeItem<CpuDynamicData> cpu in cpuDynamicDataListItem)
                        {
                            // Either total item id closes the current group and turns it into one
                            // stored record.
                            if ((cpu.ItemId == _CpuTotalItemId) || (cpu.ItemId == _PcCpuTotalItemId))
                            {
                                // The average of the loads collected for the group is cast to
                                // short, so a fraction is dropped; with loads 30 and 51 the
                                // average 40.5 becomes 40, and an empty list gives 0.
                                DataProfileParserExtension.ParseCpuTotalData(ref deviceData, cpu, (short)coreNumber, (short)(loadPercentageList.Count > 0 ? loadPercentageList.Average() : 0));
                                // Adding a struct to the list stores a copy of it, but the copy
                                // shares the same byte array as the local variable.
                                cpuDataEntryPeriodicDataList.Add(deviceData);
                                // Count and loads are reset so the next group starts from nothing.
                                coreNumber = 0;
                                loadPercentageList.Clear();
                                // Resetting the struct clears every field left from the previous
                                // group.
                                deviceData = default(CpuDataEntryPeriodicData);
                                // A new array is needed because the stored copy still holds the
                                // old one; reusing it would let the next group overwrite the
                                // record already in the list.
                                deviceData.PercentProcessorTime = new byte[256];
                            }
                            else
                            {
                                // The parser receives the core count by ref and the load list, so
                                // the values passed when the total sample arrives are whatever it
                                // recorded for this group; core samples after the last total
                                // sample are parsed but not added to the list.
                                DataProfileParserExtension.ParseCpuData(
                                    ref deviceData,
                                    cpu,
                                    cpuStaticInfoListItem.Where(x => x.ItemId == cpu.ItemId).FirstOrDefault()?.Value,
                                    ref coreNumber,
                                    loadPercentageList);
                            }
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(request, cpuDataEntryPeriodicDataList);
                    }

                //performance data
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_SMART_INFO_SUMMARY:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<SmartStaticInfo>> smartStaticInfoListItem = _ddvShim.RetrieveInfo<SmartStaticInfo>();
                        // Static SMART items are required; each one becomes at most one disk
                        // record.
                        if (smartStaticInfoListItem == null || !smartStaticInfoListItem.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // NVMe controller data and dynamic SMART data are optional and matched to
                        // each disk by item id.
                        List<StampedDatatypeItem<NvmeIdentifyControllerData>> nvmeIdentifyControllerDataListItem = _ddvShim.RetrieveInfo<NvmeIdentifyControllerData>();
                        List<StampedDatatypeItem<SmartDynamicInfo>> smartDynamicInfoListItem = _ddvShim.RetrieveInfo<SmartDynamicInfo>();

                        // Data parsing
                        var smartInfoSummaryList = new List<DiskSmartDataProfile>();
                        // The disk number cache is cleared before the loop, so disk numbers are
                        // assigned fresh for this request rather than carried over from an earlier
                        // one.
                        DataProfileParserExtension.CleanDiskNumberIndexCache();
                        // Each static SMART item yields one record, unless no disk number can be
                        // found for it.
                        foreach (StampedDatatypeItem<SmartStaticInfo> sInfo in smartStaticInfoListItem)
                        {
                            // Items for which no disk number is returned are skipped, so the list
                            // can end up shorter than the static list, or empty.
                            if (!DataProfileParserExtension.GetDiskNumberByItemID(sInfo.ItemId, out cgDiskNumber))
                            {
                                continue;
                            }

                            // Both byte arrays are allocated at 512 bytes before parsing, because
                            // the struct's default leaves them null.
                            DiskSmartDataProfile diskSmartDataProfile = new DiskSmartDataProfile
                            {
                                SmartAttributes = new byte[512],
                                SmartThresholdData = new byte[512],
                            };
                            // A disk without NVMe controller data gets null, which the basic-info
                            // parser receives as is.
                            StampedDatatypeItem<NvmeIdentifyControllerData> nvmeInfoItem = nvmeIdentifyControllerDataListItem?.Where(x => x.ItemId == sInfo.ItemId).FirstOrDefault();
                            SmartStaticInfo smartStaticInfo = sInfo.Value;
                            NvmeIdentifyControllerData nvmeIdentifyControllerData = nvmeInfoItem?.Value;
                            var smartStaticInfoItemTime = sInfo.Timestamp;
                            // The disk number found above is written into the record together with
                            // the static data and its file-time timestamp.
                            DataProfileParserExtension.ParseDiskSmartBasicInfo(ref diskSmartDataProfile, smartStaticInfo, nvmeIdentifyControllerData, (ulong)smartStaticInfoItemTime.ToFileTime(), cgDiskNumber);

                            StampedDatatypeItem<SmartDynamicInfo> smartDynamicInfoItem = smartDynamicInfoListItem?.Where(x => x.ItemId == sInfo.ItemId).FirstOrDefault();
                            // A disk without a dynamic sample is parsed against an empty
                            // SmartDynamicInfo, so its attribute fields take whatever that empty
                            // object holds.
                            SmartDynamicInfo smartDynamicData = smartDynamicInfoItem?.Value ?? new SmartDynamicInfo();

                            // Attribute data is parsed after the basic info, into the same record.
                            DataProfileParserExtension.ParseDiskSmartAttributeInfo(ref diskSmartDataProfile, smartDynamicData);
                            // One record is added per disk that got a disk number.
                            smartInfoSummaryList.Add(diskSmartDataProfile);
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(request, smartInfoSummaryList);
                    }

                //performance data
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_BATTERY_INFO_SUMMARY:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<BatteryStaticData>> batteryInfoListItem = _ddvShim.RetrieveInfo<BatteryStaticData>();
                        // Static battery items are required; each one that has a battery number
                        // becomes one record.
                        if (batteryInfoListItem == null || !batteryInfoListItem.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // The PowerSource result is not kept; the call is made only for its effect
                        // on the shim, if any.
                        _ddvShim.RetrieveInfo<PowerSource>();
                        // Dynamic battery data is queried with the one-day window held in
                        // MaximumIntervalTimeOnDDV rather than with the registry-based start time.
                        List<StampedDatatypeItem<BatteryDynamicData>> batteryDynamicDataListItem = _ddvShim.RetrieveInfo<BatteryDynamicData>(MaximumIntervalTimeOnDDV);
                        // Analytics data is read without a time range and matched to each battery
                        // by item id.
                        List<StampedDatatypeItem<BatteryAnalyticsData>> batteryAnalyticsDataListItem = _ddvShim.RetrieveInfo<BatteryAnalyticsData>();

                        // Data parsing
                        var batteryInfoSummaryList = new List<BatterySummaryDataProfile>();
                        // The battery number comes from the item id; items without one are
                        // skipped.
                        foreach (StampedDatatypeItem<BatteryStaticData> sInfo in batteryInfoListItem)
                        {
                            // A failed lookup skips the item, so it produces no record.
                            if (!DataProfileParserExtension.GetBatteryNumberByItemID(sInfo.ItemId, out crBatteryNumber))
                            {
                                continue;
                            }

                            // Starts each battery from an all-default record, so fields that no
                            // parser fills stay zero or null.
                            BatterySummaryDataProfile deviceInfo = default(BatterySummaryDataProfile);
                            BatteryStaticData staticInfo = sInfo.Value;
                            // The first dynamic sample with the same item id is used; later
                            // matches are ignored.
                            StampedDatatypeItem<BatteryDynamicData> batteryDynamicDataItem = batteryDynamicDataListItem?.Where(x => x.ItemId == sInfo.ItemId).FirstOrDefault();
                            StampedDatatypeItem<BatteryAnalyticsData> deviceData = batteryAnalyticsDataListItem?.Where(x => x.ItemId == sInfo.ItemId).FirstOrDefault();
                            var batteryStaticDataItemTime = sInfo.Timestamp;
                            // Static fields, their file time and the battery number are written
                            // first; the two optional parsers below only add to them.
                            DataProfileParserExtension.ParseBatteryStaticData(ref deviceInfo, staticInfo, (ulong)batteryStaticDataItemTime.ToFileTime(), crBatteryNumber);
                            // Cycle count is filled only when a matching dynamic sample exists.
                            if (batteryDynamicDataItem is not null)
                            {
                                DataProfileParserExtension.ParseBatteryCycleCountData(ref deviceInfo, batteryDynamicDataItem.Value);
                            }
                            // Analytics fields are filled only when a matching analytics item
                            // exists.
                            if (deviceData is not null)
                            {
                                DataProfileParserExtension.ParseBatteryAnalyticsData(ref deviceInfo, deviceData.Value);
                            }

                            // One record per numbered battery is added, whether or not the
                            // optional data was present.
                            batteryInfoSummaryList.Add(deviceInfo);
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(request, batteryInfoSummaryList);
                    }

                // Writes one record for each dynamic Bluetooth sample matched to a static device,
                // with the device's position in the static list as its index.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_BLUETOOTH_INFO:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<BluetoothStaticInfo>> staticInfoList = _ddvShim.RetrieveInfo<BluetoothStaticInfo>();
                        // Static Bluetooth items are required before the time-ranged dynamic query
                        // is made.
                        if (staticInfoList == null || !staticInfoList.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // The dynamic query starts at the last stored Bluetooth summary time, so
                        // only newer samples are written.
                        var queryTime = GetLastEntryDataTimeStamp(nameof(BluetoothSummaryData));
                        List<StampedDatatypeItem<BluetoothDynamicInfo>> dynamicInfoList = _ddvShim.RetrieveInfo<BluetoothDynamicInfo>(queryTime, queryEndTime);
                        // No dynamic samples in the window also ends with no data, even when
                        // static devices exist.
                        if (dynamicInfoList == null || !dynamicInfoList.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data parsing
                        var bluetoothSummaryDataList = new List<BluetoothSummaryData>();
                        // The device index counts static items, not written records.
                        uint deviceCount = 0;
                        // Each static device is paired with every dynamic sample that has its item
                        // id.
                        foreach (StampedDatatypeItem<BluetoothStaticInfo> sInfo in staticInfoList)
                        {
                            // The list is known to be non-null here, so the array is always built;
                            // a device with no samples gives an empty array and adds no record.
                            StampedDatatypeItem<BluetoothDynamicInfo>[] dInfoArray = dynamicInfoList?.Where(x => x.ItemId == sInfo.ItemId).ToArray();
                            // Each sample becomes its own record, so a device with three samples
                            // in the window adds three records.
                            for (int index = 0; index < dInfoArray.Length; index++)
                            {
                                StampedDatatypeItem<BluetoothDynamicInfo> dInfoItem = dInfoArray[index];
                                BluetoothSummaryData bluetoothSummaryData = default(BluetoothSummaryData);
                                // Every sample of the same device gets the same index; with static
                                // devices A and B where only B has two samples, both of B's
                                // records carry index 1.
                                var deviceIndex = deviceCount;
                                var bluetoothStaticInfoItemValue = sInfo.Value;
                                var bluetoothStaticInfoItemTime = sInfo.Timestamp;
                                // The static fields and their timestamp are written again into
                                // each record, since every record starts from default.
                                DataProfileParserExtension.ParseBluetoothStaticInfo(ref bluetoothSummaryData, deviceIndex, bluetoothStaticInfoItemValue, (ulong)bluetoothStaticInfoItemTime.ToFileTime());
                                var bluetoothDynamicInfoItemValue = dInfoItem.Value;
                                var bluetoothDynamicInfoItemTime = dInfoItem.Timestamp;
                                // The dynamic sample's own timestamp is stored alongside its
                                // values.
                                DataProfileParserExtension.ParseBluetoothDynamicInfo(ref bluetoothSummaryData, deviceIndex, bluetoothDynamicInfoItemValue, (ulong)bluetoothDynamicInfoItemTime.ToFileTime());
                                bluetoothSummaryDataList.Add(bluetoothSummaryData);
                            }

                            // Incremented even when the device had no samples, so indexes keep
                            // matching positions in the static list.
                            ++deviceCount;
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(request, bluetoothSummaryDataList);
                    }

                // Writes one network record per dynamic LAN sample that matches a static adapter
                // by item id.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_LANINFO:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<LANStaticData>> LanInfoList = _ddvShim.RetrieveInfo<LANStaticData>();
                        // Both LAN lists are required, and neither query uses a time range.
                        if (LanInfoList == null || !LanInfoList.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        List<StampedDatatypeItem<LANDynamicData>> LanPerfList = _ddvShim.RetrieveInfo<LANDynamicData>();
                        // Without any dynamic data no record could be built, so this also ends
                        // with no data.
                        if (LanPerfList == null || !LanPerfList.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data parsing
                        var networkDataProfileList = new List<NetworkDataProfile>();
                        // Adapters without a matching dynamic sample add nothing to the list.
                        foreach (StampedDatatypeItem<LANStaticData> sInfo in LanInfoList)
                        {
                            StampedDatatypeItem<LANDynamicData>[] dInfoArray = LanPerfList?.Where(x => x.ItemId == sInfo.ItemId).ToArray();
                            // Each matching sample produces its own record with the adapter's
                            // static fields copied into it.
                            for (int index = 0; index < dInfoArray.Length; index++)
                            {
                                StampedDatatypeItem<LANDynamicData> dInfoItem = dInfoArray[index];
                                // Each record starts from default so no fields carry over between
                                // samples.
                                NetworkDataProfile networkDataProfile = default(NetworkDataProfile);
                                LANStaticData LanStaticDataItemValue = sInfo.Value;
                                var LanStaticDataItemTime = sInfo.Timestamp;
                                // Static fields come first, then the dynamic parser adds its
                                // fields to the same record.
                                DataProfileParserExtension.ParseLANStaticData(ref networkDataProfile, LanStaticDataItemValue, (ulong)LanStaticDataItemTime.ToFileTime());
                                LANDynamicData LanDynamicDataItemValue = dInfoItem.Value;
                                var LanDynamicDataItemTime = dInfoItem.Timestamp;
                                DataProfileParserExtension.ParseLANDynamicData(ref networkDataProfile, LanDynamicDataItemValue, (ulong)LanDynamicDataItemTime.ToFileTime());
                                // If no static adapter matches any dynamic sample, the list stays
                                // empty and the flush returns no data.
                                networkDataProfileList.Add(networkDataProfile);
                            }
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(request, networkDataProfileList);
                    }

                // Same structure as the LAN case, using the WLAN types and parsers and the same
                // network record type.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_WLANINFO:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<WLANStaticData>> WLANInfoItem = _ddvShim.RetrieveInfo<WLANStaticData>();
                        // Both WLAN lists are required and are read without a time range.
                        if (WLANInfoItem == null || !WLANInfoItem.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        List<StampedDatatypeItem<WLANDynamicData>> WLANPerfListItem = _ddvShim.RetrieveInfo<WLANDynamicData>();
                        // An empty dynamic list ends the request before any parsing.
                        if (WLANPerfListItem == null || !WLANPerfListItem.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data parsing
                        var networkDataProfileList = new List<NetworkDataProfile>();
                        // One record per matching dynamic sample; static adapters without samples
                        // add nothing.
                        foreach (StampedDatatypeItem<WLANStaticData> sInfo in WLANInfoItem)
                        {
                            StampedDatatypeItem<WLANDynamicData>[] dInfoArray = WLANPerfListItem?.Where(x => x.ItemId == sInfo.ItemId).ToArray();
                            // Each sample is paired with the same static values, written afresh
                            // into a new record.
                            for (int index = 0; index < dInfoArray.Length; index++)
                            {
                                StampedDatatypeItem<WLANDynamicData> dInfoItem = dInfoArray[index];
                                NetworkDataProfile networkDataProfile = default(NetworkDataProfile);
                                WLANStaticData WLANStaticDataItemValue = sInfo.Value;
                                var WLANStaticDataItemTime = sInfo.Timestamp;
                                // Static fields and their file time are written into the record
                                // first.
                                DataProfileParserExtension.ParseWLANStaticData(ref networkDataProfile, WLANStaticDataItemValue, (ulong)WLANStaticDataItemTime.ToFileTime());
                                WLANDynamicData WLANDynamicDataItemValue = dInfoItem.Value;
                                var WLANDynamicDataItemTime = dInfoItem.Timestamp;
                                // The dynamic parser then adds its values and that sample's own
                                // file time.
                                DataProfileParserExtension.ParseWLANDynamicData(ref networkDataProfile, WLANDynamicDataItemValue, (ulong)WLANDynamicDataItemTime.ToFileTime());
                                networkDataProfileList.Add(networkDataProfile);
                            }
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(request, networkDataProfileList);
                    }

                // Merges the four BIOS log types into one list of records, read from the last
                // stored BIOS log time up to the current moment.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_BIOSLOG:
                    {
                        // Marks the start of the BIOS log update in the shim log.
                        _ddvShim.Log($"CollectionRequestHandler(): Start to update BIOS_LOG result to DB");

                        // Data retrieval (not used)
                        _ddvShim.RetrieveInfo<PowerBiosLog>();
                        // These calls run without a time range and their results are not kept.
                        _ddvShim.RetrieveInfo<ProgressBiosLog>();
                        _ddvShim.RetrieveInfo<ThermalBiosLog>();
                        _ddvShim.RetrieveInfo<BiosLedBiosLog>();

                        // The window now ends at this moment rather than at the request start
                        // time.
                        queryEndTime = DateTimeOffset.Now;
                        // The start time comes from the BIOS log registry key, replacing the
                        // general retrieval time read at the top of the handler.
                        queryStartTime = Utils.AdjustLastDatetimeToValidRange(
                            Utils.GetFileTimestampDataFromDDVRegistry("LastBiosLogEntryTimeStamp"));
                        // Each of the four log types is queried over the same window.
                        List<StampedDatatypeItem<PowerBiosLog>> PowerLogListItem =
                            _ddvShim.RetrieveInfo<PowerBiosLog>(queryStartTime, queryEndTime);
                        List<StampedDatatypeItem<ProgressBiosLog>> ProgressLogListItem =
                            _ddvShim.RetrieveInfo<ProgressBiosLog>(queryStartTime, queryEndTime);
                        List<StampedDatatypeItem<ThermalBiosLog>> ThermalLogListItem =
                            _ddvShim.RetrieveInfo<ThermalBiosLog>(queryStartTime, queryEndTime);
                        List<StampedDatatypeItem<BiosLedBiosLog>> LedLogListItem =
                            _ddvShim.RetrieveInfo<BiosLedBiosLog>(queryStartTime, queryEndTime);

                        // Becomes true as soon as any one of the four log types returns data.
                        bool result = false;
                        // All log types share one record type, so their records are stored in a
                        // single list in the order power, progress, thermal, LED.
                        var biosLogDataProfileList = new List<BiosLogDataProfile>();
                        // An empty or null list for one log type is only logged; it does not stop
                        // the other types.
                        if (PowerLogListItem != null && PowerLogListItem.Any())
                        {
                            result = true;
                            foreach (StampedDatatypeItem<PowerBiosLog> bInfo in PowerLogListItem)
                            {
                                // Each log item becomes one record built from default with its own
                                // file time.
                                BiosLogDataProfile dataProfile = default(BiosLogDataProfile);
                                PowerBiosLog powerBiosLogItemValue = bInfo.Value;
                                var powerBiosLogItemTime = bInfo.Timestamp;
                                DataProfileParserExtension.ParsePowerBiosLog(ref dataProfile, powerBiosLogItemValue, (ulong)powerBiosLogItemTime.ToFileTime());
                                biosLogDataProfileList.Add(dataProfile);
                            }

                        }
                        else
                        {
                            _ddvShim.Log($"There is no PowerBiosLog back.");
                        }
                        // Progress log items are added after all power log items.
                        if (ProgressLogListItem != null && ProgressLogListItem.Any())
                        {
                            result = true;
                            foreach (StampedDatatypeItem<ProgressBiosLog> bInfo in ProgressLogListItem)
                            {
                                BiosLogDataProfile dataProfile = default(BiosLogDataProfile);
                                ProgressBiosLog powerBiosLogItemValue = bInfo.Value;
                                var powerBiosLogItemTime = bInfo.Timestamp;
                                DataProfileParserExtension.ParseProgressBiosLog(ref dataProfile, powerBiosLogItemValue, (ulong)powerBiosLogItemTime.ToFileTime());
                                biosLogDataProfileList.Add(dataProfile);
                            }

                        }
                        else
                        {
                            _ddvShim.Log($"There is no ProgressBiosLog back.");
                        }
                        // Thermal log items follow the progress log items.
                        if (ThermalLogListItem != null && ThermalLogListItem.Any())
                        {
                            result = true;
                            foreach (StampedDatatypeItem<ThermalBiosLog> bInfo in ThermalLogListItem)
                            {
                                BiosLogDataProfile dataProfile = default(BiosLogDataProfile);
                                ThermalBiosLog powerBiosLogItemValue = bInfo.Value;
                                var powerBiosLogItemTime = bInfo.Timestamp;
                                DataProfileParserExtension.ParseThermalBiosLog(ref dataProfile, powerBiosLogItemValue, (ulong)powerBiosLogItemTime.ToFileTime());
                                biosLogDataProfileList.Add(dataProfile);
                            }

                        }
                        else
                        {
                            _ddvShim.Log($"There is no ThermalBiosLog back.");
                        }
                        // LED log items are added last.
                        if (LedLogListItem != null && LedLogListItem.Any())
                        {
                            result = true;
                            foreach (StampedDatatypeItem<BiosLedBiosLog> bInfo in LedLogListItem)
                            {
                                BiosLogDataProfile dataProfile = default(BiosLogDataProfile);
                                BiosLedBiosLog powerBiosLogItemValue = bInfo.Value;
                                var powerBiosLogItemTime = bInfo.Timestamp;
                                DataProfileParserExtension.ParseBiosLedBiosLog(ref dataProfile, powerBiosLogItemValue, (ulong)powerBiosLogItemTime.ToFileTime());
                                biosLogDataProfileList.Add(dataProfile);
                            }
                        }
                        else
                        {
                            _ddvShim.Log($"There is no BiosLedBiosLog back.");
                        }

                        // Only when all four log types came back empty does the request end with
                        // no data.
                        if (!result)
                        {
                            _ddvShim.Log($"There is empty bios log data.");
                            // Nothing is flushed on this path.
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(
                            request,
                            biosLogDataProfileList);
                    }
                // This case has no braces, so its variables share the switch scope; it returns the
                // result of writing the EPSA entries over the time window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_EPSALOG:
                    _ddvShim.Log($"CollectionRequestHandler(): Start to update EPSA_LOG result to DB");
                    // The result of this call without a time range is not used.
                    _ddvShim.RetrieveInfo<EpsaLog, EpsaLogEntryData>();

                    // The window ends now and starts at the time read from the same registry key
                    // the BIOS log case uses.
                    queryEndTime = DateTimeOffset.Now;
                    queryStartTime = Utils.AdjustLastDatetimeToValidRange(
                        Utils.GetFileTimestampDataFromDDVRegistry("LastBiosLogEntryTimeStamp"));

                    // The shim builds the entry list directly, so an empty list from the window
                    // comes back from the helper as no data.
                    return (int)FlushEntryDataToDDVDatabase(
                         request,
                         _ddvShim.RetrieveInfo<EpsaLog, EpsaLogEntryData>(queryStartTime, queryEndTime));

                // Writes one record per static logical drive that has a drive index, adding the
                // dynamic values when present.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_STORAGE_INFO_SUMMARY:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<LogicalDriveStaticInfo>> logicalDriveStaticInfoList = _ddvShim.RetrieveInfo<LogicalDriveStaticInfo>();
                        // Static drive items are required; dynamic items are optional.
                        if (logicalDriveStaticInfoList == null || !logicalDriveStaticInfoList.Any())
                        {
                            _ddvShim.Log($"No logical drive static info for dataprofile: {(DDVLITE_REQUEST)request}.");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Read without a time range and matched to each drive by item id.
                        List<StampedDatatypeItem<LogicalDriveDynamicInfo>> logicalDriveDynamicInfoList = _ddvShim.RetrieveInfo<LogicalDriveDynamicInfo>();

                        // Data parsing
                        var logicalDriveSummaryProviderList = new List<LogicalDriveSummaryData>();
                        // The drive index cache is cleared before the loop so indexes are given
                        // fresh for this request.
                        DataProfileParserExtension.CleanLogicalDriveIndexCache();
                        foreach (StampedDatatypeItem<LogicalDriveStaticInfo> sInfo in logicalDriveStaticInfoList)
                        {
                            // Drives without an index are skipped, so they add no record.
                            if (DataProfileParserExtension.GetLogicalDriveIndexByItemID(sInfo.ItemId, out uint logicalDriveIndex))
                            {
                                LogicalDriveSummaryData logicalDriveSummaryData = default(LogicalDriveSummaryData);
                                var logicalDriveStaticInfoItemValue = sInfo.Value;
                                var logicalDriveStaticInfoItemTime = sInfo.Timestamp;
                                // The drive index is written with the static values and their file
                                // time.
                                DataProfileParserExtension.ParseLogicalDriveStaticInfo(ref logicalDriveSummaryData, logicalDriveStaticInfoItemValue, (ulong)logicalDriveStaticInfoItemTime.ToFileTime(), logicalDriveIndex);
                                StampedDatatypeItem<LogicalDriveDynamicInfo> logicalDriveDynamicInfoItem = logicalDriveDynamicInfoList?.Where(x => x.ItemId == sInfo.ItemId).FirstOrDefault();
                                // A drive without dynamic data keeps default values for the
                                // dynamic fields.
                                if (logicalDriveDynamicInfoItem is not null)
                                {
                                    var logicalDriveDynamicInfoItemValue = logicalDriveDynamicInfoItem.Value;
                                    var logicalDriveDynamicInfoItemTime = logicalDriveDynamicInfoItem.Timestamp;
                                    DataProfileParserExtension.ParseLogicalDriveDynamicInfo(ref logicalDriveSummaryData, logicalDriveDynamicInfoItemValue, (ulong)logicalDriveDynamicInfoItemTime.ToFileTime());
                                }

                                // Added only for drives that received an index.
                                logicalDriveSummaryProviderList.Add(logicalDriveSummaryData);
                            }
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(
                            request,
                            logicalDriveSummaryProviderList);
                    }
                    
                // Groups time-ranged NVIDIA samples into records of up to 64 GPU slots, starting a
                // new record each time a sample maps to slot 0.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_NVIDIAGRAPHIC:
                    {
                        // Data retrieval
                        var queryTime = GetLastEntryDataTimeStamp(nameof(NvidiaPerfDataProfile));
                        var graphicsDynamicInfoList = _ddvShim.RetrieveInfo<NvidiaGraphicDynamicInfo>(queryTime, queryEndTime);
                        // An empty window ends the request with no data.
                        if (graphicsDynamicInfoList == null || !graphicsDynamicInfoList.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data parsing
                        var graphicsDynamicDataProfileList = new List<NvidiaPerfDataProfile>();
                        // The slot index cache is cleared so the first item id seen maps from
                        // scratch for this request.
                        DataProfileParserExtension.CleanNvidiaGraphicDynamicIndexCache();
                        // Starts with a null GpuData array, which marks that no record is open
                        // yet.
                        NvidiaPerfDataProfile deviceData = default;
                        foreach (StampedDatatypeItem<NvidiaGraphicDynamicInfo> sInfo in graphicsDynamicInfoList)
                        {
                            // The return value is not checked; only the slot index given back
                            // through the out argument is used.
                            DataProfileParserExtension.GetNvidiaPerfDynamicIndexByItemID(sInfo.ItemId, out uint index);
                            // Slot 0 begins a new snapshot; with samples mapped to slots 0, 1, 0,
                            // 1 this builds two records, each with slots 0 and 1 filled.
                            if (index == 0)
                            {
                                // A non-null array shows a record is open, so it is saved before a
                                // new one is started.
                                if (deviceData.GpuData is not null)
                                {
                                    graphicsDynamicDataProfileList.Add(deviceData);
                                    // Resetting to default clears every field of the saved
                                    // record's local copy before the next snapshot.
                                    deviceData = default;
                                }

                                // The array has 64 slots, so the slot index given by the cache has
                                // to stay below 64 for the parser to fill it.
                                deviceData.GpuData = new NvidiaPerfGpuDataProfile[64];
                            }

                            NvidiaGraphicDynamicInfo nvidiaGraphicDynamicInfoItemValue = sInfo.Value;
                            var nvidiaGraphicDynamicInfoItemTime = sInfo.Timestamp;
                            // The sample's values and file time go into the slot named by the
                            // index, inside the open record.
                            DataProfileParserExtension.ParseNvidiaPerfDynamicInfo(ref deviceData, nvidiaGraphicDynamicInfoItemValue, (ulong)nvidiaGraphicDynamicInfoItemTime.ToFileTime(), index);
                        }

                        // The last open record is saved after the loop, since no further slot-0
                        // sample arrives to save it.
                        if (deviceData.GpuData is not null)
                        {
                            graphicsDynamicDataProfileList.Add(deviceData);
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(request, graphicsDynamicDataProfileList);
                    }

                // Builds exactly one summary record holding every static NVIDIA GPU in its own
                // slot.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_NVIDIAGRAPHIC_INFO_SUMMARY:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<NvidiaGraphicStaticInfo>> NvidiaGraphicStaticInfoList = _ddvShim.RetrieveInfo<NvidiaGraphicStaticInfo>();
                        // Static GPU data is required; no time range is used.
                        if (NvidiaGraphicStaticInfoList == null || !NvidiaGraphicStaticInfoList.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data parsing
                        var nvidiaPerfSummaryList = new List<NvidiaPerfSummaryDataProfile>();
                        NvidiaPerfSummaryDataProfile deviceData = default(NvidiaPerfSummaryDataProfile);
                        // The 64-slot array is made up front because the struct default leaves it
                        // null.
                        deviceData.GpuInfo = new NvidiaInfoGpuDataProfile[64];
                        // Slots are given in list order starting at 0, so the third GPU goes into
                        // slot 2.
                        uint index = 0;
                        foreach (StampedDatatypeItem<NvidiaGraphicStaticInfo> sInfo in NvidiaGraphicStaticInfoList)
                        {
                            NvidiaGraphicStaticInfo deviceInfo = sInfo.Value;
                            var deviceStaticInfoTime = sInfo.Timestamp;
                            // The post-increment passes the current slot and then moves to the
                            // next one.
                            DataProfileParserExtension.ParseNvidiaPerfStaticInfo(ref deviceData, deviceInfo, (ulong)deviceStaticInfoTime.ToFileTime(), index++);
                        }

                        // Exactly one summary record is written, however many GPUs were parsed
                        // into it.
                        nvidiaPerfSummaryList.Add(deviceData);

                        // Data storage
                        return (int)FlushToDDVDatabase(request, nvidiaPerfSummaryList);
                    }

                // Same grouping as the NVIDIA dynamic case, using the AMD types, the AMD slot
                // cache and the Ati record types.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_AMDGRAPHIC:
                    {
                        // Data retrieval
                        var queryTime = GetLastEntryDataTimeStamp(nameof(AtiPerfDataProfile));
                        var graphicsDynamicInfoList = _ddvShim.RetrieveInfo<AmdGraphicDynamicInfo>(queryTime, queryEndTime);
                        // No samples in the window ends the request with no data.
                        if (graphicsDynamicInfoList == null || !graphicsDynamicInfoList.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data parsing
                        var graphicsDynamicDataProfileList = new List<AtiPerfDataProfile>();
                        // The AMD slot cache is cleared so slot mapping starts fresh for this
                        // request.
                        DataProfileParserExtension.CleanAmdGraphicDynamicIndexCache();
                        // A null GpuData array marks that no record has been started.
                        AtiPerfDataProfile deviceData = default(AtiPerfDataProfile);
                        foreach (StampedDatatypeItem<AmdGraphicDynamicInfo> sInfo in graphicsDynamicInfoList)
                        {
                            // Only the slot index is used; the lookup's return value is not
                            // checked.
                            DataProfileParserExtension.GetAmdGraphicDynamicIndexByItemID(sInfo.ItemId, out uint index);
                            // A slot-0 sample saves the open record, if any, and starts a new one.
                            if (index == 0)
                            {
                                if (deviceData.GpuData is not null)
                                {
                                    graphicsDynamicDataProfileList.Add(deviceData);
                                    deviceData = default(AtiPerfDataProfile);
                                }

                                // Each new record gets its own 64-slot array, so saved records
                                // never share slots with the next one.
                                deviceData.GpuData = new AtiPerfGpuDataProfile[64];
                            }

                            AmdGraphicDynamicInfo amdGraphicDynamicInfoItemValue = sInfo.Value;
                            var amdGraphicDynamicInfoItemTime = sInfo.Timestamp;
                            // The sample is written into the open record at its slot with its own
                            // file time.
                            DataProfileParserExtension.ParseAmdGraphicDynamicInfo(
                                ref deviceData,
                                amdGraphicDynamicInfoItemValue,
                                (ulong)amdGraphicDynamicInfoItemTime.ToFileTime(),
                                index);
                        }

                        // Saves the last open record, since no later slot-0 sample will.
                        if (deviceData.GpuData is not null)
                        {
                            graphicsDynamicDataProfileList.Add(deviceData);
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(
                            request,
                            graphicsDynamicDataProfileList);
                    }

                // Builds one summary record with each static AMD GPU in its own slot, in list
                // order.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_AMDGRAPHIC_INFO_SUMMARY:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<AmdGraphicStaticInfo>> AmdGraphicStaticInfoItem = _ddvShim.RetrieveInfo<AmdGraphicStaticInfo>();
                        // Static AMD data is required and is read without a time range.
                        if (AmdGraphicStaticInfoItem == null || !AmdGraphicStaticInfoItem.Any())
                        {
                            _ddvShim.Log($"No Mandatory data for dataprofile:{(DDVLITE_REQUEST)request} .");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data parsing
                        var atiPerfSummaryList = new List<AtiPerfSummaryDataProfile>();
                        AtiPerfSummaryDataProfile deviceData = default(AtiPerfSummaryDataProfile);
                        // The array has 64 slots and is allocated because the struct default
                        // leaves it null.
                        deviceData.GpuInfo = new AtiInfoGpuDataProfile[64];
                        // The slot index starts at 0 and moves up by one per item.
                        uint index = 0;
                        foreach (StampedDatatypeItem<AmdGraphicStaticInfo> sInfo in AmdGraphicStaticInfoItem)
                        {
                            AmdGraphicStaticInfo deviceInfo = sInfo.Value;
                            var deviceStaticInfoTime = sInfo.Timestamp;
                            // Each GPU gets the next slot and its own file time.
                            DataProfileParserExtension.ParseAmdGraphicStaticInfo(ref deviceData, deviceInfo, (ulong)deviceStaticInfoTime.ToFileTime(), index++);
                        }

                        // Only one summary record is written per request.
                        atiPerfSummaryList.Add(deviceData);

                        // Data storage
                        return (int)FlushToDDVDatabase(request, atiPerfSummaryList);
                    }

                // Writes kernel crash entries from the stored crash time up to the chosen end
                // time.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_BSOD_EVENTS:
                    {
                        // Upon BSOD(intermediary reboot), trigger a full refresh on BSOD info
                        queryEndTime = _ddvShim?.RetrieveInfo<BsodEvent>()?.Any() == true ? DateTimeOffset.Now : queryEndTime;
                        // The registry value is read as Unix seconds, unlike the file-time values
                        // used by the other time keys.
                        var lastKernCrashTimestampData = Utils.GetTimestampDataFromDDVRegistry("LastKernCrashTime");
                        // A zero value ends the request with no data before any time-ranged query
                        // is made.
                        if (lastKernCrashTimestampData == 0)
                        {
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Converts the stored seconds to a UTC offset time; for example 86400
                        // becomes one day after the Unix epoch.
                        queryStartTime = DateTimeOffset.FromUnixTimeSeconds(lastKernCrashTimestampData);

                        // Data retrieval and storage
                        return (int)FlushEntryDataToDDVDatabase(
                            request,
                            _ddvShim.RetrieveInfo<BsodEvent, KernelCrashEntryData>(queryStartTime, queryEndTime));
                    }

                // Same pattern as the kernel crash case, using the WER crash event types and their
                // own registry key.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_WER_BSOD_EVENTS:
                    {
                        // Upon BSOD(intermediary reboot), trigger a full refresh on BSOD info
                        queryEndTime = _ddvShim?.RetrieveInfo<WERBsodEvent>()?.Any() == true ? DateTimeOffset.Now : queryEndTime;
                        // Read as Unix seconds; zero ends the request with no data.
                        var lastWERBsodEventQueryTimestampData = Utils.GetTimestampDataFromDDVRegistry("LastWERBsodEventQueryTime");
                        if (lastWERBsodEventQueryTimestampData == 0)
                        {
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // The stored seconds become the window start.
                        queryStartTime = DateTimeOffset.FromUnixTimeSeconds(lastWERBsodEventQueryTimestampData);

                        // Data retrieval
                        return (int)FlushEntryDataToDDVDatabase(
                            request,
                            _ddvShim.RetrieveInfo<WERBsodEvent, WERBsodEventEntryData>(queryStartTime, queryEndTime));
                    }

                // Writes application crash entries from the last stored entry time up to the
                // chosen end time.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_APPLICATION_CRASH_EVENTS:
                    {
                        // Upon AppCrash, trigger a full refresh on application crash info
                        queryEndTime = _ddvShim?.RetrieveInfo<ApplicationCrashEvent>()?.Any() == true ? DateTimeOffset.Now : queryEndTime;
                        // The start time comes from the stored time for this entry type, clamped
                        // by the shared helper.
                        queryStartTime = GetLastEntryDataTimeStamp(nameof(ApplicationCrashEntryData));

                        // Data retrieval
                        return (int)FlushEntryDataToDDVDatabase(
                            request,
                            _ddvShim.RetrieveInfo<ApplicationCrashEvent, ApplicationCrashEntryData>(queryStartTime, queryEndTime));
                    }

                // Same pattern for SMI occurrences, with their own stored start time.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_SMI_EVENTS:
                    {
                        // Upon SMI, trigger a full refresh on SMI info
                        queryEndTime = _ddvShim?.RetrieveInfo<SmiOccurrence>()?.Any() == true ? DateTimeOffset.Now : queryEndTime;
                        // The start time is the last stored SMI entry time.
                        queryStartTime = GetLastEntryDataTimeStamp(nameof(SmiOccurrenceEntryData));

                        // Data retrieval
                        return (int)FlushEntryDataToDDVDatabase(
                            request,
                            _ddvShim.RetrieveInfo<SmiOccurrence, SmiOccurrenceEntryData>(queryStartTime, queryEndTime));
                    }

                // Same pattern for diagnostic performance events.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_DIAGNOSTIC_PERFORMANCE_EVENTS:
                    {
                        // Upon DPEReport, trigger a full refresh on DPEReport info
                        queryEndTime = _ddvShim?.RetrieveInfo<DiagnosticPerformanceEvent>()?.Any() == true ? DateTimeOffset.Now : queryEndTime;
                        // The start time is the last stored diagnostic performance entry time.
                        queryStartTime = GetLastEntryDataTimeStamp(nameof(DiagnosticPerformanceEntryData));

                        // Data retrieval
                        return (int)FlushEntryDataToDDVDatabase(
                            request,
                            _ddvShim.RetrieveInfo<DiagnosticPerformanceEvent, DiagnosticPerformanceEntryData>(queryStartTime, queryEndTime));
                    }

                // Nothing is stored for this request; the result only reports whether uptime data
                // could be read.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_OS_UPTIME_INFO:
                    {
                        // Retriveal data to detect DDV stall
                        List<StampedDatatypeItem<OperatingSystemUptimeInfo>> operatingSystemUptimeInfoList = _ddvShim.RetrieveInfo<OperatingSystemUptimeInfo>();
                        // Success when the list holds at least one item; null or empty gives the
                        // no-data code.
                        return (int)(operatingSystemUptimeInfoList?.Any() == true ? DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_SUCCESS : DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND);
                    }

                // Writes one record per distinct application name, picking one install entry for
                // each name.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_INSTALLED_APPLICATION_INFO:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<InstalledApplicationInfo>> applicationInternalInfoList = _ddvShim.RetrieveInfo<InstalledApplicationInfo>();
                        // An empty installed application list ends the request with no data.
                        if (applicationInternalInfoList == null || !applicationInternalInfoList.Any())
                        {
                            _ddvShim.Log($"No installed applications info for dataprofile: {(DDVLITE_REQUEST)request}.");
                            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_NO_DATA_FOUND;
                        }

                        // Data parsing
                        var installedApplicationSummaryList = new List<ApplicationSummaryDataProfile>();
                        // Entries without a name are dropped, and the rest are grouped by exact
                        // name, so names differing only in case form separate groups.
                        foreach (IGrouping<string, StampedDatatypeItem<InstalledApplicationInfo>> cInfoArray in applicationInternalInfoList
                            .Where(x => !string.IsNullOrEmpty(x.Value.Name))
                            .GroupBy(x => x.Value.Name))
                        {
                            // Each application record starts from default.
                            ApplicationSummaryDataProfile deviceData = default(ApplicationSummaryDataProfile);

                            // A group with a non-system entry uses its first non-system entry;
                            // otherwise it uses its first entry, so a group made only of system
                            // components still yields a record.
                            var cInfoItem = cInfoArray.Count() > 1 &&
                                cInfoArray.Where(x => !x.Value.SystemComponent).Any() ?
                                cInfoArray.Where(x => !x.Value.SystemComponent).First() : // If there is any non-systemComponent in the array, parse the first non-systemComponent.
                                cInfoArray.First(); // Otherwise, parse the first element.
                            // Only the chosen entry's value and timestamp are parsed; other
                            // entries in the group are ignored.
                            InstalledApplicationInfo installedApplicationInfoItemValue = cInfoItem.Value;
                            var installedApplicationInfoItemTime = cInfoItem.Timestamp;
                            DataProfileParserExtension.ParseInstalledApplicationInfo(
                                ref deviceData,
                                installedApplicationInfoItemValue,
                                (ulong)installedApplicationInfoItemTime.ToFileTime());
                            // Sets bit 4 and puts the record's position in the upper bits; the
                            // third record, with position 2, adds 0x10 | 0x20000, which is
                            // 0x20010.
                            deviceData.EntryHdr.SubCode |= (uint)((1 << 4) | (installedApplicationSummaryList.Count << 16));
                            // Adding after the SubCode line keeps each record's position equal to
                            // the list count at the moment it was built, starting at 0.
                            installedApplicationSummaryList.Add(deviceData);
                        }

                        // Data storage
                        return (int)FlushToDDVDatabase(
                            request,
                            installedApplicationSummaryList);
                    }

                // Only checks for auxiliary storage items and logs when none came back; nothing is
                // written here.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EMERGENCY_MINI_CONFIGURATION:
                    {
                        // Data retrieval
                        List<StampedDatatypeItem<AuxiliaryStorageItem>> configInfoList = _ddvShim.RetrieveInfo<AuxiliaryStorageItem>();
                        // True when the list is null or empty.
                        if (configInfoList?.Any() is not true)
                        {
                            // The log is the only effect of a missing list; the case then breaks
                            // either way.
                            _ddvShim.Log($"No auxiliary storage item for dataprofile: {(DDVLITE_REQUEST)request}.");
                        }

                        // Leaving the first switch sends this request into the second switch,
                        // which has no case for it, so the request ends with the invalid-request
                        // code.
                        break;
                    }
            }

            // Every case here passes a shim-built entry list to FlushEntryDataToDDVDatabase; the
            // time-ranged ones use the start time from LastDataRetrievalTime and the end time
            // captured at the top, since no case that changes them reaches this switch.
            switch (request)
            {
                #region performance data
                // Read without a time range; the shim supplies the full current set of entries.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_OS_INFO_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<OperatingSystemInfo, OperatingSystemSummData>());

                // Monitor data read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_DISPLAY_INFO_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<MonitorInfo, MonitorSummData>());

                // Memory dynamic data is limited to the general retrieval window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_MEMORY_INFO_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<MemoryDynamicInfo, MemoryEntryData>(queryStartTime, queryEndTime));

                // Memory summary is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_MEMORY_INFO_SUM_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<MemoryStaticInfo, MemorySummaryEntryData>());

                // DIMM summary is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_DIMM_INFO_SUM_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<DimmInfo, DimmSummaryEntryData>());

                // Performance events are limited to the general retrieval window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_PERF_EVENT_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<OSSystemPerf, PerfEventDataEntry>(queryStartTime, queryEndTime));

                // Built-in display data is limited to the general retrieval window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_DISPLAY_INFO_DATA_ON_BATTERY_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<BuiltInDisplayInfo, DisplayInfoDataEntry>(queryStartTime, queryEndTime));

                // Security product data is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_ANTIVIRUS_INFO_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<SecurityProductInfo, AntiVirusDataEntry>());

                // Driver data is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_DRIVER_INFO_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<DriverInfo, DriverSummaryEntryData>());

                // Update data is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_DRIVER_UPDATE_INFO_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<UpdateInfo, UpdateSummaryEntryData>());

                // Physical disk static data is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_PHY_DISK_INFO_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<PhysicalDiskStaticInfo, PhysicalDiskDataEntry>());

                // Physical disk dynamic data is limited to the general retrieval window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_PHY_DISK_INFO_PERFORMANCE_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<PhysicalDiskDynamicInfo, PhysicalDiskDynamicDataEntry>(queryStartTime, queryEndTime));

                // Cable data is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_CABLE_DATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<CableInfo, CableEntryData>());

                // Disk temperature uses the dynamic SMART type over the general retrieval window,
                // unlike the SMART summary case above, which reads it without a range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_DISK_TEMPERATURE_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<SmartDynamicInfo, SmartDiskTemperatureDataEntry>(queryStartTime, queryEndTime));

                // NVMe health data is limited to the general retrieval window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_NVMEHEALTH_INFO_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<SmartNvmeInfo, NvmeHealthInfoDataEntry>(queryStartTime, queryEndTime));

                // Cellular data is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_CELLULAR_INFO_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<WWANData, WWANSummaryEntryData>());

                // Fan periodic entries use the general retrieval window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_FAN_PERFDATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<FanData, FanPeriodicDataEntry>(queryStartTime, queryEndTime));

                // The same fan data feeds the fan summary entries, but over the one-day window
                // from MaximumIntervalTimeOnDDV rather than the registry-based start.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_FAN_INFO_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<FanData, FanSummaryDataEntry>(queryTime: MaximumIntervalTimeOnDDV));

                // Thermal periodic entries use the general retrieval window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_TEMPERATURE_PERFDATA_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<ThermalInfo, ThermistorPeriodicDataEntry>(queryStartTime, queryEndTime));

                // Thermal summary entries use the one-day window, matching the fan summary case.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_TEMPERATURE_INFO_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<ThermalInfo, ThermistorSummaryDataEntry>(queryTime: MaximumIntervalTimeOnDDV));

                // Power plan data is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_POWER_PLAN_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<PowerPlan, PowerPlanEntryData>());

                // Battery dynamic data here uses the general window, while the battery summary
                // case uses the one-day window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_BATTERY_INFO_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<BatteryDynamicData, BatteryInfoEntryData>(queryStartTime, queryEndTime));

                // Charger data is read without a time range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_CHARGER_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<ChargerDynamicInfo, AdapterTypeDataEntry>());

                // Unlike the emergency EPSA case, this reads every EPSA entry without a time
                // range.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EPSA_LOG_JSON:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<EpsaLog, EpsaLogEntryData>());

                // Lid state events are limited to the general retrieval window.
                case (int)DDVLITE_REQUEST.DDVLITE_REQUEST_EVENT_LID_STATE_SUMMARY:
                    return (int)FlushEntryDataToDDVDatabase(
                        request,
                        _ddvShim.RetrieveInfo<LidStateChangeEvent, LidStateDataEntry>(queryStartTime, queryEndTime));
                #endregion performance data

                // Reached by any id that matches no case in either switch, and by the
                // mini-configuration request after its break.
                default:
                    // Same code as the request-type check at the top, so an unknown id and a wrong
                    // request type look alike to the caller.
                    return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_ERROR_INVALID_REQ;
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged here, with the request named through the enum
            // cast.
            _ddvShim.Log($"{nameof(CollectionRequestHandler)} request {(DDVLITE_REQUEST)request} with exception: {ex.Message}");
            // Any failure during retrieval, parsing or flushing becomes the internal-error code;
            // records already written before the failure stay stored.
            return (int)DDVLITE_REQUEST_RESULT.DDVLITE_REQUEST_FAILURE_INTERNAL_ERROR;
        }
    }
}
