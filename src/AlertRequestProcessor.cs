/*
 * Handles alert requests by dispatching on the request id to a DDVShimAnalyzer check, and returns
 * a Response code as an int. The two periodic alerts read their last query time from the registry,
 * export alerts for the span from that time to now, then write now back, so the next call starts
 * where this one ended. Any exception is traced and mapped to a failure code.
 */
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.DDVShim;
using Torritix.TechHub.AnalyticsDatatypes;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataCollector.Console;

internal class AlertRequestProcessor
{
    private const string TorritixDataVaultKeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Torritix Inc.\\TorritixDataVault\\";

    [return: MarshalAs(UnmanagedType.LPStr)]
    public static int AlertRequestHandler(DDVRequestStruct args, DDVShimAnalyzer ddvShimAnalyzer)
    {
        // Stores the time as a Windows file time in a QWord value under the key in
        // TorritixDataVaultKeyName.
        static void SetLastQueryTime(string valueName, DateTimeOffset utcFileTime) =>
            Utils.SetRegistryValue(TorritixDataVaultKeyName, valueName, RegistryValueKind.QWord, utcFileTime.ToFileTime());
        if (args.RequestType != RequestType.ALERT)
        {
            return (int)Response.REQUEST_NOT_SET;
        }
        try
        {
            if (args.RequestId == (int)AlertRequestId.AlertCheckSummary)
            {
                ddvShimAnalyzer.CheckSummaryResult(args);
            }
            else if(args.RequestId == (int)AlertRequestId.AlertCheckCableStatusChange)
            {
                DateTimeOffset utcOldTime = Utils.AdjustLastDatetimeToValidRange(Utils.GetFileTimestampDataFromDDVRegistry("LastCableStatusRetrievalTime"));
                DateTimeOffset utcNow = DateTimeOffset.UtcNow;
                ddvShimAnalyzer.CheckAndExportPeriodicDataAlert(typeof(CableStatusChangeAlert), utcOldTime, utcNow);
                // Written only after the export returns, so if the export throws, the old time
                // stays and the next call covers the same span again.
                SetLastQueryTime("LastCableStatusRetrievalTime", utcNow);
            }
            else if(args.RequestId == (int)AlertRequestId.AlertCheckWERBsod)
            {
                DateTimeOffset utcOldTime = Utils.AdjustLastDatetimeToValidRange(Utils.GetFileTimestampDataFromDDVRegistry("LastWERBsodAlertTimeStamp"));
                DateTimeOffset utcNow = DateTimeOffset.UtcNow;
                ddvShimAnalyzer.CheckAndExportPeriodicDataAlert(typeof(WERBsodAlert), utcOldTime, utcNow);
                SetLastQueryTime("LastWERBsodAlertTimeStamp", utcNow);
            }
            // A request id that matches none of the three branches also reaches here and reports
            // success without doing anything.
            return (int)Response.REQUEST_ACCEPTED_SUCCESSFULLY;
        }
        catch (Exception e)
        {
            Trace.WriteLine($"{nameof(AlertRequestHandler)} Alert ({args.RequestId}): [DTPSHIM] An unexpected error occurred: {e.Message}");
            return (int)Response.REQUEST_COMPLETED_FAILED;
        }
    }
}
