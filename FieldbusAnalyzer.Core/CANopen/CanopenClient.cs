/*
 * Runs CANopen SDO transfers over a CAN gateway link and codes their values. EncodeValue turns
 * user text into the little-endian bytes of a data type. WriteObjectAsync opens its own link,
 * sends one expedited download and always closes the link, while UploadAsync takes a link task
 * from its caller, who opens and closes it. Both go through ExchangeAsync, which sends to COB-ID
 * 0x600 plus the node ID, waits for the 0x580 answer on the same index and sub-index, and turns
 * aborts into readable errors. Every exchange is recorded once through ProtocolTracer, and
 * failures come back as CanopenResult.Error instead of exceptions.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using FieldbusAnalyzer.Core.CANopen.Models;
using FieldbusAnalyzer.Core.Common;

namespace FieldbusAnalyzer.Core.CANopen;

/// <summary>SDO download (write) of one object through the gateway, and the SDO exchange and value
/// coding that CanopenController shares. Only expedited transfers (up to 4 bytes) are used.</summary>
public static class CanopenClient
{
    /// <summary>Little-endian bytes of <paramref name="text"/> as <paramref name="type"/> (integers
    /// also as 0x hex), or null when the text does not parse or is out of the type's range.</summary>
    public static byte[]? EncodeValue(string text, CanopenDataType type)
    {
        // Null is treated as empty text, which fails every parse below and so gives null.
        text = (text ?? "").Trim();
        var inv = CultureInfo.InvariantCulture;
        // The buffer is sized by SizeOf: 1, 2 or 4 bytes.
        var bytes = new byte[SizeOf(type)];
        if (type == CanopenDataType.Real32)
        {
            // The invariant culture means "1.5" parses but "1,5" does not.
            if (!float.TryParse(text, NumberStyles.Float, inv, out var f)) return null;
            BinaryPrimitives.WriteSingleLittleEndian(bytes, f);
            return bytes;
        }
        long v;
        if (type == CanopenDataType.Boolean)
        {
            // Accepts "true" or "false" in any case, or "1" or "0"; anything else gives null.
            if (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1") v = 1;
            else if (text.Equals("false", StringComparison.OrdinalIgnoreCase) || text == "0") v = 0;
            else return null;
        }
        else
        {
            // A "0x" prefix parses the rest as hex, so "0xFF" is 255, which Integer8 then rejects
            // as above 127. Negative values must be written in decimal.
            bool ok = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, inv, out v)
                : long.TryParse(text, NumberStyles.Integer, inv, out v);
            // Unsigned32 and any other type fall to the 0 to uint.MaxValue range.
            var (min, max) = type switch
            {
                CanopenDataType.Integer8   => ((long)sbyte.MinValue, (long)sbyte.MaxValue),
                CanopenDataType.Integer16  => (short.MinValue, short.MaxValue),
                CanopenDataType.Integer32  => (int.MinValue, int.MaxValue),
                CanopenDataType.Unsigned8  => (0, byte.MaxValue),
                CanopenDataType.Unsigned16 => (0, ushort.MaxValue),
                _                          => (0, uint.MaxValue),
            };
            if (!ok || v < min || v > max) return null;
        }
        // Writes the low byte first; for example, Integer16 -2 gives FE FF. The range check above
        // guarantees no significant bits are lost.
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(v >> (8 * i));
        return bytes;
    }

    /// <summary>SDO download of <paramref name="data"/> (from EncodeValue) to Index:SubIndex of the node.</summary>
    public static async Task<CanopenResult> WriteObjectAsync(CanopenNode node, ushort index, byte subIndex,
        CanopenDataType type, byte[]? data, int timeoutMs = 1000)
    {
        // Comparing the length with the type's size also catches a null from EncodeValue.
        if (data == null || data.Length != SizeOf(type))
            return new CanopenResult.Error($"Value is not a valid {type}");
        // The link is opened but not awaited here; ExchangeAsync awaits it, so a connection
        // failure becomes an Error result, and the finally block closes the link either way.
        var link = CanGatewayLink.OpenAsync(node.Ip, node.Port, node.ConnectionType, timeoutMs);
        try
        {
            var req = new byte[8];
            // 0x23 sets ccs 1, expedited and size-indicated; bits 3-2 count the unused data bytes.
            // For example, 4 bytes give 0x23, 2 bytes give 0x2B and 1 byte gives 0x2F.
            req[0] = (byte)(0x23 | ((4 - data.Length) << 2));   // ccs 1, expedited, size indicated
            // The index goes little-endian in bytes 1-2 and the sub-index in byte 3; data starts
            // at byte 4, and unused bytes stay zero.
            BinaryPrimitives.WriteUInt16LittleEndian(req.AsSpan(1), index);
            req[3] = subIndex;
            data.CopyTo(req, 4);
            return await ExchangeAsync(link, node, index, subIndex, req, "Download", timeoutMs, rsp =>
            {
                // 0x60 confirms the download. The reported value is decoded from the bytes sent,
                // not read back from the node.
                if (rsp[0] != 0x60) return new CanopenResult.Error($"Unexpected SDO answer 0x{rsp[0]:X2}");
                var value = Decode(data, type);
                return new CanopenResult.Success(value, Format(value, ""));
            }).ConfigureAwait(false);
        }
        finally { await CloseAsync(link).ConfigureAwait(false); }
    }

    /// <summary>SDO upload of one object, decoded by its DataType.</summary>
    internal static Task<CanopenResult> UploadAsync(Task<CanGatewayLink> link, CanopenNode node, CanopenObject obj, int timeoutMs)
    {
        // This is initiate upload; bytes 4-7 stay zero.
        var req = new byte[8];
        req[0] = 0x40;   // ccs 2: initiate upload
        BinaryPrimitives.WriteUInt16LittleEndian(req.AsSpan(1), obj.Index);
        req[3] = obj.SubIndex;
        return ExchangeAsync(link, node, obj.Index, obj.SubIndex, req, "Upload", timeoutMs, rsp =>
        {
            // The top three bits must hold scs 2, which is 0x40.
            if ((rsp[0] & 0xE0) != 0x40) return new CanopenResult.Error($"Unexpected SDO answer 0x{rsp[0]:X2}");
            // Without the expedited bit the node has started a segmented upload, which is not
            // followed.
            if ((rsp[0] & 0x02) == 0) return new CanopenResult.Error("Segmented transfer not supported (object larger than 4 bytes)");
            // With the size bit set the size is 4 minus n, so 0x4B has n = 2 and gives 2 bytes;
            // without it the type's size is assumed.
            int size = (rsp[0] & 0x01) != 0 ? 4 - ((rsp[0] >> 2) & 3) : SizeOf(obj.DataType);
            if (size != SizeOf(obj.DataType))
                return new CanopenResult.Error($"Node sent {size} byte(s); {obj.DataType} has {SizeOf(obj.DataType)}");
            var value = Decode(rsp.AsSpan(4, size), obj.DataType);
            return new CanopenResult.Success(value, Format(value, obj.Unit));
        });
    }

    /// <summary>Sends one SDO request, waits for the node's answer on the same Index:SubIndex (an
    /// abort becomes an error with its meaning) and records one TraceFrame.</summary>
    private static async Task<CanopenResult> ExchangeAsync(Task<CanGatewayLink> linkTask, CanopenNode node,
        ushort index, byte subIndex, byte[] request, string direction, int timeoutMs, Func<byte[], CanopenResult> onAnswer)
    {
        // Requests go to COB-ID 0x600 plus the node ID and answers come from 0x580 plus the node
        // ID; node 5, for example, uses 0x605 and 0x585.
        var reqFrame = new CanFrame((uint)(0x600 + node.NodeId), request);
        // This stays empty unless an answer arrives, so traces of timeouts and failures record no
        // response bytes.
        byte[] rspBytes = [];
        // Started before the link is awaited, so the recorded latency includes any time spent
        // connecting.
        var sw = Stopwatch.StartNew();
        CanopenResult result;
        try
        {
            var link = await linkTask.ConfigureAwait(false);
            await link.SendAsync(reqFrame).ConfigureAwait(false);
            // Only a non-RTR, 8-byte frame from this node that echoes the same index and sub-index
            // counts as the answer.
            var rsp = await link.ReceiveAsync(f => !f.Rtr && f.CanId == 0x580u + node.NodeId && f.Data.Length == 8
                && BinaryPrimitives.ReadUInt16LittleEndian(f.Data.AsSpan(1)) == index && f.Data[3] == subIndex,
                timeoutMs).ConfigureAwait(false);
            // No matching frame within timeoutMs gives a null answer, which is reported as a
            // timeout.
            if (rsp is not { } r)
                result = new CanopenResult.Error($"Timeout: no SDO answer from node {node.NodeId}");
            else
            {
                rspBytes = r.ToBytes();
                // A first byte of 0x80 is an abort transfer, with its code little-endian in bytes
                // 4-7.
                result = r.Data[0] == 0x80
                    ? new CanopenResult.Error(AbortMessage(BinaryPrimitives.ReadUInt32LittleEndian(r.Data.AsSpan(4))))
                    : onAnswer(r.Data);
            }
        }
        catch (Exception ex) { result = new CanopenResult.Error(ex.Message); }
        Trace(node.Ip, node.Port, reqFrame, rspBytes, sw.ElapsedMilliseconds, result as CanopenResult.Error,
            node.NodeId, index, subIndex, direction);
        return result;
    }

    /// <summary>
    /// The timestamp is UTC Unix milliseconds, and the error flag and message come from the Error
    /// result.
    /// </summary>
    internal static void Trace(string ip, int port, CanFrame request, byte[] response, long latencyMs,
        CanopenResult.Error? error, int nodeId, int? index, int? subIndex, string direction) =>
        ProtocolTracer.Record(new TraceFrame(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ip, port,
            request.ToBytes(), response, latencyMs, error != null, error?.Message,
            NodeId: nodeId, CanId: (int)request.CanId, Index: index, SubIndex: subIndex,
            Direction: direction, Protocol: "CANopen"));

    /// <summary>
    /// A link that failed to open has nothing to dispose, so its exception is swallowed.
    /// </summary>
    internal static async Task CloseAsync(Task<CanGatewayLink> link)
    {
        try { (await link.ConfigureAwait(false)).Dispose(); } catch { /* never opened */ }
    }

    /// <summary>
    /// Boolean, Integer8, Unsigned8 and any unlisted type count as 1 byte.
    /// </summary>
    private static int SizeOf(CanopenDataType t) => t switch
    {
        CanopenDataType.Integer16 or CanopenDataType.Unsigned16 => 2,
        CanopenDataType.Integer32 or CanopenDataType.Unsigned32 or CanopenDataType.Real32 => 4,
        _ => 1,
    };

    /// <summary>
    /// Any type not listed is read as a 4-byte float, so callers must pass at least SizeOf(t)
    /// bytes.
    /// </summary>
    private static object Decode(ReadOnlySpan<byte> d, CanopenDataType t) => t switch
    {
        CanopenDataType.Boolean    => d[0] != 0,
        CanopenDataType.Integer8   => (sbyte)d[0],
        CanopenDataType.Integer16  => BinaryPrimitives.ReadInt16LittleEndian(d),
        CanopenDataType.Integer32  => BinaryPrimitives.ReadInt32LittleEndian(d),
        CanopenDataType.Unsigned8  => d[0],
        CanopenDataType.Unsigned16 => BinaryPrimitives.ReadUInt16LittleEndian(d),
        CanopenDataType.Unsigned32 => BinaryPrimitives.ReadUInt32LittleEndian(d),
        _                          => BinaryPrimitives.ReadSingleLittleEndian(d),
    };

    private static string Format(object value, string unit)
    {
        // Floats use 6 significant digits in the invariant culture, so 21.123456 shows as
        // "21.1235".
        var text = value is float f ? f.ToString("G6", CultureInfo.InvariantCulture)
                                    : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // A unit, when given, is appended after a space.
        return string.IsNullOrEmpty(unit) ? text : $"{text} {unit}";
    }

    /// <summary>SDO abort codes and their meaning (CiA 301).</summary>
    private static readonly Dictionary<uint, string> AbortCodes = new()
    {
        [0x05030000] = "Toggle bit not alternated",
        [0x05040000] = "SDO protocol timed out",
        [0x05040001] = "Client/server command specifier not valid or unknown",
        [0x05040005] = "Out of memory",
        [0x06010000] = "Unsupported access to an object",
        [0x06010001] = "Attempt to read a write only object",
        [0x06010002] = "Attempt to write a read only object",
        [0x06020000] = "Object does not exist in the object dictionary",
        [0x06040041] = "Object cannot be mapped to the PDO",
        [0x06040043] = "General parameter incompatibility",
        [0x06040047] = "General internal incompatibility in the device",
        [0x06060000] = "Access failed due to a hardware error",
        [0x06070010] = "Data type does not match, length of service parameter does not match",
        [0x06070012] = "Data type does not match, length of service parameter too high",
        [0x06070013] = "Data type does not match, length of service parameter too low",
        [0x06090011] = "Sub-index does not exist",
        [0x06090030] = "Invalid value for parameter",
        [0x06090031] = "Value of parameter written too high",
        [0x06090032] = "Value of parameter written too low",
        [0x08000000] = "General error",
        [0x08000020] = "Data cannot be transferred or stored to the application",
        [0x08000021] = "Data cannot be transferred or stored to the application because of local control",
        [0x08000022] = "Data cannot be transferred or stored to the application because of the present device state",
        [0x08000024] = "No data available",
    };

    /// <summary>
    /// For example, code 0x06020000 gives "SDO abort 0x06020000: Object does not exist in the
    /// object dictionary"; codes not in the table still show in hex.
    /// </summary>
    internal static string AbortMessage(uint code) =>
        $"SDO abort 0x{code:X8}: {AbortCodes.GetValueOrDefault(code, "Unknown abort code")}";
}
