/*
 * Wraps a framework Agent built from fixed identity, product, plugin and certificate-trust
 * settings, and exposes its start and stop operations to Program. The constructor creates the
 * agent and a named logger, and GetAgent and GetLog hand both to the shim that Program builds.
 * Each forwarding method checks for a null agent, logs a warning and returns instead of calling
 * through. Program calls StartThread at startup, then StopThread followed by StopAgent when the
 * native main loop returns.
 */
using System.Diagnostics;
using System.Reflection;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.TechHub.Sdk.ClientCoreExtensions;
using Torritix.UnifiedAgent.Common;

namespace Torritix.DataVault.DataCollector.Console;

internal sealed class DDVLiteSubAgent: IDisposable
{
    /// <summary>
    /// Both GUIDs are passed straight to the UnifiedAgentConfig constructor and are the only
    /// identity values given to it.
    /// </summary>
    private static readonly Guid UniqueAgentGuid = Guid.Parse("{fb9b69dd-430d-4cac-ae62-c03775c05791}");
    private static readonly Guid UserProcessMutexGuid = Guid.Parse("db2e4471-7c2f-477d-a228-d04ef30a862c");
    private static readonly string ProductName = "Torritix.DataVault.DataCollector.SubAgent";
    private static readonly string ServiceName = "Torritix.DataVault.DataCollector.Service";
    /// <summary>
    /// Evaluated once, when the type is first used, from the file version resource of the assembly
    /// that contains Program.
    /// </summary>
    private static readonly string ProductVersion = FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).FileVersion;
    private static readonly bool AllowUnelevatedExecution = false;
#pragma warning disable CA1825 // Avoid zero-length array allocations.
    /// <summary>
    /// Filename patterns assigned to the config's PluginWildcards; they match on the framework
    /// plugin prefix, the unified agent prefix and three named TechHub SDK assemblies.
    /// </summary>
    private static readonly string[] PluginWildcards = new[]
    {
        "Torritix.Client.Framework.Plugin.*.dll",
        "Torritix.UnifiedAgent.*.dll",
        "Torritix.TechHub.Instrumentation.Sdk.dll",
        "Torritix.TechHub.Analytics.Sdk.dll",
        "Torritix.TechHub.Transmission.Sdk.dll"
    };
#pragma warning restore CA1825 // Avoid zero-length array allocations.

    private readonly Agent _agent;
    private readonly ILog _log;
    private const string LogId = "DDVLiteSubAgent";

    public Agent GetAgent()
    {
        return _agent;
    }
    public ILog GetLog()
    {
        return _log;
    }

    public DDVLiteSubAgent()
    {
        var tmpAgentConfig = new UnifiedAgentConfig(UniqueAgentGuid, UserProcessMutexGuid);
        tmpAgentConfig.ProductName = ProductName;
        tmpAgentConfig.ProductVersion = ProductVersion;
        tmpAgentConfig.ServiceName = ServiceName;
        tmpAgentConfig.PluginWildcards = PluginWildcards;
        tmpAgentConfig.AllowUnelevatedExecution = AllowUnelevatedExecution;
        // Both validation flags are combined, so the config asks for registry-based trust and a
        // signature check together.
        tmpAgentConfig.PluginValidationSchema = PluginValidationSchema.TrustBasedOnRegistry |
               PluginValidationSchema.CheckSignature;
        tmpAgentConfig.CertificateStores = new[] { "Torritix Trust" };
        // Each entry is a 20-byte certificate hash placed in the config's list of valid hashes,
        // next to the single certificate store named above.
        tmpAgentConfig.ValidCertificateHashes = new byte[][]
        {
            // thumbprint for Symantec,DigiCert,Torritix
            new byte[]{ 0x61,0xC1,0xD1,0x67,0x41,0x41,0x26,0x13,0x23,0xD6,0x91,0xA0,0x46,0xB2,0x59,0x6A,0x73,0x24,0x07,0x8E },
            new byte[]{ 0xC2,0x71,0xC1,0x7F,0x2B,0x7F,0x59,0x2B,0xA6,0xA4,0x26,0x7C,0x3E,0x98,0xBB,0xF3,0x4C,0x8D,0xB8,0xC4 },
            new byte[]{ 0x26,0x08,0x26,0xC5,0xAB,0xD4,0x20,0xEF,0xC3,0x7B,0xE1,0x09,0xFF,0xE3,0x69,0x45,0x67,0x06,0x0C,0x54 },
            new byte[]{ 0x42,0xD5,0xED,0x33,0x94,0xB2,0x72,0x67,0x2D,0x4A,0xCC,0xFB,0xD7,0xFE,0x9F,0xC8,0x8B,0xE8,0xCF,0x59 },
            new byte[]{ 0x28,0xAA,0x7A,0xE0,0xE5,0x3C,0xF9,0x52,0x72,0x64,0xD2,0x77,0xC2,0x1D,0xF3,0x6F,0x7F,0x6E,0xEE,0xEE },
            new byte[]{ 0x89,0xB0,0xED,0x0D,0x53,0x1C,0xC5,0xAF,0x10,0x4F,0xA9,0xAD,0xDD,0x8E,0xBE,0x91,0xBB,0x1E,0x77,0xB8 },
            new byte[]{ 0x99,0x93,0x3F,0x48,0x6C,0x93,0xFA,0x39,0xEA,0x1F,0x6B,0x9D,0x0D,0x5C,0x95,0xA8,0xC5,0x05,0x11,0xE9 },
            new byte[]{ 0xF9,0xE6,0x84,0x79,0x54,0xB7,0x29,0x0C,0x30,0xB1,0x61,0xA1,0xB1,0xDE,0x14,0x67,0xC3,0x24,0x63,0x38 },
        };
        // Agent and logger are created once here; both fields are readonly and are never
        // reassigned afterwards.
        _agent = new Agent(tmpAgentConfig);
        _log = _agent.CreateLogger(LogId);
    }

    /// <summary>
    /// Runs the agent on the calling thread and returns only when the agent's own RunAndBlock
    /// returns.
    /// </summary>
    public void RunAndBlock()
    {
        if(_agent is null)
        {
            _log.Warning_("RunAndBlock agent is null.");
            return;
        }
        _agent.RunAndBlock();
    }
    /// <summary>
    /// Registers the agent for shutdown before starting it, so the registration is already in place
    /// when the agent begins running.
    /// </summary>
    public void StartThread()
    {
        if(_agent is null)
        {
            _log.Warning_("StartThread agent is null.");
            return;
        }
        _agent.RegisterForShutdown();
        _agent.Start();
    }
    /// <summary>
    /// Stops the agent's thread; Program calls this before StopAgent, and Dispose calls it only
    /// while the thread is alive.
    /// </summary>
    public void StopThread()
    {
        if(_agent is null)
        {
            _log.Warning_("StopThread agent is null.");
            return;
        }
        _agent.Stop();
    }
    /// <summary>
    /// Forwards to the agent's StopAgent; Program calls it after StopThread during exit.
    /// </summary>
    public void StopAgent()
    {
        if(_agent is null)
        {
            _log.Warning_("StopAgent agent is null.");
            return;
        }
        _agent.StopAgent();
    }

    /// <summary>
    /// Stops the thread only when IsThreadAlive is true, so disposing after Program has already
    /// stopped it does not call Stop again.
    /// </summary>
    public void Dispose()
    {
        _log.Debug_("Dispose StopThread()...");
        if(_agent is null)
        {
            _log.Error_("StartThread agent is null.");
        }
        else if(_agent.IsThreadAlive)
        {
            StopThread();
        }
        _log.Debug_("Dispose StopThread() returned.");
        GC.SuppressFinalize(this);
    }
}
