/*
 * Keeps entities in memory, one bucket per entity type, each holding an id map plus a list of ids
 * in first-insertion order. Every read and write makes a JSON round-trip copy under one shared
 * lock. Callers therefore never hold a reference into stored state, and changing a returned object
 * has no effect until it is written back.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiviRen.Store;

/// <summary>
/// Non-durable store for tests and dev. Same copy-on-read / copy-on-write contract as the
/// SQLite store, but per-process volatile — state is lost when the process exits.
/// </summary>
public sealed class InMemoryVelleraStore : IVelleraStore
{
    /// <summary>
    /// The string enum converter makes enum members round-trip by name through Copy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ConcurrentDictionary<Type, object> _buckets = new();
    private readonly object _gate = new();

    private sealed class Bucket<T>
    {
        public readonly Dictionary<string, T> ById = new();
        public readonly List<string> Order = new();
    }

    /// <summary>
    /// Deep copy by serializing and deserializing, so only members the serializer reads and writes
    /// survive.
    /// </summary>
    private static T Copy<T>(T entity)
    {
        var json = JsonSerializer.Serialize(entity, Json);
        return JsonSerializer.Deserialize<T>(json, Json)!;
    }

    private Bucket<T> BucketFor<T>() =>
        (Bucket<T>)_buckets.GetOrAdd(typeof(T), _ => new Bucket<T>());

    public T Add<T>(T entity) where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor<T>();
            // Adding an id that already exists replaces its value but keeps its original position
            // in Order.
            if (!b.ById.ContainsKey(entity.Id))
                b.Order.Add(entity.Id);
            b.ById[entity.Id] = Copy(entity);
        }
        // Returns the caller's object, not the stored copy.
        return entity;
    }

    public T Update<T>(T entity) where T : class, IEntity => Add(entity);

    public T? Get<T>(string id) where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor<T>();
            return b.ById.TryGetValue(id, out var v) ? Copy(v) : null;
        }
    }

    public bool Remove<T>(string id) where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor<T>();
            if (!b.ById.Remove(id)) return false;
            b.Order.Remove(id);
            return true;
        }
    }

    public IReadOnlyList<T> All<T>() where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor<T>();
            return b.Order.Select(id => Copy(b.ById[id])).ToList();
        }
    }

    public IReadOnlyList<T> Query<T>(Func<T, bool> predicate) where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor<T>();
            // Copies are made before the predicate runs, so a predicate that mutates its argument
            // cannot alter stored entities.
            return b.Order
                .Select(id => Copy(b.ById[id]))
                .Where(predicate)
                .ToList();
        }
    }
}
