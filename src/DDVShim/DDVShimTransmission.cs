/*
 * Uploads the analysis result for a request, which the analyzer finds in the collector's data,
 * together with the analyzer's service tag and the chassis type in ParamTable. A missing or empty
 * result is only logged, and nothing is sent.
 */
using Torritix.DataVault.Analysis;
using Torritix.DataVault.DataProfile;
using Torritix.TechHub.Datatypes.DataServiceObjects;
using Torritix.TechHub.Transmission;

namespace Torritix.DataVault.DDVShim;

/// <summary>Uploads analysis results to the server.</summary>
public sealed class DDVShimTransmission
{
    private readonly TransmissionClient _transmission = new();

    public void SendDataToServer(DDVRequestStruct args, DDVShimCollector collector, DDVShimAnalyzer analyzer)
    {
        var result = analyzer.GetAnalysisResultBy(args, collector);
        if (string.IsNullOrEmpty(result))
        {
            collector.Log($"SendDataToServer(): no analysis result for request {args.RequestId}, nothing is sent");
            return;
        }

        // ChassisType is 0 unless SetChassisType ran before this call.
        _transmission.SendToServer(new DataServiceUpload
        {
            ServiceTag = analyzer.ServiceTag,
            ChassisType = ParamTable.ChassisType,
            RequestId = args.RequestId,
            Result = result,
        });
    }
}
