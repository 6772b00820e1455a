/*
 * Feeds newline-separated requests to the collector via CollectorRun.Run, then checks its reply
 * lines, log and exit code. One test starts and stops performance mode and sends an unrecognized
 * request; the other checks that a Shutdown line ends input processing.
 */
namespace DDVDataCollector.Tests;

public class StartStopTests
{
    [Fact]
    public void StartAnswersPerformanceModeAndUnknownTypesThenStops()
    {
        var run = CollectorRun.Run("StartPerformance\nStopPerformance\n42\n");

        // The agent thread posts its message while Startup may still be returning.
        Assert.Contains("Startup 0 -> 0\n", run.Output);
        Assert.Contains("message DTPClientSdkAvailable\n", run.Output);
        // Replies keep input order, and the unrecognized 42 gets code 3 instead of 0.
        Assert.Contains("StartPerformance 0 -> 0\nStopPerformance 0 -> 0\n42 0 -> 3\n", run.Output);
        Assert.Contains("techhub performance mode on\n", run.Log);
        Assert.Contains("techhub performance mode off\n", run.Log);
        // Shutdown is still reported last, though the input never contained it.
        Assert.EndsWith("Shutdown 0 -> 0\n", run.Output);
        Assert.Contains("Unregistered has been done", run.Log);
        Assert.Contains("DDVLiteSubAgent.StopAgent", run.Log);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void ShutdownLineEndsTheRequests()
    {
        var run = CollectorRun.Run("Shutdown\nStartPerformance\n");

        // The request after Shutdown must get no reply line.
        Assert.DoesNotContain("StartPerformance", run.Output);
        Assert.EndsWith("Shutdown 0 -> 0\n", run.Output);
        Assert.Equal(0, run.ExitCode);
    }
}
