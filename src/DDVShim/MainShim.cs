using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;

namespace Torritix.DataVault.DDVShim;

/// <summary>
/// Holds the client SDK over the agent and, once the SDK is available, the collector, analyzer and
/// transmission shims that the requests use.
/// </summary>
public sealed class MainShim
{
    private TechHubClientSdk? _clientSdk;
    private readonly ILog _log;
    private object[] _shimObjects = Array.Empty<object>();

    public MainShim(Agent agent, ILog log)
    {
        _log = log;
        _clientSdk = new TechHubClientSdk(agent);
        _clientSdk.Available += ClientSdk_Available;
    }

    public event EventHandler? ClientSdkAvailable;

    public bool UnRegistered { get; private set; }

    private void ClientSdk_Available(object? sender, EventArgs e)
    {
        _shimObjects = new object[]
        {
            new DDVShimCollector(_clientSdk!, _log),
            new DDVShimAnalyzer(_clientSdk!),
            new DDVShimTransmission(),
        };
        ClientSdkAvailable?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The shim of type T, or null before the client SDK is available.</summary>
    public T? GetShimObject<T>() where T : class => _shimObjects.OfType<T>().FirstOrDefault();

    public bool Unregister()
    {
        GetShimObject<DDVShimCollector>()?.Stop();
        _clientSdk = null;
        UnRegistered = true;
        return true;
    }
}
