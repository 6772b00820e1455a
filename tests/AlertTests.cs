/*
 * Runs the collector in a process of its own for alert requests and checks its answer lines, its
 * exported alerts and the registry it leaves behind. The tests expect the last word of
 * InitialiseAlert as the service tag in every exported alert, and RunRule with a number runs one
 * rule. The stub AnalyticsClient prints each export as an "alert" line on standard output, so
 * counting those lines counts exports.
 */
using static DDVDataCollector.Tests.CollectorRun;

namespace DDVDataCollector.Tests;

public class AlertTests
{
    /// <summary>
    /// Counts lines, not occurrences: a line that holds the part twice counts once.
    /// </summary>
    private static int Count(string text, string part) => text.Split('\n').Count(line => line.Contains(part));

    [Fact]
    public void CableStatusChangeExportsTheAlertsSinceTheLastRetrievalOnce()
    {
        // The kept retrieval time lies 3 hours back, so of the items 4 and 2 hours old only the
        // newer one is exported; the second RunRule 2 adds no alert line.
        var run = Run("InitialiseAlert 0 0 TAG1\nRunRule 2\nRunRule 2\n",
            new[]
            {
                Item("CableStatusChangeAlert", "DOCK", TimeSpan.FromHours(4), "{\"cableName\":\"old\"}"),
                Item("CableStatusChangeAlert", "DOCK", TimeSpan.FromHours(2), "{\"cableName\":\"dock\",\"connected\":true}"),
            },
            new Dictionary<string, long> { ["LastCableStatusRetrievalTime"] = FileTimeAgo(TimeSpan.FromHours(3)) });

        Assert.Equal(2, Count(run.Output, "RunRule 2 -> 0"));
        Assert.Equal(1, Count(run.Output, "alert "));
        Assert.Contains("alert TAG1 CableStatusChangeAlert { \"cableName\": \"dock\", \"connected\": true }", run.Output);
    }

    [Fact]
    public void WerBsodExportsTheLastDayWhenNoTimeIsKeptAndTheSummaryCountsTheExports()
    {
        // With no time kept, the 2-day-old report falls outside the last day and only r1 goes out;
        // RunRule 1 then prints a summary counting that one export, and the time is written to the
        // registry.
        var run = Run("InitialiseAlert 0 0 TAG2\nRunRule 3\nRunRule 1\n",
            new[]
            {
                Item("WERBsodAlert", "WER", TimeSpan.FromDays(2), "{\"reportId\":\"old\"}"),
                Item("WERBsodAlert", "WER", TimeSpan.FromHours(2), "{\"reportId\":\"r1\"}"),
            });

        Assert.Contains("alert TAG2 WERBsodAlert { \"reportId\": \"r1\" }\nRunRule 3 -> 0", run.Output);
        Assert.Contains("alert TAG2 AlertSummary { \"exportedAlerts\": { \"WERBsodAlert\": 1 } }\nRunRule 1 -> 0", run.Output);
        Assert.Contains("LastWERBsodAlertTimeStamp", run.Registry);
    }

    [Fact]
    public void FailedExportKeepsTheWindow()
    {
        // The value holds only a field named unknown; the rule must answer 1 and write no
        // retrieval time to the registry.
        var run = Run("RunRule 2\n", new[] { Item("CableStatusChangeAlert", "DOCK", TimeSpan.FromHours(1), "{\"unknown\":1}") });

        Assert.Contains("RunRule 2 -> 1", run.Output);
        Assert.DoesNotContain("LastCableStatusRetrievalTime", run.Registry);
    }

    [Fact]
    public void OtherRuleDoesNothingAndUpdateDataAsksTheDevice()
    {
        // Rule 7 answers 0 but exports nothing and leaves the empty registry that Run wrote; the
        // log line is the one the stub SDK prints on RequestDataUpdate.
        var run = Run("RunRule 7\nUpdateDataForNextAlert\n", new[] { Item("WERBsodAlert", "WER", TimeSpan.FromHours(1), "{}") });

        Assert.Contains("RunRule 7 -> 0\nUpdateDataForNextAlert 0 -> 0", run.Output);
        Assert.Equal(0, Count(run.Output, "alert "));
        Assert.Equal("<values></values>", run.Registry);
        Assert.Contains("techhub data update requested", run.Log);
    }
}
