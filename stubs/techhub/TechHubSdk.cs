// Stand-in for the TechHub SDK: item identifiers, stamped items, the client SDK over the device's
// data, the analytics alert export and the transmission to the server. A small working replacement:
// the device's data is the store file TECHHUB_STORE (default techhub-store.json in the working
// directory), read anew on every query; alerts and uploads are printed to standard output; the
// device's performance mode and data updates are not rebuilt and only print a line to standard error.
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Torritix.Client.Framework.Agent;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes.DeviceQuery;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public sealed class ItemId : IEquatable<ItemId>
    {
        public ItemId(string id) => Id = id;

        public string Id { get; }

        public bool Equals(ItemId? other) => other is not null && Id == other.Id;
        public override bool Equals(object? obj) => Equals(obj as ItemId);
        public override int GetHashCode() => Id.GetHashCode();
        public override string ToString() => Id;

        public static bool operator ==(ItemId? left, ItemId? right) => left?.Equals(right) ?? right is null;
        public static bool operator !=(ItemId? left, ItemId? right) => !(left == right);
    }
}

namespace Torritix.TechHub.Common.Utilities
{
    public sealed class StampedDatatypeItem<T>
    {
        public StampedDatatypeItem(ItemId itemId, DateTimeOffset timestamp, T value)
        {
            ItemId = itemId;
            Timestamp = timestamp;
            Value = value;
        }

        public ItemId ItemId { get; }
        public DateTimeOffset Timestamp { get; }
        public T Value { get; }
    }
}

namespace Torritix.TechHub.Sdk.BaseClientSdk
{
    public sealed class TechHubClientSdk
    {
        public TechHubClientSdk(Agent agent) => agent.Started += (_, _) => Available?.Invoke(this, EventArgs.Empty);

        /// <summary>Raised once the agent has started.</summary>
        public event EventHandler? Available;

        private static StoreFile ReadStore()
        {
            var path = Environment.GetEnvironmentVariable("TECHHUB_STORE");
            path = string.IsNullOrEmpty(path) ? "techhub-store.json" : path;
            return File.Exists(path) ? JsonParser.Default.Parse<StoreFile>(File.ReadAllText(path)) : new StoreFile();
        }

        /// <summary>The items of one datatype stamped in [from, to), in timestamp order.</summary>
        public List<StampedDatatypeItem<IMessage>> Query(MessageDescriptor datatype, DateTimeOffset? from, DateTimeOffset? to) =>
            ReadStore().Items
                .Where(item => item.Datatype == datatype.Name)
                .Select(item => (Item: item, Timestamp: item.Timestamp.ToDateTimeOffset()))
                .Where(stamped => (from is null || stamped.Timestamp >= from) && (to is null || stamped.Timestamp < to))
                .OrderBy(stamped => stamped.Timestamp)
                .Select(stamped => new StampedDatatypeItem<IMessage>(
                    new ItemId(stamped.Item.ItemId),
                    stamped.Timestamp,
                    JsonParser.Default.Parse(JsonFormatter.Default.Format(stamped.Item.Value), datatype)))
                .ToList();

        public DatatypeRestrictions GetDatatypeRestrictions(CancellationToken cancellationToken) =>
            ReadStore().Restrictions ?? new DatatypeRestrictions();

        public void SetPerformanceMode(bool enabled) =>
            System.Console.Error.WriteLine($"techhub performance mode {(enabled ? "on" : "off")}");

        public void RequestDataUpdate() => System.Console.Error.WriteLine("techhub data update requested");
    }
}

namespace Torritix.TechHub.Analytics
{
    public sealed class AnalyticsClient
    {
        public void ExportAlert(string serviceTag, IMessage alert) =>
            System.Console.Out.WriteLine($"alert {serviceTag} {alert.Descriptor.Name} {JsonFormatter.Default.Format(alert)}");
    }
}

namespace Torritix.TechHub.Transmission
{
    public sealed class TransmissionClient
    {
        public void SendToServer(IMessage message) =>
            System.Console.Out.WriteLine($"upload {message.CalculateSize()} {JsonFormatter.Default.Format(message)}");
    }
}

// Imported by the collector, nothing in them is called.
namespace Torritix.TechHub.Datatypes.Enums { }
namespace Torritix.TechHub.Sdk.ActionInterface { }
