namespace Pelbezo.App.Controls;

/// <summary>
/// The last <see cref="Capacity"/> speed samples (bytes per second), oldest first, that a <see cref="SpeedGraph"/>
/// draws. Plain data with no WPF in it, so the view models that fill it run anywhere; the graph listens to
/// <see cref="Changed"/>.
/// </summary>
public sealed class SpeedHistory
{
    private readonly object _gate = new();
    private readonly double[] _samples;
    private int _start;
    private int _count;

    public SpeedHistory(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _samples = new double[capacity];
    }

    /// <summary>Raised after samples were added, on the thread that added them.</summary>
    public event EventHandler? Changed;

    public int Capacity => _samples.Length;

    public int Count
    {
        get { lock (_gate) return _count; }
    }

    /// <summary>The highest sample held; 0 when there is none.</summary>
    public double Max
    {
        get
        {
            lock (_gate)
            {
                var max = 0d;
                for (var i = 0; i < _count; i++)
                    max = Math.Max(max, _samples[(_start + i) % _samples.Length]);
                return max;
            }
        }
    }

    /// <summary>Adds a sample, dropping the oldest once full. A negative or non-finite speed counts as 0.</summary>
    public void Add(double bytesPerSecond)
    {
        lock (_gate)
            Push(bytesPerSecond);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Adds several samples in order with one <see cref="Changed"/>.</summary>
    public void AddRange(IEnumerable<double> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        lock (_gate)
            foreach (var sample in samples)
                Push(sample);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A copy of the samples, oldest first.</summary>
    public double[] ToArray()
    {
        lock (_gate)
        {
            var copy = new double[_count];
            for (var i = 0; i < _count; i++)
                copy[i] = _samples[(_start + i) % _samples.Length];
            return copy;
        }
    }

    private void Push(double sample)
    {
        if (!double.IsFinite(sample) || sample < 0)
            sample = 0;
        if (_count < _samples.Length)
            _samples[(_start + _count++) % _samples.Length] = sample;
        else
        {
            _samples[_start] = sample;
            _start = (_start + 1) % _samples.Length;
        }
    }
}
