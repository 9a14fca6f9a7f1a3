// Stand-in for the Windows performance counters (System.Diagnostics.PerformanceCounter), which
// exist only on Windows. Built off Windows instead of the package: it has only what CpuSampler
// calls and reads total CPU use from /proc/stat, whatever category or counter is named.
namespace System.Diagnostics;

public sealed class PerformanceCounter : IDisposable
{
    private ulong _lastIdle, _lastTotal;

    public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly) { }

    /// <summary>Percent of CPU time not idle since the last call; the first call returns 0.</summary>
    public float NextValue()
    {
        // "cpu  user nice system idle iowait irq softirq steal ..." (clock ticks since boot)
        var ticks = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1).Take(8).Select(ulong.Parse).ToArray();
        ulong idle = ticks[3] + ticks[4], total = 0;
        foreach (var t in ticks) total += t;

        var first = _lastTotal == 0;
        var dTotal = total - _lastTotal;
        var dIdle = idle - _lastIdle;
        (_lastIdle, _lastTotal) = (idle, total);
        if (first || dTotal == 0) return 0f;
        return 100f * (dTotal - dIdle) / dTotal;
    }

    public void Dispose() { }
}
