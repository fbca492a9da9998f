/*
 * Checks two shared diagnostics pieces: DiagStats, which turns a list of trace frames into counts,
 * a success rate and latency figures, and the static ProtocolTracer, which keeps recent frames.
 * The stats test traces fixed numbers through the computation. The tracer tests save and restore
 * the Enabled flag and use their own Protocol labels, since other test classes in the "Tracer"
 * collection use the same buffer.
 */
using FieldbusAnalyzer.Core.Common;

namespace FieldbusAnalyzer.Tests.Common;

[Collection("Tracer")]
public class DiagnosticsTests
{
    /// <summary>
    /// The frame counts as an error exactly when an error message is given; the test below also
    /// builds an error with no message by hand.
    /// </summary>
    private static TraceFrame Frame(long latency, string? error = null, string protocol = "Test")
        => new(0, "127.0.0.1", 1, [], [], latency, error != null, error, Protocol: protocol);

    [Fact]
    public void DiagStats_LatencyOfSuccessesOnly_ErrorsSplitByMessage()
    {
        // Twenty successes with latencies 10, 20, ... 200 ms give min 10, average (10 + 200) / 2 =
        // 105, the 19th of 20 sorted values 190 for P95, and max 200.
        var frames = Enumerable.Range(1, 20).Select(i => Frame(i * 10)).ToList();
        frames.Add(Frame(5000, "Timeout: no reply within 3000 ms"));
        frames.Add(Frame(7000, "Request TIMED OUT"));
        frames.Add(Frame(9000, null));
        // An error frame with no message still counts, and goes to the other-errors count, not to
        // timeouts.
        frames[^1] = frames[^1] with { IsError = true };
        frames.Add(Frame(1, "Illegal Data Address"));

        // Error latencies of 5000, 7000, 9000 and 1 ms are left out of the latency figures,
        // otherwise the minimum would be 1 instead of 10.
        var s = DiagStats.Compute(frames);

        // Both "Timeout" and "TIMED OUT" land in TimeoutCount, so the timeout match does not
        // depend on case or exact wording.
        Assert.Equal((24, 20, 2, 2), (s.TotalCount, s.SuccessCount, s.TimeoutCount, s.OtherErrorCount));
        Assert.Equal((10L, 105L, 190L, 200L), (s.MinLatencyMs, s.AvgLatencyMs, s.P95LatencyMs, s.MaxLatencyMs));
        Assert.Equal(20.0 / 24 * 100, s.SuccessRate, 6);
        // An empty input returns the shared Empty instance rather than a new zeroed one.
        Assert.Same(DiagStats.Empty, DiagStats.Compute([]));
    }

    [Fact]
    public void ProtocolTracer_KeepsNewest1000_AndRecordsNothingWhenDisabled()
    {
        var before = ProtocolTracer.Enabled;
        try
        {
            ProtocolTracer.Enabled = true;
            // After 1005 records the buffer holds 1000, so the five oldest CapTest frames,
            // latencies 0 to 4, are dropped first.
            for (var i = 0; i < 1005; i++) ProtocolTracer.Record(Frame(i, protocol: "CapTest"));
            var frames = ProtocolTracer.Frames.ToArray();
            Assert.Equal(1000, frames.Length);
            Assert.Equal(1004, frames.Last(f => f.Protocol == "CapTest").LatencyMs);
            Assert.DoesNotContain(frames, f => f.Protocol == "CapTest" && f.LatencyMs < 5);

            ProtocolTracer.Enabled = false;
            var raised = 0;
            void OnAdded() => raised++;
            ProtocolTracer.FrameAdded += OnAdded;
            // With Enabled off, Record neither stores the frame nor raises FrameAdded.
            ProtocolTracer.Record(Frame(1, protocol: "Disabled"));
            ProtocolTracer.FrameAdded -= OnAdded;
            Assert.DoesNotContain(ProtocolTracer.Frames.ToArray(), f => f.Protocol == "Disabled");
            Assert.Equal(0, raised);
        }
        finally { ProtocolTracer.Enabled = before; }
    }

    [Fact]
    public void ProtocolTracer_FramesIsACopy_ThatLaterRecordsLeaveAlone()
    {
        var before = ProtocolTracer.Enabled;
        try
        {
            ProtocolTracer.Enabled = true;
            ProtocolTracer.Clear();
            ProtocolTracer.Record(Frame(1, protocol: "CopyTest"));
            // Frames returns a snapshot: the second Record does not appear in taken, so callers
            // can enumerate it while recording goes on.
            var taken = ProtocolTracer.Frames;
            ProtocolTracer.Record(Frame(2, protocol: "CopyTest"));
            Assert.Single(taken);
        }
        finally { ProtocolTracer.Enabled = before; }
    }
}
