namespace DDVDataCollector.Tests;

public class StartStopTests
{
    [Fact]
    public void StartAnswersPerformanceModeAndUnknownTypesThenStops()
    {
        var run = CollectorRun.Run("StartPerformance\nStopPerformance\n42\n");

        Assert.StartsWith("Startup 0 -> 0\nmessage DTPClientSdkAvailable\n", run.Output);
        Assert.Contains("StartPerformance 0 -> 0\nStopPerformance 0 -> 0\n42 0 -> 3\n", run.Output);
        Assert.Contains("techhub performance mode on\ntechhub performance mode off", run.Log);
        Assert.EndsWith("Shutdown 0 -> 0\n", run.Output);
        Assert.Contains("Unregistered has been done", run.Log);
        Assert.Contains("DDVLiteSubAgent.StopAgent", run.Log);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void ShutdownLineEndsTheRequests()
    {
        var run = CollectorRun.Run("Shutdown\nStartPerformance\n");

        Assert.DoesNotContain("StartPerformance", run.Output);
        Assert.EndsWith("Shutdown 0 -> 0\n", run.Output);
        Assert.Equal(0, run.ExitCode);
    }
}
