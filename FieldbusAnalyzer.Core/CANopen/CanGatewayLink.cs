using System.Buffers.Binary;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.CANopen.Models;

namespace FieldbusAnalyzer.Core.CANopen;

/// <summary>A CAN frame in the gateway's fixed 13-byte form: flags (bit 7 extended, bit 6 remote
/// request, bits 0-3 data length), the identifier high byte first, 8 data bytes.</summary>
internal readonly record struct CanFrame(uint CanId, byte[] Data, bool Rtr = false)
{
    public const int Size = 13;

    public byte[] ToBytes()
    {
        var b = new byte[Size];
        b[0] = (byte)((Rtr ? 0x40 : 0) | Math.Min(Data.Length, 8));
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(1), CanId);
        Data.AsSpan(0, Math.Min(Data.Length, 8)).CopyTo(b.AsSpan(5));
        return b;
    }

    public static CanFrame Parse(ReadOnlySpan<byte> b)
    {
        int dlc = Math.Min(b[0] & 0x0F, 8);
        bool rtr = (b[0] & 0x40) != 0;
        return new CanFrame(BinaryPrimitives.ReadUInt32BigEndian(b[1..]),
            rtr ? new byte[dlc] : b.Slice(5, dlc).ToArray(), rtr);
    }
}

/// <summary>One open connection to a CAN-to-Ethernet gateway over TCP (a stream of 13-byte frames)
/// or UDP (datagrams of one or more 13-byte frames).</summary>
internal sealed class CanGatewayLink : IDisposable
{
    private readonly TcpClient? _tcp;
    private readonly UdpClient? _udp;
    private readonly Queue<CanFrame> _pending = new();
    private readonly byte[] _rx = new byte[CanFrame.Size];
    private int _rxCount;   // bytes of a TCP frame read so far; kept across a timeout so the stream stays aligned

    private CanGatewayLink(TcpClient? tcp, UdpClient? udp) { _tcp = tcp; _udp = udp; }

    public static async Task<CanGatewayLink> OpenAsync(string ip, int port, CanopenConnectionType type, int timeoutMs)
    {
        if (type == CanopenConnectionType.UDP)
        {
            var udp = new UdpClient(ip.Contains(':') ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
            udp.Connect(ip, port);
            return new CanGatewayLink(null, udp);
        }
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            await tcp.ConnectAsync(ip, port, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            tcp.Dispose();
            throw new TimeoutException($"Timeout connecting to gateway {ip}:{port}");
        }
        catch { tcp.Dispose(); throw; }
        return new CanGatewayLink(tcp, null);
    }

    public async Task SendAsync(CanFrame frame)
    {
        var bytes = frame.ToBytes();
        if (_udp != null) await _udp.SendAsync(bytes).ConfigureAwait(false);
        else await _tcp!.GetStream().WriteAsync(bytes).ConfigureAwait(false);
    }

    /// <summary>Next frame that <paramref name="match"/> accepts (others are dropped), or null when
    /// none comes within the timeout.</summary>
    public async Task<CanFrame?> ReceiveAsync(Func<CanFrame, bool> match, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            while (true)
            {
                while (_pending.Count > 0)
                {
                    var f = _pending.Dequeue();
                    if (match(f)) return f;
                }
                if (_udp != null)
                {
                    var r = await _udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                    for (int i = 0; i + CanFrame.Size <= r.Buffer.Length; i += CanFrame.Size)
                        _pending.Enqueue(CanFrame.Parse(r.Buffer.AsSpan(i, CanFrame.Size)));
                }
                else
                {
                    int n = await _tcp!.GetStream().ReadAsync(_rx.AsMemory(_rxCount), cts.Token).ConfigureAwait(false);
                    if (n == 0) throw new IOException("Gateway closed the connection");
                    if ((_rxCount += n) < CanFrame.Size) continue;
                    _pending.Enqueue(CanFrame.Parse(_rx));
                    _rxCount = 0;
                }
            }
        }
        catch (OperationCanceledException) { return null; }
    }

    public void Dispose() { _tcp?.Dispose(); _udp?.Dispose(); }
}
