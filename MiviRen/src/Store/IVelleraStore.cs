/*
 * Generic entity store: add, update, get by id with a nullable result, remove reporting a bool,
 * list all, or filter by predicate.
 */
namespace MiviRen.Store;

public interface IVelleraStore
{
    T Add<T>(T entity) where T : class, IEntity;

    T Update<T>(T entity) where T : class, IEntity;

    T? Get<T>(string id) where T : class, IEntity;

    bool Remove<T>(string id) where T : class, IEntity;

    IReadOnlyList<T> All<T>() where T : class, IEntity;

    IReadOnlyList<T> Query<T>(Func<T, bool> predicate) where T : class, IEntity;
}
