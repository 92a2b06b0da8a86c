/*
 * Token-bucket throttle: the bucket holds at most one second's worth of bytes and refills by
 * elapsed time, while Throttle takes tokens in pieces under a lock and sleeps 20 ms between rounds
 * until every requested byte is paid.
 */
namespace AutoSync.Core.Legacy;

/// <summary>Token bucket shared by all concurrent transfers.</summary>
public sealed class RateLimiter
{
    private readonly long _bytesPerSecond;
    private readonly object _lock = new();
    private long _availableTokens;
    private long _lastRefillTicks;

    public RateLimiter(long bytesPerSecond)
    {
        _bytesPerSecond = bytesPerSecond;
        _availableTokens = bytesPerSecond;
        _lastRefillTicks = DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// A rate of zero or less turns Throttle into a no-op.
    /// </summary>
    public bool IsUnlimited => _bytesPerSecond <= 0;

    public void Throttle(long byteCount, CancellationToken ct)
    {
        if (IsUnlimited)
        {
            return;
        }

        while (byteCount > 0)
        {
            ct.ThrowIfCancellationRequested();
            lock (_lock)
            {
                Refill();
                var take = Math.Min(byteCount, _availableTokens);
                _availableTokens -= take;
                byteCount -= take;
            }

            if (byteCount > 0)
            {
                Thread.Sleep(20);
            }
        }
    }

    private void Refill()
    {
        var now = DateTime.UtcNow.Ticks;
        var elapsedSeconds = (now - _lastRefillTicks) / (double)TimeSpan.TicksPerSecond;
        if (elapsedSeconds <= 0)
        {
            return;
        }

        var add = (long)(elapsedSeconds * _bytesPerSecond);
        if (add > 0)
        {
            _availableTokens = Math.Min(_bytesPerSecond, _availableTokens + add);
            // The timestamp advances only once a whole token was added, so short gaps accumulate
            // instead of being truncated away.
            _lastRefillTicks = now;
        }
    }
}
