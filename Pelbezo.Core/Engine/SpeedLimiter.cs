using System.Diagnostics;

namespace Pelbezo.Core.Engine;

/// <summary>
/// A token bucket shared by every connection it limits: each one takes the bytes it has just read and waits while the
/// bucket is in debt, so any number of connections together stay at the limit. The limit is read on every call, so a
/// change applies to running downloads at once; 0 means no limit.
/// </summary>
internal sealed class SpeedLimiter(Func<long> limit)
{
    private readonly object _gate = new();
    private double _tokens;
    private long _last = Stopwatch.GetTimestamp();

    public ValueTask WaitAsync(int bytes, CancellationToken ct)
    {
        TimeSpan wait;
        lock (_gate)
        {
            long rate = limit();
            long now = Stopwatch.GetTimestamp();
            double elapsed = (now - _last) / (double)Stopwatch.Frequency;
            _last = now;
            if (rate <= 0)
            {
                _tokens = 0;
                return ValueTask.CompletedTask;
            }
            // Nothing is saved up while idle, so no stretch of time ever gets more than the limit.
            _tokens = Math.Min(_tokens + elapsed * rate, 0) - bytes;
            if (_tokens >= 0)
                return ValueTask.CompletedTask;
            wait = TimeSpan.FromSeconds(Math.Min(-_tokens / rate, 10));
        }
        return new ValueTask(Task.Delay(wait, ct));
    }
}
