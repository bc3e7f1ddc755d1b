namespace MiviRen.Coordination;

/// <summary>
/// A <see cref="IBackgroundRunner"/> for hosts without a deferred scheduler — specifically the
/// headless integration tests, which need dispatch to have actually run by the next line they
/// execute.
/// </summary>
public sealed class InlineBackgroundRunner : IBackgroundRunner
{
    /// <summary>
    /// Blocks the caller until the work finishes, and exceptions propagate to the caller rather
    /// than being swallowed.
    /// </summary>
    public void Run(string key, Func<Task> work)
        => work().GetAwaiter().GetResult();

    public void Run(string key, Func<CancellationToken, Task> work)
        => work(CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Nothing is ever pending once Run returns, so there is never anything to cancel.
    /// </summary>
    public bool Cancel(string key) => false;

    public Task CancelAndWaitAsync(string key, CancellationToken ct = default) => Task.CompletedTask;
}
