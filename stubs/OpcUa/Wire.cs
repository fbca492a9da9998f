// Stand-in for the OPC UA SDK's opc.tcp transport. This is NOT the OPC UA binary encoding: it is
// a small request/response protocol of this stand-in over TCP. A request is one Service byte and
// its arguments, written with BinaryWriter (node ids as their text form, values, which are of the
// primitive types, as a TypeCode byte and their invariant text); the server answers each request
// in turn on the same connection.
using System.Globalization;
using System.Net.Sockets;

namespace Opc.Ua;

internal enum Service : byte { GetEndpoints, Read, Write, Browse }

internal static class Wire
{
    public static void WriteValue(BinaryWriter w, object? value)
    {
        var code = value == null ? TypeCode.Empty : Convert.GetTypeCode(value);
        w.Write((byte)code);
        if (value != null) w.Write(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
    }

    public static object? ReadValue(BinaryReader r)
    {
        var code = (TypeCode)r.ReadByte();
        return code == TypeCode.Empty ? null : Convert.ChangeType(r.ReadString(), code, CultureInfo.InvariantCulture);
    }

    // 4840 when the URL has no port.
    public static (string Host, int Port) Address(string url)
    {
        var uri = new Uri(url);
        if (uri.Scheme != "opc.tcp") throw new ArgumentException($"Not an opc.tcp URL: {url}");
        return (uri.Host, uri.Port < 0 ? 4840 : uri.Port);
    }
}

// The client end: one request at a time, each within the timeout.
internal sealed class Channel : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly BinaryReader _r;
    private readonly BinaryWriter _w;
    private bool _broken;

    private Channel(TcpClient tcp, int timeoutMs)
    {
        _tcp = tcp;
        var stream = tcp.GetStream();
        stream.ReadTimeout = stream.WriteTimeout = timeoutMs;
        _r = new BinaryReader(stream);
        _w = new BinaryWriter(new BufferedStream(stream));
    }

    public bool Connected => !_broken && _tcp.Connected;

    public static async Task<Channel> OpenAsync(string url, int timeoutMs)
    {
        var (host, port) = Wire.Address(url);
        var tcp = new TcpClient();
        using var cts = new CancellationTokenSource(timeoutMs);
        try { await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { tcp.Dispose(); throw new TimeoutException($"Connect to {url} timed out"); }
        catch { tcp.Dispose(); throw; }
        return new Channel(tcp, timeoutMs);
    }

    public void Call(Service service, Action<BinaryWriter> request, Action<BinaryReader> response)
    {
        lock (_r)
        {
            if (_broken) throw new IOException("The connection is closed.");
            try
            {
                _w.Write((byte)service);
                request(_w);
                _w.Flush();
                response(_r);
            }
            catch { _broken = true; throw; }
        }
    }

    public void Dispose() { _broken = true; _tcp.Dispose(); }
}
