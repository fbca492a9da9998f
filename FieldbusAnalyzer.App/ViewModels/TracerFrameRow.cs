/*
 * Turns a TraceFrame into display strings for the tracer grid: local time to the millisecond,
 * shortened hex of request and response, and an info column for exceptions or errors.
 */
using System;
using System.Linq;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.Core.Common;

namespace FieldbusAnalyzer.App.ViewModels;

public class TracerFrameRow
{
    public string Time       { get; }
    public string Protocol   { get; }
    public string Ip         { get; }
    public int    Port       { get; }
    public string ReqHex     { get; }
    public string RspHex     { get; }
    public long   LatencyMs  { get; }
    public bool   IsError    { get; }
    public string Info       { get; }

    public TracerFrameRow(TraceFrame f)
    {
        Time      = DateTimeOffset.FromUnixTimeMilliseconds(f.Timestamp).LocalDateTime.ToString("HH:mm:ss.fff");
        Protocol  = f.Protocol;
        Ip        = f.Ip;
        Port      = f.Port;
        ReqHex    = HexPreview(f.RequestBytes);
        // Uses hex when response bytes exist, otherwise the error message (or "Error") for failed
        // frames, and a dash otherwise.
        RspHex    = f.ResponseBytes is { Length: > 0 } ? HexPreview(f.ResponseBytes) : (f.IsError ? f.ErrorMessage ?? "Error" : "—");
        LatencyMs = f.LatencyMs;
        IsError   = f.IsError;
        // The exception code is shown as two hex digits, e.g. 2 becomes "Exception 0x02".
        Info      = f.IsException ? $"Exception 0x{f.ExceptionCode:X2}" : (f.ErrorMessage ?? "");
    }

    private static string HexPreview(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return "—";
        // Shows at most 24 bytes; a 30-byte frame shows 24 pairs followed by " …".
        var preview = string.Join(" ", bytes.Take(24).Select(b => $"{b:X2}"));
        return bytes.Length > 24 ? preview + " …" : preview;
    }
}
