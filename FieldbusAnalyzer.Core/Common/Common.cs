/*
 * Classifies traced request frames into success, timeout and other-error counts with latency
 * figures, and keeps a shared, capped buffer of frames. Frames are recorded only while tracing is
 * enabled, and listeners learn of changes through an event with no payload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using FieldbusAnalyzer.Core.EtherNetIP.Models;

namespace FieldbusAnalyzer.Core.Common;

// ─── Diagnostic Stats ────────────────────────────────────────────────

public record DiagStats
{
    public int  TotalCount       { get; init; }
    public int  SuccessCount     { get; init; }
    public int  TimeoutCount     { get; init; }
    public int  OtherErrorCount  { get; init; }
    public long MinLatencyMs     { get; init; }
    public long AvgLatencyMs     { get; init; }
    public long P95LatencyMs     { get; init; }
    public long MaxLatencyMs     { get; init; }

    public int    ErrorCount    => TimeoutCount + OtherErrorCount;
    /// <summary>
    /// Percentage from 0 to 100; an empty set gives 0 instead of dividing by zero.
    /// </summary>
    public double SuccessRate   => TotalCount == 0 ? 0 : (double)SuccessCount / TotalCount * 100;

    public static readonly DiagStats Empty = new();

    public static DiagStats Compute(IReadOnlyList<TraceFrame> frames)
    {
        if (frames.Count == 0) return Empty;

        int    total   = frames.Count;
        int    success = 0, timeout = 0, other = 0;
        var    lats    = new List<long>();

        foreach (var f in frames)
        {
            // Only successful frames add latencies, so min, average, p95 and max describe
            // successes alone and are 0 when every frame failed.
            if (!f.IsError)
            {
                success++;
                lats.Add(f.LatencyMs);
            }
            else
            {
                // Errors are sorted by case-insensitive substring match; a null message counts as
                // other.
                var msg = (f.ErrorMessage ?? "").ToLowerInvariant();
                if (msg.Contains("timeout") || msg.Contains("timed out"))
                    timeout++;
                else
                    other++;
            }
        }

        lats.Sort();
        // The cast truncates the mean, so 10, 11 and 11 give 10.
        long avg  = lats.Count > 0 ? (long)lats.Average() : 0;
        long min  = lats.Count > 0 ? lats[0]              : 0;
        long max  = lats.Count > 0 ? lats[lats.Count - 1] : 0;
        // Nearest-rank 95th percentile on the sorted list: 10 latencies give ceil(9.5)-1 = index
        // 9, the maximum; one latency gives index 0.
        long p95  = lats.Count > 0 ? lats[(int)Math.Ceiling(lats.Count * 0.95) - 1] : 0;

        return new DiagStats
        {
            TotalCount      = total,
            SuccessCount    = success,
            TimeoutCount    = timeout,
            OtherErrorCount = other,
            MinLatencyMs    = min,
            AvgLatencyMs    = avg,
            P95LatencyMs    = p95,
            MaxLatencyMs    = max
        };
    }
}

// ─── Protocol Tracer ─────────────────────────────────────────────────

public static class ProtocolTracer
{
    private static readonly object _lock = new();
    private static readonly List<TraceFrame> _frames = new();

    /// <summary>
    /// Off by default, so Record discards frames until a caller turns it on.
    /// </summary>
    public static bool Enabled { get; set; } = false;

    public static IReadOnlyList<TraceFrame> Frames
    {
        // A copy taken under the lock, so callers can loop over it while other threads Record.
        get { lock (_lock) return _frames.ToArray(); }
    }

    public static event Action? FrameAdded;

    public static void Record(TraceFrame frame)
    {
        if (!Enabled) return;

        lock (_lock)
        {
            _frames.Add(frame);
            // Caps the buffer at the 1000 most recent frames by dropping the oldest.
            if (_frames.Count > 1000)
                _frames.RemoveAt(0);
        }
        // Raised after the lock is released; it carries no frame, so handlers re-read Frames.
        FrameAdded?.Invoke();
    }

    public static void Clear()
    {
        lock (_lock) _frames.Clear();
        // Raised even while tracing is disabled, so listeners see the emptied buffer.
        FrameAdded?.Invoke();
    }
}
