namespace Misadex.IpAccess.Internal;

/// <summary>
/// Remembers one read for a while longer than its callers need it - the value
/// is kept within <see cref="_maxAge"/> of what the source currently says, so
/// a change an administrator makes (a new address, say) is never more than
/// that late.
/// </summary>
internal sealed class CachedRead<T> where T : class
{
    private readonly Func<CancellationToken, Task<T>> _read;
    private readonly TimeProvider _time;
    private readonly Func<TimeSpan> _maxAge;
    private readonly Lock _gate = new();
    private (T Value, DateTimeOffset At)? _kept;
    private Task<T>? _reading;
    private int _generation;

    public CachedRead(Func<CancellationToken, Task<T>> read, TimeProvider time, Func<TimeSpan> maxAge)
    {
        _read = read;
        _time = time;
        _maxAge = maxAge;
    }

    public async ValueTask<T> GetAsync(CancellationToken cancellationToken)
    {
        Task<T> read;
        TaskCompletionSource<T>? owner = null;
        int generation;
        using (_gate.EnterScope())
        {
            // Age within the limit is fresh, inclusive; the limit is read every call, so a changed
            // setting applies at once.
            if (_kept is { } kept && _time.GetUtcNow() - kept.At <= _maxAge())
            {
                return kept.Value;
            }

            // Only one read runs at a time: the first caller to miss starts it, later callers wait
            // on the same task.
            if (_reading is null)
            {
                // Continuations run asynchronously so that SetResult inside ReadAsync does not run
                // waiting callers' code inline.
                owner = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _reading = owner.Task;
            }

            read = _reading;
            // The generation is captured under the lock so an Invalidate between now and the
            // read's end is noticed.
            generation = _generation;
        }

        if (owner is not null)
        {
            // Started outside the lock, since the read function is arbitrary and may take long.
            _ = ReadAsync(owner, generation);
        }

        // Cancelling stops only this caller's wait; the shared read carries on for the others.
        return await read.WaitAsync(cancellationToken);
    }

    public void Invalidate()
    {
        using (_gate.EnterScope())
        {
            // A read already in flight must not repopulate the cache: it still
            // answers those waiting on it, and the next caller reads again.
            _generation++;
            _kept = null;
            _reading = null;
        }
    }

    private async Task ReadAsync(TaskCompletionSource<T> reading, int generation)
    {
        try
        {
            T value = await _read(CancellationToken.None);
            using (_gate.EnterScope())
            {
                // A read that began before an Invalidate answers its waiters but is not kept.
                if (generation == _generation)
                {
                    _kept = (value, _time.GetUtcNow());
                }

                // Cleared only if no newer read has replaced this one since an Invalidate.
                if (ReferenceEquals(_reading, reading.Task))
                {
                    _reading = null;
                }
            }

            reading.SetResult(value);
        }
        catch (Exception e)
        {
            // A failure is not cached; the next caller starts a fresh read.
            using (_gate.EnterScope())
            {
                if (ReferenceEquals(_reading, reading.Task))
                {
                    _reading = null;
                }
            }

            reading.SetException(e);
        }
    }
}
