/*
 * Handles Transmit requests by running SendDataToServer on a thread-pool task and returning 0 at
 * once, so the native caller never waits for the send. A result of 0 means the work was queued,
 * not that it finished. Any exception from the send is caught inside the task and logged through
 * the collector. Any other request type, or a null transmission, returns 3.
 */
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Datatypes.DataServiceObjects;
using Torritix.TechHub.Datatypes.Enums;
using Torritix.TechHub.Sdk.ActionInterface;
using Torritix.TechHub.Transmission;
using Google.Protobuf;
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataCollector.Console;

internal class TransmissionRequestProcessor
{
    [return: MarshalAs(UnmanagedType.LPStr)]
    public static int TransmissionRequestHandler(DDVRequestStruct args, Torritix.DataVault.DDVShim.DDVShimTransmission transmission, Torritix.DataVault.DDVShim.DDVShimAnalyzer analyzer, Torritix.DataVault.DDVShim.DDVShimCollector collector)
    {
        // 3 is the same code Program's switch returns for request types it does not recognise.
        int nInstCode = 3;

        if (DataProfile.RequestType.Transmit == args.RequestType &&
            transmission is not null)
        {
            // The task is discarded, so its outcome reaches no caller; the lambda uses the args
            // parameter, which is a struct copy made when it was passed by value.
            _ = Task.Run(() => {
                try
                {
                    transmission.SendDataToServer(args, collector, analyzer);
                }
                catch (Exception e)
                {
                    collector.Log("TransmissionRequestHandler(): [DTPSHIM] An unexpected error occurred: " + e.Message);
                }
            });

            return 0;
        }

        return nInstCode;
    }
}
