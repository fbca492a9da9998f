using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Core.Modbus.Models;

namespace FieldbusAnalyzer.Core.Modbus;

/// <summary>
/// Modbus/TCP client for a structure's Ip, Port and UnitId. Every call returns a ModbusResult
/// (never throws) and records one TraceFrame per request.
/// </summary>
public static class ModbusMaster
{
    private const int TimeoutMs = 3000;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static int _transactionId;

    /// <summary>
    /// Reads every detail over one connection; results are keyed by detail Id. The details are
    /// taken as they are at the start, so one added meanwhile waits for the next read.
    /// </summary>
    public static async Task<Dictionary<string, ModbusResult>> ReadAllAsync(ModbusStructure structure)
    {
        var results = new Dictionary<string, ModbusResult>();
        using var link = new Link(structure);
        foreach (var detail in structure.Details.ToList())
            results[detail.Id] = await ReadAsync(link, detail);
        return results;
    }

    /// <summary>Reads one detail; a write code is read through its CorrespondingReadFc.</summary>
    public static async Task<ModbusResult> ReadDetailAsync(ModbusDetail detail, ModbusStructure structure)
    {
        using var link = new Link(structure);
        return await ReadAsync(link, detail);
    }

    /// <summary>
    /// Sends the registers (or coil states) from ConvertToRegisters with the detail's write code;
    /// a detail that reads coils or holding registers is written with FC15 or FC16.
    /// </summary>
    public static async Task<ModbusResult> WriteDetailAsync(ModbusDetail detail, ModbusStructure structure, List<int> values)
    {
        using var link = new Link(structure);
        return await WriteAsync(link, detail, values);
    }

    /// <summary>
    /// The registers a write sends for typed text, the inverse of the display: comma-separated
    /// elements, each the number before its first space, unscaled and put in byteOrder. Bit takes
    /// true/false, on/off or 1/0, Raw a hex (0x..) or decimal register, String the whole text (two
    /// characters per register). Text that does not fit the type gives an empty list.
    /// </summary>
    public static List<int> ConvertToRegisters(string text, ModbusDataType type, ModbusEndian byteOrder, double scale, double offset)
    {
        try
        {
            if (type == ModbusDataType.String)
            {
                var bytes = Encoding.Latin1.GetBytes(text);
                var words = Enumerable.Range(0, (bytes.Length + 1) / 2)
                    .Select(i => bytes[2 * i] << 8 | (2 * i + 1 < bytes.Length ? bytes[2 * i + 1] : 0));
                return words.SelectMany(w => Reorder([w], byteOrder)).ToList();
            }
            var regs = new List<int>();
            foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var token = part.Split(' ')[0];
                if (type == ModbusDataType.Bit)
                    regs.Add(token.ToLowerInvariant() switch
                    {
                        "true" or "on" or "1" => 1,
                        "false" or "off" or "0" => 0,
                        _ => throw new FormatException()
                    });
                else if (type == ModbusDataType.Raw)
                    regs.Add(checked((ushort)(token.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? int.Parse(token[2..], NumberStyles.HexNumber, Inv) : int.Parse(token, Inv))));
                else
                    regs.AddRange(Encode(token, type, byteOrder, scale, offset));
            }
            return regs;
        }
        catch (Exception) { return []; }
    }

    private static List<int> Encode(string token, ModbusDataType type, ModbusEndian byteOrder, double scale, double offset)
    {
        ulong bits;
        if (type is ModbusDataType.Float32 or ModbusDataType.Float64)
        {
            var x = (double.Parse(token, NumberStyles.Float, Inv) - offset) / scale;
            bits = type == ModbusDataType.Float32 ? BitConverter.SingleToUInt32Bits((float)x) : BitConverter.DoubleToUInt64Bits(x);
        }
        else
        {
            // Decimal keeps 64-bit integers exact; its casts throw when the value does not fit.
            var d = Math.Round((decimal.Parse(token, NumberStyles.Float, Inv) - (decimal)offset) / (decimal)scale);
            bits = type switch
            {
                ModbusDataType.Int16 => (ushort)(short)d,
                ModbusDataType.UInt16 => (ushort)d,
                ModbusDataType.Int32 => (uint)(int)d,
                ModbusDataType.UInt32 => (uint)d,
                ModbusDataType.Int64 => (ulong)(long)d,
                _ => (ulong)d
            };
        }
        var n = type.RegisterCount();
        return Reorder(Enumerable.Range(0, n).Select(i => (int)(bits >> (16 * (n - 1 - i))) & 0xFFFF), byteOrder);
    }

    /// <summary>
    /// Maps registers between the wire and the high-word, high-byte-first order; the same swap
    /// serves both ways.
    /// </summary>
    private static List<int> Reorder(IEnumerable<int> words, ModbusEndian order)
    {
        var w = words.ToList();
        if (order is ModbusEndian.LittleEndian or ModbusEndian.LittleEndianByteSwap) w.Reverse();
        if (order is ModbusEndian.LittleEndian or ModbusEndian.BigEndianByteSwap)
            w = w.Select(x => (x & 0xFF) << 8 | (x >> 8 & 0xFF)).ToList();
        return w;
    }

    private static async Task<ModbusResult> ReadAsync(Link link, ModbusDetail detail)
    {
        var fc = detail.FunctionCode.IsReadFunction() ? detail.FunctionCode : detail.FunctionCode.CorrespondingReadFc();
        if (fc == null) return new ModbusResult.Error($"{detail.FunctionCode.Label()} has no read");
        var addr = detail.RegisterAddress;
        var n = Math.Max(1, detail.ArraySize);

        var pdu = fc switch
        {
            ModbusFunctionCode.ReadCoils or ModbusFunctionCode.ReadDiscreteInputs => Pdu(fc.Value, addr, n),
            ModbusFunctionCode.ReadHoldingRegisters or ModbusFunctionCode.ReadInputRegisters
                => Pdu(fc.Value, addr, n * detail.DataType.RegisterCount()),
            ModbusFunctionCode.ReadFifoQueue => Pdu(fc.Value, addr),
            // MEI type 0x0E, read device id code 01 (basic stream) from object 0.
            ModbusFunctionCode.ReadDeviceId => [0x2B, 0x0E, 0x01, 0x00],
            _ => Pdu(fc.Value)
        };
        var (rsp, error) = await TransactAsync(link, pdu);
        if (rsp == null) return error!;
        try
        {
            switch (fc)
            {
                case ModbusFunctionCode.ReadCoils or ModbusFunctionCode.ReadDiscreteInputs:
                    return Bits(Enumerable.Range(0, n).Select(i => rsp[2 + i / 8] >> (i % 8) & 1).ToList());
                case ModbusFunctionCode.ReadHoldingRegisters or ModbusFunctionCode.ReadInputRegisters:
                    return Decode(detail, Words(rsp, 2, rsp[1] / 2));
                case ModbusFunctionCode.ReadFifoQueue:
                    return Decode(detail, Words(rsp, 5, Words(rsp, 3, 1)[0]));
                case ModbusFunctionCode.ReadExceptionStatus:
                    return new ModbusResult.Success([rsp[1]], [$"0x{rsp[1]:X2}"]);
                case ModbusFunctionCode.GetCommEventCounter:
                {
                    var w = Words(rsp, 1, 2);
                    return new ModbusResult.Success(w, [w[1].ToString(Inv), $"status 0x{w[0]:X4}"]);
                }
                case ModbusFunctionCode.GetCommEventLog:
                {
                    var w = Words(rsp, 2, 3);
                    var events = rsp[8..(2 + rsp[1])];
                    return new ModbusResult.Success([.. w, .. events.Select(b => (int)b)],
                        [$"{w[1]} events", $"{w[2]} messages", $"status 0x{w[0]:X4}", Convert.ToHexString(events)]);
                }
                case ModbusFunctionCode.ReportServerId:
                {
                    var data = rsp[2..(2 + rsp[1])];
                    return new ModbusResult.Success(data.Select(b => (int)b).ToList(), [Convert.ToHexString(data)]);
                }
                default: // ReadDeviceId: objects of id, length, text from offset 7
                {
                    string[] names = ["VendorName", "ProductCode", "MajorMinorRevision", "VendorUrl", "ProductName", "ModelName", "UserApplicationName"];
                    var ids = new List<int>();
                    var texts = new List<string>();
                    for (int i = 0, at = 7; i < rsp[6]; i++, at += 2 + rsp[at + 1])
                    {
                        var id = rsp[at];
                        ids.Add(id);
                        texts.Add($"{(id < names.Length ? names[id] : $"0x{id:X2}")}: {Encoding.Latin1.GetString(rsp, at + 2, rsp[at + 1])}");
                    }
                    return new ModbusResult.Success(ids, texts);
                }
            }
        }
        catch (Exception ex) { return new ModbusResult.Error("Malformed reply: " + ex.Message); }
    }

    private static async Task<ModbusResult> WriteAsync(Link link, ModbusDetail detail, List<int> values)
    {
        if (values.Count == 0) return new ModbusResult.Error($"No value to write as {detail.DataType}");
        // A read code writes the same table: coils through FC15, holding registers through FC16.
        var fc = detail.FunctionCode switch
        {
            ModbusFunctionCode.ReadCoils => ModbusFunctionCode.WriteMultipleCoils,
            ModbusFunctionCode.ReadHoldingRegisters => ModbusFunctionCode.WriteMultipleRegisters,
            var other => other
        };
        var addr = detail.RegisterAddress;
        // A string fills its whole field, so a shorter text leaves no old characters behind.
        var regs = detail.DataType == ModbusDataType.String
            ? [.. values, .. Enumerable.Repeat(0, Math.Max(0, detail.ArraySize - values.Count))]
            : values;
        byte[] pdu;
        switch (fc)
        {
            case ModbusFunctionCode.WriteSingleCoil:
                pdu = Pdu(fc, addr, values[0] != 0 ? 0xFF00 : 0x0000);
                break;
            case ModbusFunctionCode.WriteMultipleCoils:
                var packed = new byte[(values.Count + 7) / 8];
                for (var i = 0; i < values.Count; i++)
                    if (values[i] != 0) packed[i / 8] |= (byte)(1 << (i % 8));
                pdu = [.. Pdu(fc, addr, values.Count), (byte)packed.Length, .. packed];
                break;
            case ModbusFunctionCode.WriteSingleRegister:
                if (regs.Count != 1)
                    return new ModbusResult.Error($"{fc.Label()} sends one register; {detail.DataType} needs {regs.Count}: use FC16");
                pdu = Pdu(fc, addr, regs[0]);
                break;
            case ModbusFunctionCode.WriteMultipleRegisters:
                pdu = [.. Pdu(fc, addr, regs.Count), (byte)(regs.Count * 2), .. Be(regs)];
                break;
            case ModbusFunctionCode.MaskWriteRegister:
                // One value: AND mask 0 and OR mask the value, so the register takes it; two values
                // are the AND and OR masks.
                pdu = regs.Count >= 2 ? Pdu(fc, addr, regs[0], regs[1]) : Pdu(fc, addr, 0, regs[0]);
                break;
            case ModbusFunctionCode.ReadWriteMultipleRegisters:
                pdu = [.. Pdu(fc, addr, regs.Count, addr, regs.Count), (byte)(regs.Count * 2), .. Be(regs)];
                break;
            case ModbusFunctionCode.Diagnostics:
                // The register address is the sub-function code; the values are its data.
                pdu = Pdu(fc, [addr, .. regs]);
                break;
            default:
                return new ModbusResult.Error($"{fc.Label()} does not write");
        }
        var (rsp, error) = await TransactAsync(link, pdu);
        if (rsp == null) return error!;
        try
        {
            return fc switch
            {
                ModbusFunctionCode.WriteSingleCoil => Bits([values[0] != 0 ? 1 : 0]),
                ModbusFunctionCode.WriteMultipleCoils => Bits(values.Select(v => v != 0 ? 1 : 0).ToList()),
                ModbusFunctionCode.ReadWriteMultipleRegisters => Decode(detail, Words(rsp, 2, rsp[1] / 2)),
                ModbusFunctionCode.Diagnostics => Decode(detail, Words(rsp, 3, (rsp.Length - 3) / 2)),
                _ => Decode(detail, regs)
            };
        }
        catch (Exception ex) { return new ModbusResult.Error("Malformed reply: " + ex.Message); }
    }

    private static ModbusResult Bits(List<int> bits)
        => new ModbusResult.Success(bits, bits.Select(b => b != 0 ? "true" : "false").ToList());

    /// <summary>Display text of registers as the detail's type; RawValues are the registers as sent.</summary>
    private static ModbusResult Decode(ModbusDetail d, List<int> regs)
    {
        var display = new List<string>();
        switch (d.DataType)
        {
            case ModbusDataType.String:
                var bytes = regs.SelectMany(r => Reorder([r], d.ByteOrder)).SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();
                display.Add(Encoding.Latin1.GetString(bytes).TrimEnd('\0'));
                break;
            case ModbusDataType.Raw:
                display.AddRange(regs.Select(r => $"0x{r:X4}"));
                break;
            case ModbusDataType.Bit:
                display.AddRange(regs.Select(r => r != 0 ? "true" : "false"));
                break;
            default:
                var n = d.DataType.RegisterCount();
                for (var i = 0; i + n <= regs.Count; i += n)
                {
                    var bits = Reorder(regs.Skip(i).Take(n), d.ByteOrder).Aggregate(0UL, (acc, w) => acc << 16 | (uint)w);
                    display.Add(Format(bits, d));
                }
                break;
        }
        return new ModbusResult.Success(regs, display);
    }

    /// <summary>Integers without scale or offset show exactly; other values as value * Scale + Offset in G6.</summary>
    private static string Format(ulong bits, ModbusDetail d)
    {
        object v = d.DataType switch
        {
            ModbusDataType.Int16 => (object)(short)bits,
            ModbusDataType.UInt16 => (ushort)bits,
            ModbusDataType.Int32 => (int)bits,
            ModbusDataType.UInt32 => (uint)bits,
            ModbusDataType.Int64 => (long)bits,
            ModbusDataType.UInt64 => bits,
            ModbusDataType.Float32 => (double)BitConverter.UInt32BitsToSingle((uint)bits),
            _ => BitConverter.UInt64BitsToDouble(bits)
        };
        return ValueDisplay.Format(Convert.ToDouble(v, Inv), v is double ? null : Convert.ToString(v, Inv),
            d.Scale, d.Offset, d.Unit);
    }

    /// <summary>Function byte followed by 16-bit words, high byte first.</summary>
    private static byte[] Pdu(ModbusFunctionCode fc, params int[] words) => [(byte)fc, .. Be(words)];

    private static byte[] Be(IEnumerable<int> words) => words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();

    private static List<int> Words(byte[] b, int at, int count)
        => Enumerable.Range(0, count).Select(i => b[at + 2 * i] << 8 | b[at + 2 * i + 1]).ToList();

    private static string ExceptionName(int code) => code switch
    {
        0x01 => "Illegal Function",
        0x02 => "Illegal Data Address",
        0x03 => "Illegal Data Value",
        0x04 => "Server Device Failure",
        0x05 => "Acknowledge",
        0x06 => "Server Device Busy",
        0x08 => "Memory Parity Error",
        0x0A => "Gateway Path Unavailable",
        0x0B => "Gateway Target Device Failed to Respond",
        _ => "Unknown Exception"
    };

    /// <summary>
    /// Sends one request PDU and returns the reply PDU, or the error for a failed connection, a
    /// timeout or an exception reply; records the exchange into ProtocolTracer either way.
    /// </summary>
    private static async Task<(byte[]? Pdu, ModbusResult.Error? Error)> TransactAsync(Link link, byte[] pdu)
    {
        var s = link.Structure;
        var tid = (ushort)Interlocked.Increment(ref _transactionId);
        byte[] req = [(byte)(tid >> 8), (byte)tid, 0, 0, (byte)((pdu.Length + 1) >> 8), (byte)(pdu.Length + 1), (byte)s.UnitId, .. pdu];
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sw = Stopwatch.StartNew();
        byte[] rsp = [];
        byte[]? body = null;
        string? error = null;
        int? exceptionCode = null;
        try
        {
            using var cts = new CancellationTokenSource(TimeoutMs);
            var stream = await link.StreamAsync(cts.Token);
            await stream.WriteAsync(req, cts.Token);
            var header = await ReadExactAsync(stream, 7, cts.Token);
            var length = (header[4] << 8 | header[5]) - 1;
            if (length < 1 || length > 253) throw new IOException($"Reply length {length + 1} is out of range");
            body = await ReadExactAsync(stream, length, cts.Token);
            rsp = [.. header, .. body];
            if ((header[0] << 8 | header[1]) != tid) throw new IOException("Reply transaction id does not match");
            if (body[0] == (pdu[0] | 0x80) && body.Length > 1)
            {
                exceptionCode = body[1];
                error = $"Exception 0x{body[1]:X2}: {ExceptionName(body[1])}";
            }
            else if (body[0] != pdu[0]) error = $"Reply has function 0x{body[0]:X2}, expected 0x{pdu[0]:X2}";
        }
        catch (Exception ex)
        {
            // The stream may hold a late reply now, so the next request opens a new connection.
            link.Drop();
            error = ex switch
            {
                OperationCanceledException => $"Timeout: no reply within {TimeoutMs} ms",
                EndOfStreamException => "Connection closed by the device",
                _ => ex.Message
            };
        }
        sw.Stop();
        ProtocolTracer.Record(new TraceFrame(timestamp, s.Ip, s.Port, req, rsp, sw.ElapsedMilliseconds,
            error != null, error, UnitId: s.UnitId, TransactionId: tid, IsException: exceptionCode != null,
            ExceptionCode: exceptionCode, Protocol: "Modbus"));
        return error == null ? (body, null) : (null, new ModbusResult.Error(error));
    }

    private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int count, CancellationToken ct)
    {
        var buf = new byte[count];
        await stream.ReadExactlyAsync(buf, ct);
        return buf;
    }

    /// <summary>
    /// One TCP connection, opened on first use. A failed connect is kept, so the other details of
    /// a read fail at once instead of each waiting for the timeout.
    /// </summary>
    private sealed class Link(ModbusStructure structure) : IDisposable
    {
        private TcpClient? _client;
        private string? _connectError;

        public ModbusStructure Structure => structure;

        public async Task<NetworkStream> StreamAsync(CancellationToken ct)
        {
            if (_connectError != null) throw new IOException(_connectError);
            if (_client == null)
            {
                var client = new TcpClient();
                try { await client.ConnectAsync(structure.Ip, structure.Port, ct); }
                catch (Exception ex)
                {
                    client.Dispose();
                    _connectError = $"Connection to {structure.Ip}:{structure.Port} failed: "
                        + (ex is OperationCanceledException ? $"timed out after {TimeoutMs} ms" : ex.Message);
                    throw new IOException(_connectError);
                }
                _client = client;
            }
            return _client.GetStream();
        }

        public void Drop()
        {
            _client?.Dispose();
            _client = null;
        }

        public void Dispose() => Drop();
    }
}
