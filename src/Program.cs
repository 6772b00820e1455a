/*
 * Hands the process to a native WinMain in DDVDataCollector.Service.dll and passes it a managed
 * callback through which the native code sends requests. A Startup request creates the sub-agent
 * and MainShim and starts the agent thread. Later requests are routed to the shim's collector,
 * analyzer and transmission objects or to per-type request processors, which return 0 for success
 * and non-zero for failure. When the native call returns, Main waits up to five seconds for the
 * shim to report that it has unregistered, then stops the agent thread and the agent. The shim and
 * sub-agent live in static fields set during Startup and read by later requests and by Main.
 */
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataCollector.Console;

internal sealed class Program
{
    /// <summary>
    /// Both fields stay null until native code sends Startup; until then the request handler
    /// returns 1 for every request other than Startup.
    /// </summary>
    private static Torritix.DataVault.DDVShim.MainShim? _mainShim;
    private static DDVLiteSubAgent? _ddvLiteSubAgent;

    // keeps delegate from GC
    private static DDVRequestHandlerDelegate? _requestHandler;

    /// <summary>
    /// StdCall matches the DllImport declarations, so native code calls the handler as a stdcall
    /// function pointer, and the ref struct reaches it as a pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DDVRequestHandlerDelegate(
        ref Torritix.DataVault.DataProfile.DDVRequestStruct request);

    /// <summary>
    /// Main stays inside this call for the life of the native service, and its int result becomes
    /// the process exit code.
    /// </summary>
    [DllImport("DDVDataCollector.Service.dll",
        CharSet = CharSet.Ansi,
        ExactSpelling = false,
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true)]
    static extern int DDVDataCollectorWinMain(
        IntPtr hInstance,
        IntPtr hPrevInstance,
        [MarshalAs(UnmanagedType.LPStr)] string? lpCmdLine,
        int nShowCmd,
        [MarshalAs(UnmanagedType.FunctionPtr)] DDVRequestHandlerDelegate requestHandler);

    /// <summary>
    /// Sends a text message into the native side; the only caller is the ClientSdkAvailable
    /// handler.
    /// </summary>
    [DllImport("DDVDataCollector.Service.dll",
        CharSet = CharSet.Ansi,
        ExactSpelling = false,
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true)]
    static extern void PostDDVDataCollectorMessage(
        [MarshalAs(UnmanagedType.LPStr)] string msg);

    // Our entry point
    static int Main(string[] args)
    {
        Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: DDVDataCollectorWinMain...");
        _requestHandler = DDVRequestHandler;
        // Passes this assembly's first module handle as hInstance, no previous instance, the full
        // process command line and a show flag of 0.
        var nInstCode = DDVDataCollectorWinMain(
            Marshal.GetHINSTANCE(Assembly.GetExecutingAssembly().GetModules()[0]),
            IntPtr.Zero,
            Environment.CommandLine,
            0,
            _requestHandler);

        try
        {
            // Polls UnRegistered for up to 5000 ms; either outcome goes on to stop the agent, and
            // the result only picks the trace message. If Startup never ran, _mainShim is null,
            // the dereference throws, and the catch logs it and skips both stop calls.
            if(SpinWait.SpinUntil(() =>
                {
                    return _mainShim!.UnRegistered;
                }, 5000))
            {
                Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: Unregistered has been done...");
            }
            else
            {
                Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: Unregistered took too long to wait...");
            }
            Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: DDVLiteSubAgent.StopThread...");
            // The thread is stopped before the agent itself, matching the order in
            // DDVLiteSubAgent.
            _ddvLiteSubAgent!.StopThread();
            Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: DDVLiteSubAgent.StopAgent...");
            _ddvLiteSubAgent!.StopAgent();
        }
        catch(Exception e)
        {
            Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: Exception thrown when DDVLiteSubAgent.StopThread/StopAgent: {e.Message}");
        }

        Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: exitcode {nInstCode}");
        return nInstCode; // nInstCode == 0 success
    }

    /// <summary>
    /// Runs on the thread that delivered Startup, and the handler returns only after this method
    /// does, so Startup takes at least three seconds because of the sleep.
    /// </summary>
    private static void StartDDVShim()
    {
        Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: DDVShim...");
        Thread.Sleep(3000);

        // If construction fails, the exception is only logged and the fields may stay null; the
        // next block then throws on the null dereference and logs that too.
        try{
            _ddvLiteSubAgent = new DDVLiteSubAgent();
            _mainShim = new DDVShim.MainShim(_ddvLiteSubAgent.GetAgent(), _ddvLiteSubAgent.GetLog());
        }
        catch(Exception e)
        {
            Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: DDVShim throws exception: {e.Message}");
        }

        try{
            // The event handler is attached before the agent thread starts, so it is already in
            // place once the agent is running.
            _mainShim!.ClientSdkAvailable += DDVShim_ClientSdkAvailable;

            Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: DDVLiteSubAgent.StartThread...");
            _ddvLiteSubAgent!.StartThread();
        }
        catch(Exception e)
        {
            Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.Main: Exception thrown when DDVLiteSubAgent.StartThread: {e.Message}");
        }
    }

    /// <summary>
    /// Forwards the shim's event to native code as the fixed message DTPClientSdkAvailable.
    /// </summary>
    private static void DDVShim_ClientSdkAvailable(object? sender, EventArgs e)
    {
        PostDDVDataCollectorMessage("DTPClientSdkAvailable");
        Trace.WriteLine($"[{Thread.CurrentThread.ManagedThreadId,2}]Torritix.DataVault.Console.Program.DDVShim_ClientSdkAvailable");
    }

    // Exported to unmanaged (C++) code via P/Invoke
    [return: MarshalAs(UnmanagedType.LPStr)]
    private static int DDVRequestHandler(
        ref Torritix.DataVault.DataProfile.DDVRequestStruct args)
    {
        // Startup is handled before the shim lookups because the shim does not exist yet; it
        // returns 0 even when StartDDVShim caught an exception.
        if(args.RequestType == DataProfile.RequestType.Startup)
        {
            StartDDVShim();
            return 0; // nInstCode == 0 success
        }

        // If _mainShim is null or any of the three shim objects is missing, every remaining
        // request type, Shutdown included, returns 1.
        var dataCollector = _mainShim?.GetShimObject<DDVShim.DDVShimCollector>();
        var dataAnalyzer = _mainShim?.GetShimObject<DDVShim.DDVShimAnalyzer>();
        var dataTransmission = _mainShim?.GetShimObject<DDVShim.DDVShimTransmission>();

        if(dataCollector is null || dataAnalyzer is null || dataTransmission is null)
        {
            return 1; // nInstCode != 0 error
        }

        if(args.RequestType == DataProfile.RequestType.Shutdown)
        {
            // Success depends only on Unregister's result; Main checks UnRegistered after the
            // native call returns.
            if(_mainShim!.Unregister())
            {
                return 0; // nInstCode == 0 success
            }
            return 1; // nInstCode != 0 error
        }
        else if(args.RequestType == DataProfile.RequestType.StartPerformance)
        {
            // The mode, alert and update requests call the shim directly and return 0 without
            // checking any result.
            dataCollector.EnablePerformanceMode();
            return 0;
        }
        else if(args.RequestType == DataProfile.RequestType.StopPerformance)
        {
            dataCollector.DisablePerformanceMode();
            return 0;
        }
        else if(args.RequestType == DataProfile.RequestType.InitialiseAlert)
        {
            dataAnalyzer.InitAlert(args.InitAlertServiceTag);
            return 0;
        }
        else if(args.RequestType == DataProfile.RequestType.UpdateDataForNextAlert)
        {
            dataCollector.UpdateDataForNextAlert();
            return 0;
        }

        // The chassis type is set on the shared ParamTable only for requests that reach the
        // switch, before any processor runs.
        Analysis.ParamTable.SetChassisType(args.ChassisType);

        // The processor's int becomes the reply; for example, Transmit returns 0 once the send is
        // queued, and an unknown request type returns 3.
        var nInstCode = args.RequestType switch
        {
            DataProfile.RequestType.Collect
                => CollectionRequestProcessor.CollectionRequestHandler(args, dataCollector),
            DataProfile.RequestType.Analyze
                => AnalysisRequestProcessor.AnalysisRequestHandler(args, dataAnalyzer, dataCollector),
            DataProfile.RequestType.RunRule
                => AlertRequestProcessor.AlertRequestHandler(args, dataAnalyzer),
            DataProfile.RequestType.Transmit
                => TransmissionRequestProcessor.TransmissionRequestHandler(args, dataTransmission, dataAnalyzer, dataCollector),
            _ => 3
        };

        return nInstCode;
    }
}
