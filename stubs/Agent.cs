// Stand-in for the plug-in agent framework (Torritix.Client.Framework, Torritix.UnifiedAgent) that the
// collector's sub-agent wraps. A plain host: it loads no plug-in and checks no signature; its agent
// thread counts its plug-ins as loaded at once and raises Started, and its loggers write to standard
// error.
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Interfaces
{
    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }
}

namespace Torritix.Client.Framework.Common
{
    [Flags]
    public enum PluginValidationSchema
    {
        None = 0,
        TrustBasedOnRegistry = 1,
        CheckSignature = 2,
    }
}

namespace Torritix.UnifiedAgent.Common
{
    public sealed class UnifiedAgentConfig
    {
        public UnifiedAgentConfig(Guid uniqueAgentGuid, Guid userProcessMutexGuid)
        {
            UniqueAgentGuid = uniqueAgentGuid;
            UserProcessMutexGuid = userProcessMutexGuid;
        }

        public Guid UniqueAgentGuid { get; }
        public Guid UserProcessMutexGuid { get; }
        public string? ProductName { get; set; }
        public string? ProductVersion { get; set; }
        public string? ServiceName { get; set; }
        public string[] PluginWildcards { get; set; } = Array.Empty<string>();
        public bool AllowUnelevatedExecution { get; set; }
        public PluginValidationSchema PluginValidationSchema { get; set; }
        public string[] CertificateStores { get; set; } = Array.Empty<string>();
        public byte[][] ValidCertificateHashes { get; set; } = Array.Empty<byte[]>();
    }
}

namespace Torritix.Client.Framework.Agent
{
    public sealed class Agent
    {
        private readonly ManualResetEventSlim _stopRequested = new();
        private Thread? _thread;

        public Agent(Torritix.UnifiedAgent.Common.UnifiedAgentConfig config)
        {
            Config = config;
        }

        public Torritix.UnifiedAgent.Common.UnifiedAgentConfig Config { get; }

        /// <summary>Raised on the agent thread once its plug-ins count as loaded.</summary>
        public event EventHandler? Started;

        public bool IsThreadAlive => _thread?.IsAlive == true;

        public ILog CreateLogger(string id) => new StandardErrorLog(id);

        public void Start()
        {
            _thread = new Thread(RunAndBlock) { IsBackground = true, Name = Config.ProductName };
            _thread.Start();
        }

        public void RunAndBlock()
        {
            Started?.Invoke(this, EventArgs.Empty);
            _stopRequested.Wait();
        }

        public void Stop()
        {
            _stopRequested.Set();
            if (_thread is not null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
        }

        public void StopAgent() => _stopRequested.Set();

        private sealed class StandardErrorLog : ILog
        {
            private readonly string _id;

            public StandardErrorLog(string id) => _id = id;

            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARNING", message);
            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message) => System.Console.Error.WriteLine($"[{_id}] {level} {message}");
        }
    }
}

namespace Torritix.TechHub.Sdk.ClientCoreExtensions
{
    public static class AgentShutdownExtensions
    {
        /// <summary>Stops the agent when the process exits.</summary>
        public static void RegisterForShutdown(this Agent agent) =>
            AppDomain.CurrentDomain.ProcessExit += (_, _) => agent.Stop();
    }
}
