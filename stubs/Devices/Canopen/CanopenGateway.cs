// Stands in for a CAN-to-Ethernet gateway (not here) with three CANopen nodes (ids 1-3) on its CAN
// bus. It carries CAN frames in the fixed 13-byte form (flags: bit 7 extended, bit 6 remote request,
// bits 0-3 data length; identifier high byte first; 8 data bytes) over TCP and UDP on one port of
// 127.0.0.1. Each frame goes to every node; the frames the nodes answer with go back to the sender.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace FieldbusAnalyzer.Devices.Canopen;

public sealed class CanopenGateway : IDisposable
{
    private const int FrameSize = 13;
    private readonly TcpListener _tcp;
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<TcpClient> _clients = new();
    private readonly CanopenStandInNode[] _nodes =
        [new(1, 0x00000191, 0x0401), new(2, 0x00020192, 0x0402), new(3, 0x00000191, 0x0403)];

    /// <summary>The bound port (TCP and UDP), chosen by the system when the constructor gets 0.</summary>
    public int Port { get; }

    public CanopenGateway(int port = 0)
    {
        for (int attempt = 0; ; attempt++)
        {
            var tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            int bound = ((IPEndPoint)tcp.LocalEndpoint).Port;
            try
            {
                _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, bound));
                (_tcp, Port) = (tcp, bound);
                break;
            }
            catch (SocketException)
            {
                tcp.Stop();   // UDP number taken: with port 0 try another
                if (port != 0 || attempt >= 20) throw;
            }
        }
        _ = AcceptLoopAsync();
        _ = UdpLoopAsync();
    }

    /// <summary>Puts one 13-byte frame on the bus and returns the nodes' answers in the same form.</summary>
    private byte[] Bus(ReadOnlySpan<byte> frame)
    {
        if ((frame[0] & 0x80) != 0) return [];   // CANopen nodes use 11-bit identifiers only
        uint canId = BinaryPrimitives.ReadUInt32BigEndian(frame[1..]);
        bool rtr = (frame[0] & 0x40) != 0;
        var data = frame.Slice(5, Math.Min(frame[0] & 0x0F, 8)).ToArray();
        var output = new List<byte>();
        lock (_nodes)
        {
            foreach (var node in _nodes)
                foreach (var (id, d) in node.Handle(canId, rtr, data))
                {
                    var f = new byte[FrameSize];
                    f[0] = (byte)d.Length;
                    BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(1), id);
                    d.CopyTo(f, 5);
                    output.AddRange(f);
                }
        }
        return output.ToArray();
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var client = await _tcp.AcceptTcpClientAsync(_cts.Token);
                lock (_clients) _clients.Add(client);
                _ = ServeAsync(client);
            }
        }
        catch (Exception) { /* stopped */ }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var frame = new byte[FrameSize];
            while (true)
            {
                await stream.ReadExactlyAsync(frame, _cts.Token);
                var answer = Bus(frame);
                if (answer.Length > 0) await stream.WriteAsync(answer, _cts.Token);
            }
        }
        catch (Exception) { /* client gone or stopped */ }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }

    private async Task UdpLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var r = await _udp.ReceiveAsync(_cts.Token);
                var answer = new List<byte>();
                for (int i = 0; i + FrameSize <= r.Buffer.Length; i += FrameSize)
                    answer.AddRange(Bus(r.Buffer.AsSpan(i, FrameSize)));
                if (answer.Count > 0) await _udp.SendAsync(answer.ToArray(), r.RemoteEndPoint, _cts.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { /* e.g. a sender that went away: keep serving */ }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _tcp.Stop();
        _udp.Dispose();
        lock (_clients) foreach (var c in _clients) c.Dispose();
    }
}
