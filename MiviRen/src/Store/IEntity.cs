/*
 * Store entities share a settable string Id used for lookups.
 */
namespace MiviRen.Store;

public interface IEntity
{
    string Id { get; set; }
}
