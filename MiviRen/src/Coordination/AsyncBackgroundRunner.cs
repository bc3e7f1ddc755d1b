using System.Collections.Concurrent;

namespace MiviRen.Coordination;

/// <summary>
/// Runs fire-and-forget work on <see cref="Task.Run(Func{Task})"/>'s queue — NOT the captured
/// <see cref="SynchronizationContext"/> — so a chat turn posted while a mission dispatches is
/// never queued behind a minutes-long worker turn.
///
/// This context-free scheduling is the load-bearing choice, not an optimisation. A dispatch
/// worker <c>await</c>s its chat turn to completion; the worker that runs that completion might
/// be the SAME dispatch thread that posted the turn (a console ThreadPool worker) — and when
/// that thread needs the context it posted to, posting back <i>to itself</i> re-enters and
/// deadlocks. ThreadPool scheduling sidesteps both the cross-thread dependency on the chat
/// context and any chance of that self-entry.
/// </summary>
public sealed class AsyncBackgroundRunner : IBackgroundRunner
{
    // (running task, its cancellation source) — the work token's source, so Cancel can reach it.
    private readonly ConcurrentDictionary<string, (Task Task, CancellationTokenSource Source)> _running = new();
    /// <summary>
    /// Guards the check-then-add in Run and the removal on completion so a key cannot gain two live
    /// tasks.
    /// </summary>
    private readonly object _gate = new();

    public void Run(string key, Func<Task> work) => Run(key, _ => work());

    public void Run(string key, Func<CancellationToken, Task> work)
    {
        CancellationTokenSource source;
        lock (_gate)
        {
            // A second Run for a key whose task is still running is ignored, not queued.
            if (_running.TryGetValue(key, out var existing) && !existing.Task.IsCompleted) return;
            source = new CancellationTokenSource();
            Task task = Task.Run(async () =>
            {
                try { await work(source.Token); }
                catch { /* a failing unit of work must not take the host down */ }
                finally
                {
                    // Taken under the gate so removal cannot interleave with Run's check and
                    // insert for the same key.
                    lock (_gate) _running.TryRemove(key, out _);
                    source.Dispose();
                }
            });
            // Stored after Task.Run returns; a task that finishes very fast runs its removal
            // first, blocked on the gate until this entry is in place.
            _running[key] = (task, source);
        }
    }

    public bool Cancel(string key)
    {
        if (!_running.TryGetValue(key, out var entry)) return false;
        // The source may already be disposed by the finishing task; true still means an entry was
        // found, not that cancellation took effect.
        try { entry.Source.Cancel(); } catch { }
        return true;
    }

    public async Task CancelAndWaitAsync(string key, CancellationToken ct = default)
    {
        if (!_running.TryGetValue(key, out var entry)) return;
        try { entry.Source.Cancel(); } catch (ObjectDisposedException) { }
        // Waits for the work to actually stop; ct only limits this wait and does not reach the
        // work itself.
        await entry.Task.WaitAsync(ct);
    }
}
