/*
 * Keeps the most recent rendered log lines in a bounded queue for later display, dropping the
 * oldest once capacity is exceeded; writes and snapshots share one lock.
 */
using System;
using System.Collections.Generic;
using NLog;
using NLog.Targets;

namespace Core.Logging;

public sealed class RecentLogTarget : TargetWithLayout
{
    private readonly int _capacity;
    private readonly System.Threading.Lock _sync = new();
    private readonly Queue<string> _entries = new();

    public RecentLogTarget(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _capacity = capacity;
    }

    public IReadOnlyList<string> Snapshot()
    {
        lock (_sync)
            return [.. _entries];
    }

    protected override void Write(LogEventInfo logEvent)
    {
        lock (_sync)
        {
            string message = RenderLogEvent(Layout, logEvent);
            _entries.Enqueue(message);
            // With capacity 3, the fourth message evicts the first.
            while (_entries.Count > _capacity)
                _entries.Dequeue();
        }
    }
}
