// Stands in for a Siemens S7 PLC (a device that is not here): ISO-on-TCP (RFC 1006) on a loopback
// port; COTP connect accepted only for the configured slots of rack 0 (the low byte of the remote
// TSAP; other TSAPs get the connection closed), S7 setup communication, and Read Var / Write Var on
// DB, I, Q, M, timer and counter memory, with the S7 item return codes for bad addresses.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace FieldbusAnalyzer.Devices.S7;

public sealed class S7Plc : IDisposable
{
    public const int PduSize = 480;
    private const byte Ok = 0xFF, OutOfRange = 0x05, TypeNotSupported = 0x06, Inconsistent = 0x07, NoObject = 0x0A;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly HashSet<int> _slots;
    private readonly object _lock = new();
    /// <summary>
    /// Timers and counters here are plain stored words that never count down, and I, Q and M change
    /// only when a client writes them, unlike a running PLC, where the program cycle and timer time
    /// bases update them.
    /// </summary>
    private readonly Dictionary<byte, byte[]> _areas = new()
    {
        [0x81] = new byte[128], [0x82] = new byte[128], [0x83] = new byte[256], // I, Q, M
        [0x1D] = new byte[2 * 128], [0x1C] = new byte[2 * 128],                  // 128 timers, 128 counters
    };

    public int Port { get; }
    /// <summary>Data blocks by number; DB1 and DB2 of 256 bytes.</summary>
    public Dictionary<int, byte[]> DataBlocks { get; } = new() { [1] = new byte[256], [2] = new byte[256] };

    /// <summary>Serves on 127.0.0.1:port (0 = ephemeral) and accepts the given slots (default slot 1).</summary>
    public S7Plc(int port, params int[] slots)
    {
        _slots = slots.Length > 0 ? slots.ToHashSet() : [1];
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { _ = ServeAsync(await _listener.AcceptTcpClientAsync(_cts.Token)); }
            catch { return; }
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var c = client;
        var s = c.GetStream();
        try
        {
            while (true)
            {
                var head = new byte[4];
                await s.ReadExactlyAsync(head, _cts.Token);
                var frame = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2))];
                if (frame.Length < 7) return;
                head.CopyTo(frame, 0);
                await s.ReadExactlyAsync(frame.AsMemory(4), _cts.Token);
                byte[] reply;
                if (frame[5] == 0xE0) // COTP connection request
                {
                    if (!TsapAccepted(frame)) return;
                    reply = (byte[])frame.Clone();
                    reply[5] = 0xD0;
                    reply[6] = frame[8]; reply[7] = frame[9]; // destination ref = caller's source ref
                    reply[8] = 0; reply[9] = 1;
                }
                else if (frame[5] == 0xF0) // COTP data: one S7 PDU
                {
                    var pdu = Handle(frame[7..]);
                    if (pdu == null) return;
                    reply = new byte[7 + pdu.Length];
                    reply[0] = 3; reply[4] = 2; reply[5] = 0xF0; reply[6] = 0x80;
                    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), (ushort)reply.Length);
                    pdu.CopyTo(reply, 7);
                }
                else return;
                await s.WriteAsync(reply, _cts.Token);
            }
        }
        catch { }
    }

    private bool TsapAccepted(byte[] cr)
    {
        // Parameters follow the 7-byte fixed part (length indicator at offset 4).
        for (var o = 11; o + 1 < cr.Length; o += 2 + cr[o + 1])
            if (cr[o] == 0xC2 && cr[o + 1] == 2 && o + 3 < cr.Length)
                return cr[o + 3] >> 5 == 0 && _slots.Contains(cr[o + 3] & 0x1F);
        return false;
    }

    private byte[]? Handle(byte[] pdu)
    {
        // Only job PDUs (ROSCTR 1) are served: a userdata PDU, such as an SZL read that a real PLC
        // answers, gets the connection closed here.
        if (pdu.Length < 10 || pdu[0] != 0x32 || pdu[1] != 1) return null;
        int paramLen = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6)), dataLen = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(8));
        if (10 + paramLen + dataLen > pdu.Length || paramLen < 2) return null;
        var param = pdu.AsSpan(10, paramLen).ToArray();
        var data = pdu.AsSpan(10 + paramLen, dataLen).ToArray();
        switch (param[0])
        {
            case 0xF0 when paramLen >= 8:
                var pduSize = Math.Min(PduSize, (int)BinaryPrimitives.ReadUInt16BigEndian(param.AsSpan(6)));
                return Ack(pdu, [0xF0, 0, 0, 1, 0, 1, (byte)(pduSize >> 8), (byte)pduSize], [], 0, 0);
            // No limit on item count or on reply length is applied, so a reply may exceed the
            // negotiated PDU size, which a real PLC refuses.
            case 0x04 or 0x05 when paramLen >= 2 + 12 * param[1]:
                var read = param[0] == 0x04;
                var items = new List<byte>();
                var at = 0;
                lock (_lock)
                {
                    for (var i = 0; i < param[1]; i++)
                    {
                        var p = param.AsSpan(2 + 12 * i, 12);
                        if (read) ReadItem(p, items, i == param[1] - 1);
                        else items.Add(WriteItem(p, data, ref at));
                    }
                }
                return Ack(pdu, [param[0], param[1]], items.ToArray(), 0, 0);
            default:
                return Ack(pdu, [], [], 0x84, 0x04); // error on service processing
        }
    }

    private static byte[] Ack(byte[] job, byte[] param, byte[] data, byte errClass, byte errCode)
    {
        var r = new byte[12 + param.Length + data.Length];
        r[0] = 0x32; r[1] = 3; r[4] = job[4]; r[5] = job[5];
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(6), (ushort)param.Length);
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(8), (ushort)data.Length);
        r[10] = errClass; r[11] = errCode;
        param.CopyTo(r, 12);
        data.CopyTo(r, 12 + param.Length);
        return r;
    }

    /// <summary>Resolves an item to its memory and byte range, or an S7 return code.</summary>
    private byte Locate(ReadOnlySpan<byte> p, out byte[] mem, out int start, out int bytes)
    {
        mem = []; start = bytes = 0;
        byte ts = p[3], area = p[8];
        int count = BinaryPrimitives.ReadUInt16BigEndian(p[4..]), db = BinaryPrimitives.ReadUInt16BigEndian(p[6..]);
        var address = p[9] << 16 | p[10] << 8 | p[11];
        if (p[0] != 0x12 || p[2] != 0x10) return TypeNotSupported;
        if (area == 0x84 ? !DataBlocks.TryGetValue(db, out mem!) : !_areas.TryGetValue(area, out mem!)) return NoObject;
        (start, bytes) = ts switch
        {
            0x01 when count == 1 => (address >> 3, 1),   // bit: address in bits
            0x1C or 0x1D => (2 * address, 2 * count),    // counters/timers: by number, 2 bytes each
            0x02 => (address >> 3, count),               // bytes: address in bits
            0x04 => (address >> 3, 2 * count),           // words
            0x06 or 0x08 => (address >> 3, 4 * count),   // dwords, reals
            _ => (-1, 0)
        };
        if (start < 0 || (ts is 0x1C or 0x1D) != (area is 0x1C or 0x1D)) return TypeNotSupported;
        return start + bytes > mem.Length ? OutOfRange : Ok;
    }

    private void ReadItem(ReadOnlySpan<byte> p, List<byte> items, bool last)
    {
        var rc = Locate(p, out var mem, out var start, out var bytes);
        if (rc != Ok) { items.AddRange([rc, 0, 0, 0]); return; }
        byte[] value;
        (byte ts, int len) reply;
        if (p[3] == 0x01)
        {
            value = [(byte)(mem[start] >> (p[11] & 7) & 1)];
            reply = (0x03, 1);
        }
        else
        {
            value = mem.AsSpan(start, bytes).ToArray();
            reply = p[3] is 0x1C or 0x1D ? ((byte)0x09, bytes) : ((byte)0x04, bytes * 8);
        }
        items.AddRange([Ok, reply.ts, (byte)(reply.len >> 8), (byte)reply.len]);
        items.AddRange(value);
        if (!last && value.Length % 2 == 1) items.Add(0);
    }

    private byte WriteItem(ReadOnlySpan<byte> p, byte[] data, ref int at)
    {
        if (at + 4 > data.Length) return Inconsistent;
        byte ts = data[at + 1];
        int len = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at + 2));
        var n = ts is 0x03 or 0x09 or 0x07 ? len : (len + 7) / 8; // BIT, OCTET STRING, REAL count bytes
        var value = data.AsSpan(at + 4, Math.Min(n, Math.Max(0, data.Length - at - 4)));
        at += 4 + n + n % 2;
        var rc = Locate(p, out var mem, out var start, out var bytes);
        if (rc != Ok) return rc;
        if (value.Length != bytes || (p[3] == 0x01) != (ts == 0x03)) return Inconsistent;
        if (p[3] == 0x01)
        {
            var mask = (byte)(1 << (p[11] & 7));
            mem[start] = (byte)((value[0] & 1) != 0 ? mem[start] | mask : mem[start] & ~mask);
        }
        else value.CopyTo(mem.AsSpan(start));
        return Ok;
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
