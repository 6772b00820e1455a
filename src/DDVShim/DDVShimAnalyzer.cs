using Google.Protobuf;
using Torritix.DataVault.DataProfile;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Sdk.BaseClientSdk;

namespace Torritix.DataVault.DDVShim;

/// <summary>Exports the device's alerts under the service tag of the last InitAlert and reads analysis results.</summary>
public sealed class DDVShimAnalyzer
{
    private readonly TechHubClientSdk _clientSdk;
    private readonly AnalyticsClient _analytics = new();
    private readonly Dictionary<string, int> _exportedAlerts = new();

    public DDVShimAnalyzer(TechHubClientSdk clientSdk) => _clientSdk = clientSdk;

    public string ServiceTag { get; private set; } = string.Empty;

    public void InitAlert(string serviceTag)
    {
        ServiceTag = serviceTag;
        _exportedAlerts.Clear();
    }

    /// <summary>Exports each alert of the given datatype stamped in [from, to).</summary>
    public void CheckAndExportPeriodicDataAlert(Type alertType, DateTimeOffset from, DateTimeOffset to)
    {
        var datatype = ((IMessage)Activator.CreateInstance(alertType)).Descriptor;
        foreach (var alert in _clientSdk.Query(datatype, from, to))
        {
            _analytics.ExportAlert(ServiceTag, alert.Value);
            _exportedAlerts[datatype.Name] = _exportedAlerts.TryGetValue(datatype.Name, out var count) ? count + 1 : 1;
        }
    }

    /// <summary>Exports how many alerts of each datatype were exported since InitAlert.</summary>
    public void CheckSummaryResult(DDVRequestStruct args)
    {
        var summary = new AlertSummary();
        summary.ExportedAlerts.Add(_exportedAlerts);
        _analytics.ExportAlert(ServiceTag, summary);
    }

    /// <summary>The newest analysis result for the request's id; null when there is none.</summary>
    public string? GetAnalysisResultBy(DDVRequestStruct args, DDVShimCollector collector) =>
        collector.RetrieveInfo<AnalysisResult>()?.LastOrDefault(item => item.Value.AnalysisId == args.RequestId)?.Value.Result;
}
