/*
 * Handles analysis requests by asking the analyzer for a result string and passing it to
 * DDVDataCollector.Service.dll as UTF-8 bytes in unmanaged memory. Exceptions are traced and
 * mapped to a failure code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.DDVShim;

namespace Torritix.DataVault.DataCollector.Console;

internal class AnalysisRequestProcessor
{
    [DllImport(@"DDVDataCollector.Service.dll", CharSet = CharSet.Auto, SetLastError = true,
               CallingConvention = CallingConvention.StdCall)]
    private static extern void StoreAnalysisResult(int requestId, IntPtr data, int dataSize);

    [return: MarshalAs(UnmanagedType.LPStr)]
    public static int AnalysisRequestHandler(DDVRequestStruct args, DDVShimAnalyzer _ddvShimAnalyzer, DDVShimCollector _ddvShimCollector)
    {
        if (args.RequestType != RequestType.ANALYSIS)
        {
            return (int)Response.REQUEST_NOT_SET;
        }
        IntPtr resultPtr = IntPtr.Zero;
        try
        {
            string? analysisResult = _ddvShimAnalyzer.GetAnalysisResultBy(args, _ddvShimCollector);
            if (string.IsNullOrEmpty(analysisResult))
            {
                // A null or empty result skips the native call and asks the caller for the result
                // instead.
                return (int)Response.GIVE_ME_ANALYSIS_RESULT;
            }

            // Appends a zero byte so the native side gets a terminated string; for "ok" the buffer
            // is 3 bytes and the size passed below is 2.
            byte[] buffer = Encoding.UTF8.GetBytes(analysisResult).Concat(new byte[] { 0x00 }).ToArray();
            resultPtr = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, resultPtr, buffer.Length);
            StoreAnalysisResult(args.RequestId, resultPtr, buffer.Length - 1);
            return (int)Response.REQUEST_ACCEPTED_SUCCESSFULLY;
        }
        catch (Exception e)
        {
            Trace.WriteLine($"{nameof(AnalysisRequestHandler)} Analysis ({args.RequestId}): [DTPSHIM] An unexpected error occurred: {e.Message}");
            return (int)Response.REQUEST_COMPLETED_FAILED;
        }
        finally
        {
            // Frees the buffer once the native call has returned, so the data is not valid after
            // that call. On an early return the pointer is still IntPtr.Zero, which FreeHGlobal
            // ignores.
            Marshal.FreeHGlobal(resultPtr);
        }
    }
}
