/*
 * Contract for running background work under a string key and cancelling it by that key.
 */
namespace MiviRen.Coordination;

public interface IBackgroundRunner
{
    void Run(string key, Func<Task> work);

    void Run(string key, Func<CancellationToken, Task> work);

    bool Cancel(string key);

    Task CancelAndWaitAsync(string key, CancellationToken ct = default);
}
