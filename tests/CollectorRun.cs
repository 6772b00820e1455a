/*
 * Starts the collector executable under Mono in a fresh temporary folder, feeds it requests on
 * standard input and gathers what it printed, logged, kept in the registry and wrote to its
 * database file. The store file and Mono's registry file are written into that folder before the
 * start, so a run sees only the items and times its test passes in. Afterwards the database is
 * split into records and the folder is deleted; Record lays one record's bytes over a struct.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DDVDataCollector.Tests;

/// <summary>
/// One run of the collector under Mono on the native service stand-in, in a folder of its own that
/// holds its store file, its database file and its registry.
/// </summary>
internal sealed class CollectorRun
{
    public string Output = string.Empty;
    public string Log = string.Empty;
    public int ExitCode;
    public string Registry = string.Empty;
    public List<(int Request, byte[] Bytes)> Records = new();

    /// <summary>A store item stamped <paramref name="ago"/> before now.</summary>
    public static string Item(string datatype, string itemId, TimeSpan ago, string value) =>
        $"{{\"datatype\":\"{datatype}\",\"itemId\":\"{itemId}\",\"timestamp\":\"{DateTime.UtcNow - ago:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}\",\"value\":{value}}}";

    /// <summary>
    /// A FILETIME (100-nanosecond ticks since 1601, UTC), the form in which the tests keep most
    /// registry times.
    /// </summary>
    public static long FileTimeAgo(TimeSpan ago) => (DateTimeOffset.UtcNow - ago).ToFileTime();

    public static CollectorRun Run(string requests, IEnumerable<string>? items = null, IDictionary<string, long>? registry = null, string restrictions = "{}")
    {
        var folder = Path.Combine(Path.GetTempPath(), "ddv-test-" + Guid.NewGuid().ToString("N"));
        var registryFolder = Path.Combine(folder, "registry");
        // MONO_REGISTRY_PATH points Mono at registryFolder; this folder under it holds the values
        // of the DataVault key that Utils reads.
        var key = Path.Combine(registryFolder, "LocalMachine", "software", "torritix inc.", "torritixdatavault");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(folder, "techhub-store.json"),
            $"{{\"items\":[{string.Join(",", items ?? Array.Empty<string>())}],\"restrictions\":{restrictions}}}");
        // Each given time becomes a qword value; with no times the file holds an empty values
        // element, which tests compare against to prove nothing was written.
        File.WriteAllText(Path.Combine(key, "values.xml"),
            $"<values>{string.Concat((registry ?? new Dictionary<string, long>()).Select(v => $"<value name=\"{v.Key}\" type=\"qword\">{v.Value}</value>"))}</values>");

        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DDVDataCollector.Console.exe")}\"")
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryFolder;
        start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Error";
        // Without TECHHUB_STORE the stub SDK falls back to techhub-store.json in the working
        // folder; the database is read back from datavault.db in that folder.
        start.EnvironmentVariables.Remove("TECHHUB_STORE");
        start.EnvironmentVariables.Remove("DDV_DATABASE");
        using var process = Process.Start(start)!;
        // Standard error is read in the background while standard output is read to its end, so
        // neither pipe can fill up and stall the collector; closing input ends the request list.
        var log = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(requests);
        process.StandardInput.Close();
        var run = new CollectorRun { Output = process.StandardOutput.ReadToEnd() };
        process.WaitForExit();
        run.Log = log.Result;
        run.ExitCode = process.ExitCode;

        run.Registry = File.ReadAllText(Path.Combine(key, "values.xml"));
        var database = Path.Combine(folder, "datavault.db");
        var bytes = File.Exists(database) ? File.ReadAllBytes(database) : Array.Empty<byte>();
        // Each record is a 4-byte request id, a 4-byte payload size and the payload, so a size of
        // 4112 moves the cursor 8 + 4112 bytes on.
        for (var at = 0; at < bytes.Length;)
        {
            var size = BitConverter.ToInt32(bytes, at + 4);
            run.Records.Add((BitConverter.ToInt32(bytes, at), bytes.Skip(at + 8).Take(size).ToArray()));
            at += 8 + size;
        }
        Directory.Delete(folder, true);
        return run;
    }

    /// <summary>The index-th record read back as the native service holds it.</summary>
    public T Record<T>(int index) where T : struct
    {
        // Pinning keeps the array in place while Marshal reads T from its address; the payload
        // must be at least as large as T.
        var handle = GCHandle.Alloc(Records[index].Bytes, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }
}
