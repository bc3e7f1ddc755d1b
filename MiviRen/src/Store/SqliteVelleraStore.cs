/*
 * Persists entities as JSON rows in one SQLite table keyed by (type full name, id), while serving
 * all reads from per-type in-memory buckets. The constructor builds a name-to-type map, opens the
 * database, loads every row into the buckets in insertion order, and then rewrites states left in
 * flight. Each Add, Update and Remove changes the bucket and issues the matching SQL statement
 * inside one lock. Reads return JSON round-trip copies, so stored objects are never handed to
 * callers.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace MiviRen.Store;

/// <summary>
/// Durable single-file store. Every entity type keeps its own in-memory bucket (hydrated from
/// its JSON rows at startup); every Add/Update/Remove writes through to SQLite. Entities never touch
/// disk in their own format, so the on-disk shape is exactly the JSON serializer's output.
/// </summary>
public sealed class SqliteVelleraStore : IVelleraStore, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Keyed by CLR type and only accessed while holding _gate.
    /// </summary>
    private readonly Dictionary<Type, Bucket> _buckets = new();
    /// <summary>
    /// Maps the full names stored in the type column back to concrete IEntity types for Hydrate.
    /// </summary>
    private readonly Dictionary<string, Type> _typesByName;
    private readonly SqliteConnection _db;
    private readonly object _gate = new();

    private sealed class Bucket
    {
        public readonly Dictionary<string, object> ById = new();
        public readonly List<string> Order = new();
    }

    public SqliteVelleraStore(string dbPath)
    {
        // A bare file name resolves against the current directory, and the parent directory is
        // created if it is missing.
        var dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir!);

        // Only assemblies already loaded at this point are scanned. If an assembly fails to load
        // some of its types, the types that did load are still kept. Types sharing a full name
        // collapse to the first one found.
        _typesByName = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e)
                { return e.Types.Where(t => t is not null)!; }
            })
            .Where(t => t is not null
                        && typeof(IEntity).IsAssignableFrom(t)
                        && t is { IsAbstract: false, IsInterface: false })
            .GroupBy(t => t.FullName!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false, // avoid stray handles keeping the file locked past Dispose
        };
        _db = new SqliteConnection(csb.ToString());
        _db.Open();
        Exec("PRAGMA journal_mode=WAL;");
        Exec("CREATE TABLE IF NOT EXISTS entities (type TEXT NOT NULL, id TEXT NOT NULL, json TEXT NOT NULL, PRIMARY KEY(type, id));");
        // Hydrate must run after the table exists and before ReconcileInterrupted, which reads the
        // buckets through All.
        Hydrate();
        ReconcileInterrupted();
    }

    private Bucket BucketFor(Type t)
    {
        if (!_buckets.TryGetValue(t, out var b))
        {
            b = new Bucket();
            _buckets[t] = b;
        }
        return b;
    }

    public T Add<T>(T entity) where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor(typeof(T));
            if (!b.ById.ContainsKey(entity.Id))
                b.Order.Add(entity.Id);
            var json = JsonSerializer.Serialize(entity, Json);
            // The bucket keeps its own deserialized copy, built from the same JSON string that is
            // written to disk, so memory and row agree.
            b.ById[entity.Id] = JsonSerializer.Deserialize<T>(json, Json)!;
            // Persist runs inside the lock, so concurrent writers reach SQLite one at a time.
            Persist(typeof(T), entity.Id, json);
        }
        return entity;
    }

    public T Update<T>(T entity) where T : class, IEntity => Add(entity);

    public T? Get<T>(string id) where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor(typeof(T));
            return b.ById.TryGetValue(id, out var v) ? Copy<T>(v) : null;
        }
    }

    /// <summary>
    /// Takes object because buckets store values untyped; the round-trip turns the value back into
    /// T.
    /// </summary>
    private static T Copy<T>(object e) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(e, Json), Json)!;

    public bool Remove<T>(string id) where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor(typeof(T));
            if (!b.ById.Remove(id)) return false;
            b.Order.Remove(id);
            Delete(typeof(T), id);
        }
        return true;
    }

    public IReadOnlyList<T> All<T>() where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor(typeof(T));
            return b.Order.Select(id => Copy<T>(b.ById[id])).ToList();
        }
    }

    public IReadOnlyList<T> Query<T>(Func<T, bool> predicate) where T : class, IEntity
    {
        lock (_gate)
        {
            var b = BucketFor(typeof(T));
            return b.Order
                .Select(id => Copy<T>(b.ById[id]))
                .Where(predicate)
                .ToList();
        }
    }

    private void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private void Persist(Type type, string id, string json)
    {
        using var cmd = _db.CreateCommand();
        // Upsert: on an existing (type, id) only the json column changes and the row keeps its
        // rowid, so Hydrate's rowid ordering reproduces first-insertion order.
        cmd.CommandText =
            "INSERT INTO entities (type, id, json) VALUES ($t, $i, $j) " +
            "ON CONFLICT(type, id) DO UPDATE SET json = excluded.json;";
        cmd.Parameters.AddWithValue("$t", type.FullName!);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.Parameters.AddWithValue("$j", json);
        cmd.ExecuteNonQuery();
    }

    private void Delete(Type type, string id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM entities WHERE type = $t AND id = $i;";
        cmd.Parameters.AddWithValue("$t", type.FullName!);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    private void Hydrate()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT type, id, json FROM entities ORDER BY rowid;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var typeName = reader.GetString(0);
            var id = reader.GetString(1);
            var json = reader.GetString(2);
            // Rows whose type name matches no loaded type, or whose JSON does not yield an
            // IEntity, are skipped but stay in the table.
            if (!_typesByName.TryGetValue(typeName, out var type)) continue;
            if (JsonSerializer.Deserialize(json, type, Json) is not IEntity entity) continue;
            // The bucket key is the type resolved from the stored full name, which is the same key
            // Add gets from typeof(T).
            var b = BucketFor(type);
            if (!b.ById.ContainsKey(id))
                b.Order.Add(id);
            b.ById[id] = entity;
        }
    }

    /// <summary>
    /// Work that was in flight when the process died cannot actually still be running — reconcile
    /// durable state so nothing believes a dead attempt is alive. Interrupted missions and roles
    /// are marked blocked; live sessions are marked killed.
    /// </summary>
    private void ReconcileInterrupted()
    {
        // All returns copies, so each change takes effect only through Update, which also persists
        // it. For example, a mission in ReviewReady is rewritten as Blocked with a fresh
        // UpdatedAt.
        foreach (var mission in All<Models.Mission>())
        {
            if (mission.Status is Models.MissionStatus.Running
                or Models.MissionStatus.ReviewReady
                or Models.MissionStatus.TestReady)
            {
                mission.Status = Models.MissionStatus.Blocked;
                mission.UpdatedAt = DateTimeOffset.UtcNow;
                Update(mission);
            }
        }
        foreach (var role in All<Models.AgentRole>())
        {
            // Issues at most one Update per role, even when both its status and its activity
            // change.
            var changed = false;
            if (role.Status == Models.RoleStatus.Running)
            {
                role.Status = Models.RoleStatus.Blocked;
                changed = true;
            }
            if (role.Activity is not null)
            {
                role.Activity = null;
                changed = true;
            }
            if (changed) Update(role);
        }
        foreach (var session in All<Models.AgentSession>())
        {
            // A Pending session that never started is marked Killed as well.
            if (session.Status is Models.SessionStatus.Pending or Models.SessionStatus.Running)
            {
                session.Status = Models.SessionStatus.Killed;
                Update(session);
            }
        }
    }

    public void Dispose() => _db.Dispose();
}
