/*
 * Runs the collector on three AnalysisResult items and checks Analyze and Transmit: which result a
 * request id reads, what is uploaded and what is only logged. The stub TransmissionClient prints
 * each upload as an "upload" line on standard output.
 */
using static DDVDataCollector.Tests.CollectorRun;

namespace DDVDataCollector.Tests;

public class AnalysisTransmissionTests
{
    private static readonly string[] Results =
    {
        Item("AnalysisResult", "A", TimeSpan.FromHours(1), "{\"analysisId\":1,\"result\":\"newest\"}"),
        Item("AnalysisResult", "A", TimeSpan.FromHours(2), "{\"analysisId\":1,\"result\":\"older\"}"),
        Item("AnalysisResult", "A", TimeSpan.FromHours(3), "{\"analysisId\":2,\"result\":\"disk nearly full\"}"),
    };

    [Fact]
    public void AnalyzeStoresTheNewestResultOfTheId()
    {
        // Id 1 has results 1 and 2 hours old and the newer is printed; id 5 has none and answers
        // 2.
        var run = Run("Analyze 1\nAnalyze 5\n", Results);

        Assert.Contains("analysis 1 newest\nAnalyze 1 -> 0\nAnalyze 5 -> 2\n", run.Output);
        Assert.DoesNotContain("analysis 5", run.Output);
    }

    [Fact]
    public void TransmitUploadsTheResultWithTheServiceTagAndChassisType()
    {
        // Both Transmit requests answer 0, yet only request 2 is uploaded, with the tag from
        // InitialiseAlert and the chassis type 10 given as Transmit's second number.
        var run = Run("InitialiseAlert 0 0 TAG7\nTransmit 2 10\nTransmit 5 10\nsleep 1000\n", Results);

        Assert.Contains("Transmit 2 -> 0", run.Output);
        Assert.Contains("Transmit 5 -> 0", run.Output);
        Assert.Single(run.Output.Split('\n'), line => line.StartsWith("upload "));
        Assert.Contains("{ \"serviceTag\": \"TAG7\", \"chassisType\": 10, \"requestId\": 2, \"result\": \"disk nearly full\" }", run.Output);
        Assert.Contains("no analysis result for request 5, nothing is sent", run.Log);
    }
}
