/*
 * Wraps the client SDK's query for the device's datatypes and turns the results into stamped typed
 * items or into entry records. Every RetrieveInfo overload ends in Retrieve, which queries by the
 * descriptor of a new T. The two-type overloads then pass those items to ToEntries, which fills
 * one TEntry per item. An empty query gives null rather than an empty list, so callers must check
 * for null. The other members pass straight through to the SDK or the log.
 */
using Google.Protobuf;
using Torritix.Client.Framework.Interfaces;
using Torritix.DataVault.DataProfile;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes.DeviceQuery;
using Torritix.TechHub.Sdk.BaseClientSdk;

namespace Torritix.DataVault.DDVShim;

/// <summary>Reads the device's data through the client SDK; every RetrieveInfo returns null when no item is found.</summary>
public sealed class DDVShimCollector
{
    private readonly TechHubClientSdk _clientSdk;
    private readonly ILog _log;

    public DDVShimCollector(TechHubClientSdk clientSdk, ILog log)
    {
        _clientSdk = clientSdk;
        _log = log;
    }

    public bool IsStopped { get; private set; }

    /// <summary>
    /// Only sets the flag; none of the collector's own queries check it.
    /// </summary>
    internal void Stop() => IsStopped = true;

    public void Log(string text) => _log.Info(text);

    public List<StampedDatatypeItem<T>>? RetrieveInfo<T>() where T : IMessage<T>, new() => Retrieve<T>(null, null);

    public List<StampedDatatypeItem<T>>? RetrieveInfo<T>(DateTimeOffset start, DateTimeOffset end) where T : IMessage<T>, new() =>
        Retrieve<T>(start, end);

    /// <summary>The items of the last <paramref name="queryTime"/> up to now.</summary>
    public List<StampedDatatypeItem<T>>? RetrieveInfo<T>(TimeSpan queryTime) where T : IMessage<T>, new()
    {
        // The window is [now - queryTime, now] in local time, so a queryTime of one hour reads the
        // last hour's items.
        var now = DateTimeOffset.Now;
        return Retrieve<T>(now - queryTime, now);
    }

    public List<TEntry>? RetrieveInfo<TData, TEntry>() where TData : IMessage<TData>, new() where TEntry : EntryDataBase, new() =>
        ToEntries<TData, TEntry>(RetrieveInfo<TData>());

    public List<TEntry>? RetrieveInfo<TData, TEntry>(DateTimeOffset start, DateTimeOffset end) where TData : IMessage<TData>, new() where TEntry : EntryDataBase, new() =>
        ToEntries<TData, TEntry>(RetrieveInfo<TData>(start, end));

    public List<TEntry>? RetrieveInfo<TData, TEntry>(TimeSpan queryTime) where TData : IMessage<TData>, new() where TEntry : EntryDataBase, new() =>
        ToEntries<TData, TEntry>(RetrieveInfo<TData>(queryTime));

    public DatatypeRestrictions RetrieveDatatypeRestrictions(CancellationTokenSource cancellationTokenSource) =>
        _clientSdk.GetDatatypeRestrictions(cancellationTokenSource.Token);

    public void EnablePerformanceMode() => _clientSdk.SetPerformanceMode(true);

    public void DisablePerformanceMode() => _clientSdk.SetPerformanceMode(false);

    public void UpdateDataForNextAlert() => _clientSdk.RequestDataUpdate();

    private List<StampedDatatypeItem<T>>? Retrieve<T>(DateTimeOffset? start, DateTimeOffset? end) where T : IMessage<T>, new()
    {
        // The cast to T expects the SDK to return values of the queried descriptor's type; an
        // empty result becomes null so that a missing datatype shows up as a null check.
        var items = _clientSdk.Query(new T().Descriptor, start, end);
        return items.Count == 0 ? null : items.ConvertAll(item => new StampedDatatypeItem<T>(item.ItemId, item.Timestamp, (T)item.Value));
    }

    /// <summary>
    /// Null stays null, so no items and no entries read the same; each entry gets its item's value
    /// and timestamp through SetData.
    /// </summary>
    private static List<TEntry>? ToEntries<TData, TEntry>(List<StampedDatatypeItem<TData>>? items) where TData : IMessage<TData> where TEntry : EntryDataBase, new() =>
        items?.ConvertAll(item =>
        {
            var entry = new TEntry();
            entry.SetData(item.Value, item.Timestamp);
            return entry;
        });
}
