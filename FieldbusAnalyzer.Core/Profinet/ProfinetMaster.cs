/*
 * Reads and writes S7 memory areas of a device over pooled TCP connections. ReadAllAsync,
 * WriteModuleAsync and ReadLiveListAsync go through UseAsync, which hands the pool Connect (COTP
 * connect plus setup communication, storing the negotiated Session) and runs a callback on the
 * stream. ReadModule and WriteModule turn a module into Read Var or Write Var items with Items and
 * ItemParams, send them through S7 and Transact, and check each item's return code. Display,
 * Format, Encode and EncodeOne move values between text and big-endian bytes, applying Scale and
 * Offset. DiscoverAsync only probes TCP reachability and does not use the pool.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Core.Profinet.DataTypes;
using FieldbusAnalyzer.Core.Profinet.Models;
using DT = FieldbusAnalyzer.Core.Profinet.Models.ProfinetDataType;

namespace FieldbusAnalyzer.Core.Profinet;

/// <summary>
/// S7 over ISO-on-TCP (RFC 1006) to the device's Ip:Port: TPKT + COTP connect with the remote TSAP
/// from Rack and Slot (Gateway: StationAddress in place of the slot), S7 setup communication, then
/// Read Var / Write Var. Every exchange runs through S7ConnectionPool and is traced as "S7".
/// </summary>
public static class ProfinetMaster
{
    /// <summary>
    /// Bounds the TCP connect and, through ReadTimeout and WriteTimeout, each socket read and write
    /// of normal reads and writes.
    /// </summary>
    public const int TimeoutMs = 3000;
    /// <summary>
    /// Used only by ReadLiveListAsync, where many addresses are probed one after another.
    /// </summary>
    private const int ProbeTimeoutMs = 1000;

    /// <summary>
    /// The PDU size from the setup reply bounds every later request; Info is the text the live list
    /// shows.
    /// </summary>
    private sealed record Session(int PduSize, string Info);
    /// <summary>
    /// Address is a bit address for bit and byte items and a plain number for timers and counters;
    /// Bytes is the data length the item carries.
    /// </summary>
    private readonly record struct Item(byte TransportSize, int Count, int Address, int Bytes);
    /// <summary>
    /// Marks refusals and malformed replies from the device, as opposed to socket failures;
    /// ReadLiveListAsync depends on telling the two apart.
    /// </summary>
    private sealed class S7Exception(string message) : Exception(message);

    /// <summary>
    /// Keyed like the connection pool: Connect writes the entry for each new connection and
    /// UseAsync reads it for the callback.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Session> Sessions = new();
    /// <summary>
    /// Incremented atomically and truncated to 16 bits, so references wrap to 0 after 65535.
    /// </summary>
    private static int _pduRef;

    /// <summary>Reads every module over one pooled connection; results keyed by module Id.</summary>
    public static async Task<Dictionary<string, ProfinetResult>> ReadAllAsync(ProfinetDevice device)
    {
        var output = new Dictionary<string, ProfinetResult>();
        // With no modules, no connection is opened at all.
        if (device.Modules.Count == 0) return output;
        try
        {
            // All modules share one pooled connection and one UseAsync call; the callback's return
            // value is unused.
            await UseAsync(device, TsapSlot(device), TimeoutMs, (s, session) =>
            {
                // Iterates over a copy of the module list. A malformed reply or socket failure
                // throws out of ReadModule and skips the remaining modules.
                foreach (var m in device.Modules.ToList()) output[m.Id] = Hint(device, ReadModule(s, session, m, device));
                return true;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Modules read before the connection failed keep their results.
            var error = Hint(device, new ProfinetResult.Error(Describe(ex)));
            // TryAdd fills in only modules that have no result yet; it walks the live list, so
            // modules added meanwhile also get the error.
            foreach (var m in device.Modules) output.TryAdd(m.Id, error);
        }
        return output;
    }

    /// <summary>
    /// Writes text to a module: values separated by ',' or ';' (one per array element), numbers in
    /// display units (Scale/Offset are undone), String as text, Raw as hex bytes, Bit/Bool as 1/0.
    /// </summary>
    public static async Task<ProfinetResult> WriteModuleAsync(ProfinetModule module, ProfinetDevice device, string text)
    {
        // Record modules are refused before any parsing or network traffic.
        if (module.Area == ProfinetArea.Record) return Hint(device, NotSupported(module));
        byte[] raw;
        // Text is encoded before connecting, so input that does not parse never opens a
        // connection.
        try { raw = Encode(module, text); }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            return new ProfinetResult.Error($"Invalid value '{text}' for {module.DataType}: {ex.Message}");
        }
        try
        {
            // Uses the same pooled connection key as reads for this device.
            return Hint(device, await UseAsync(device, TsapSlot(device), TimeoutMs,
                (s, session) => WriteModule(s, session, module, device, raw)).ConfigureAwait(false));
        }
        catch (Exception ex) { return Hint(device, new ProfinetResult.Error(Describe(ex))); }
    }

    /// <summary>
    /// The hosts of baseIp's /24 that accept a TCP connection on port, with reverse-lookup
    /// Hostname ("" when none); at most 64 connects at once, each bounded by timeoutMs.
    /// </summary>
    public static async Task<List<DiscoveredDevice>> DiscoverAsync(string baseIp, int port = 102, int timeoutMs = 500)
    {
        // Keeps the host number with each hit so results from concurrent probes can be sorted back
        // into address order.
        var found = new ConcurrentBag<(int host, DiscoveredDevice device)>();
        // Anything but a parsable IPv4 address gives an empty list without scanning.
        if (!IPAddress.TryParse(baseIp, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return new();
        // Only the first three octets are used; for a.b.c.d the scan covers a.b.c.1 to a.b.c.254.
        var b = ip.GetAddressBytes();
        // Released in finally, so a failed probe never holds one of the 64 slots.
        using var gate = new SemaphoreSlim(64);
        await Task.WhenAll(Enumerable.Range(1, 254).Select(async h =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var host = $"{b[0]}.{b[1]}.{b[2]}.{h}";
                using (var tcp = new TcpClient())
                using (var cts = new CancellationTokenSource(timeoutMs))
                {
                    // A timeout or refusal drops the host silently. The client is disposed right
                    // after connecting, so only reachability is checked.
                    try { await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false); }
                    catch { return; }
                }
                var name = "";
                try
                {
                    // The reverse lookup gets its own timeoutMs; a failed or late lookup leaves
                    // name empty.
                    name = (await Dns.GetHostEntryAsync(host).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs))
                        .ConfigureAwait(false)).HostName;
                }
                catch { }
                // A host name equal to the address text counts as no name.
                found.Add((h, new DiscoveredDevice(host, name == host ? "" : name, $"TCP {port} open")));
            }
            finally { gate.Release(); }
        })).ConfigureAwait(false);
        // Sorting by last octet makes the order independent of which probe finished first.
        return found.OrderBy(f => f.host).Select(f => f.device).ToList();
    }

    /// <summary>
    /// The slots 0-31 of the device's rack (Direct) or station addresses 0-126 (Gateway) that accept
    /// an S7 connection, Info from the setup reply. Stops at the first failure to reach the host.
    /// </summary>
    public static async Task<List<LiveListEntry>> ReadLiveListAsync(ProfinetDevice device)
    {
        var list = new List<LiveListEntry>();
        // Direct probes 32 slots, Gateway probes 127 station addresses.
        var last = device.ConnectionType == ProfinetConnectionType.Gateway ? 126 : 31;
        for (var a = 0; a <= last; a++)
        {
            // Each address gets its own pool key and a COTP connect with that value in the TSAP.
            // An S7Exception (TSAP or setup refused) skips the address; any other failure, such as
            // a timeout, ends the scan and keeps the entries found so far.
            try { list.Add(new LiveListEntry(a, await UseAsync(device, a, ProbeTimeoutMs, (_, session) => session.Info).ConfigureAwait(false))); }
            catch (S7Exception) { }
            catch { break; }
            finally
            {
                // Probe connections are closed again; the device's own connection stays pooled.
                if (a != TsapSlot(device)) S7ConnectionPool.Instance.Invalidate(Key(device, a));
            }
        }
        return list;
    }

    // ── Connection ────────────────────────────────────────────────────────────

    private static int TsapSlot(ProfinetDevice d) => d.ConnectionType == ProfinetConnectionType.Gateway ? d.StationAddress : d.Slot;
    /// <summary>
    /// One pool entry per host, port, rack and slot; e.g. rack 0, slot 2 on port 102 gives
    /// "S7|&lt;ip&gt;:102|0/2".
    /// </summary>
    private static string Key(ProfinetDevice d, int slot) => $"S7|{d.Ip}:{d.Port}|{d.Rack}/{slot}";
    private static ProfinetResult Hint(ProfinetDevice d, ProfinetResult r) =>
        d.ConnectionType == ProfinetConnectionType.Gateway ? r.WithGatewayHint() : r;

    /// <summary>
    /// Runs action on the pooled stream for this slot, together with the Session stored for its
    /// key. Connect is passed to the pool as the way to open a connection.
    /// </summary>
    private static Task<T> UseAsync<T>(ProfinetDevice d, int slot, int timeoutMs, Func<NetworkStream, Session, T> action)
    {
        var key = Key(d, slot);
        // Task.Run keeps the blocking socket work off the caller's (UI) thread.
        return Task.Run(() => S7ConnectionPool.Instance.UseAsync(key,
            () => Connect(key, d.Ip, d.Port, d.Rack, slot, timeoutMs),
            s =>
            {
                // Reset on each use because a pooled stream may have been opened with another
                // timeout, e.g. a live-list probe at 1000 ms of the device's own slot followed by
                // a read at 3000 ms.
                s.ReadTimeout = s.WriteTimeout = timeoutMs;
                // Connect stores this key's session before returning the stream.
                return action(s, Sessions[key]);
            }));
    }

    /// <summary>
    /// Returns the client and stream for the pool to keep. On any failure the client is disposed
    /// before the exception propagates.
    /// </summary>
    private static (TcpClient, NetworkStream) Connect(string key, string host, int port, int rack, int slot, int timeoutMs)
    {
        var tcp = new TcpClient();
        try
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                // Blocks on the async connect so a cancellation token can bound it; this runs
                // inside the Task.Run of UseAsync.
                tcp.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a TimeoutException with a readable message, traced with
                // empty request and reply.
                var timeout = new TimeoutException($"Connect to {host}:{port} timed out after {timeoutMs} ms");
                Trace(host, port, [], [], sw, timeout.Message);
                throw timeout;
            }
            catch (Exception ex) { Trace(host, port, [], [], sw, Describe(ex)); throw; }
            var s = tcp.GetStream();
            // Bounds the handshake below; UseAsync sets the timeouts again on each use.
            s.ReadTimeout = s.WriteTimeout = timeoutMs;
            // Rack times 32 plus slot, cast to a byte; e.g. rack 0, slot 2 gives 0x02, and rack 1,
            // slot 3 gives 35 = 0x23, shown as TSAP 0x0123.
            var tsap = (byte)(rack * 32 + slot);
            byte[] cc;
            // A PLC refuses an unknown TSAP by closing the connection or with a disconnect request.
            try { cc = Transact(s, host, port, [3, 0, 0, 22, 17, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A, 0xC1, 2, 1, 0, 0xC2, 2, 1, tsap]); }
            catch (IOException ex) when (!IsTimeout(ex)) { cc = []; }
            // A closed connection (caught above as cc = []), a short reply or a byte other than
            // 0xD0 at index 5 throws S7Exception. A timeout IOException is not caught and
            // propagates instead.
            if (cc.Length < 6 || cc[5] != 0xD0)
                throw new S7Exception($"COTP connection refused for rack {rack}, slot {slot} (TSAP 0x01{tsap:X2})");

            var ack = S7(s, host, port, [0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0], []);
            // An S7 error in the setup reply is a refusal, not a connection failure.
            if (HeaderError(ack) is { } he) throw new S7Exception($"Setup communication refused: {he}");
            if (ack.Length < 20) throw new S7Exception("Malformed setup reply");
            // Values sit at fixed offsets of the setup reply, which the check above guarantees are
            // present.
            int pduSize = Be16(ack, 18), calling = Be16(ack, 14), called = Be16(ack, 16);
            // Overwrites any session left by an earlier connection with the same key.
            Sessions[key] = new Session(pduSize, $"PDU {pduSize} bytes, AmQ {calling}/{called}");
            return (tcp, s);
        }
        catch { tcp.Dispose(); throw; }
    }

    /// <summary>Sends one TPKT frame, reads the reply frame and records both as one trace frame.</summary>
    private static byte[] Transact(NetworkStream s, string ip, int port, byte[] request)
    {
        var sw = Stopwatch.StartNew();
        // Success and failure are each traced once, with the elapsed time.
        try
        {
            s.Write(request);
            var head = new byte[4];
            s.ReadExactly(head);
            // Bytes 2-3 of the header give the total frame length including the header itself, so
            // len - 4 bytes remain.
            var len = Be16(head, 2);
            // A length of at least 7 lets S7 always slice off its first 7 bytes.
            if (head[0] != 3 || len < 7) throw new S7Exception("Malformed TPKT reply");
            var reply = new byte[len];
            head.CopyTo(reply, 0);
            // ReadExactly blocks until all bytes arrive or the read timeout fires; a connection
            // closed midway raises EndOfStreamException.
            s.ReadExactly(reply, 4, len - 4);
            Trace(ip, port, request, reply, sw, null);
            return reply;
        }
        catch (Exception ex) { Trace(ip, port, request, [], sw, Describe(ex)); throw; }
    }

    /// <summary>One S7 job in a COTP data frame; returns the S7 reply PDU.</summary>
    private static byte[] S7(NetworkStream s, string ip, int port, byte[] param, byte[] data)
    {
        // Each job gets a fresh reference, which the reply must echo.
        var pduRef = (ushort)Interlocked.Increment(ref _pduRef);
        // 17 header bytes precede the parameters: 4 of TPKT, 3 of COTP and 10 of S7 job header.
        var frame = new byte[17 + param.Length + data.Length];
        frame[0] = 3; frame[4] = 2; frame[5] = 0xF0; frame[6] = 0x80; frame[7] = 0x32; frame[8] = 1;
        // Frame length covers the whole frame; e.g. a setup job with 8 parameter bytes and no data
        // gives 25.
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), (ushort)frame.Length);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(11), pduRef);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(13), (ushort)param.Length);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(15), (ushort)data.Length);
        param.CopyTo(frame, 17);
        data.CopyTo(frame, 17 + param.Length);
        // Strips the TPKT and COTP bytes, so the offsets used by callers are relative to the S7
        // header.
        var pdu = Transact(s, ip, port, frame)[7..];
        // Accepts message types 2 and 3 only, with a 12-byte header, the echoed reference and
        // parameter plus data lengths that fit; e.g. 2 parameter and 8 data bytes need at least 22
        // bytes.
        if (pdu.Length < 12 || pdu[0] != 0x32 || pdu[1] is not (2 or 3) || Be16(pdu, 4) != pduRef || 12 + Be16(pdu, 6) + Be16(pdu, 8) > pdu.Length)
            throw new S7Exception("Malformed S7 reply");
        return pdu;
    }

    // ── Read Var / Write Var ─────────────────────────────────────────────────

    /// <summary>Bit: one bit item per element; timers and counters: ArraySize 2-byte elements by number.</summary>
    private static List<Item> Items(ProfinetModule m)
    {
        // Callers turn this into an error result instead of sending anything.
        if (m.ArraySize < 1) throw new S7Exception("ArraySize must be at least 1");
        // Timers and counters use their area code as transport size and form one item for all
        // elements.
        if (m.Area is ProfinetArea.Timer or ProfinetArea.Counter)
            return [new Item(m.Area.S7Code(), m.ArraySize, m.ByteOffset, 2 * m.ArraySize)];
        if (m.DataType == DT.Bit)
            return Enumerable.Range(0, m.ArraySize).Select(i => new Item(0x01, 1, m.ByteOffset * 8 + m.BitOffset + i, 1)).ToList();
        // All other types form one byte item at the bit address of ByteOffset; e.g. ByteOffset 10
        // gives address 80.
        return [new Item(0x02, m.DataSizeBytes(), m.ByteOffset * 8, m.DataSizeBytes())];
    }

    /// <summary>
    /// Function code, item count, then a 12-byte address spec per item; the DB number is sent only
    /// for the DB area, otherwise 0.
    /// </summary>
    private static byte[] ItemParams(byte function, ProfinetModule m, List<Item> items)
    {
        var p = new byte[2 + 12 * items.Count];
        p[0] = function;
        p[1] = (byte)items.Count;
        for (var i = 0; i < items.Count; i++)
        {
            var o = 2 + 12 * i;
            p[o] = 0x12; p[o + 1] = 0x0A; p[o + 2] = 0x10; p[o + 3] = items[i].TransportSize;
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(o + 4), (ushort)items[i].Count);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(o + 6), (ushort)(m.Area == ProfinetArea.DB ? m.DbNumber : 0));
            p[o + 8] = m.Area.S7Code();
            // Address as 3 big-endian bytes, higher bits dropped; e.g. 80 gives 00 00 50.
            p[o + 9] = (byte)(items[i].Address >> 16); p[o + 10] = (byte)(items[i].Address >> 8); p[o + 11] = (byte)items[i].Address;
        }
        return p;
    }

    private static ProfinetResult ReadModule(NetworkStream s, Session session, ProfinetModule m, ProfinetDevice d)
    {
        if (m.Area == ProfinetArea.Record) return NotSupported(m);
        List<Item> items;
        // Returning a result instead of throwing lets ReadAllAsync go on with the other modules.
        try { items = Items(m); } catch (S7Exception ex) { return new ProfinetResult.Error(ex.Message); }
        var param = ItemParams(0x04, m, items);
        // Checks the request (12 + parameters) and the expected reply (14 + 5 + Bytes per item)
        // against the PDU size; e.g. one 4-byte item needs 26 and 23 bytes.
        if (12 + param.Length > session.PduSize || 14 + items.Sum(i => 5 + i.Bytes) > session.PduSize)
            return TooLarge(m, session);
        var pdu = S7(s, d.Ip, d.Port, param, []);
        if (HeaderError(pdu) is { } he) return new ProfinetResult.Error($"{m.AddressLabel}: {he}");
        var raw = new List<byte>();
        // Item data starts after the 12-byte header and the parameter block.
        var o = 12 + Be16(pdu, 6);
        foreach (var item in items)
        {
            // Each item in the reply starts with a 4-byte header: return code, transport size and
            // length.
            if (o + 4 > pdu.Length) throw new S7Exception("Malformed Read Var reply");
            // The first item with a return code other than 0xFF fails the whole module.
            if (pdu[o] != 0xFF) return new ProfinetResult.Error($"{m.AddressLabel}: {ReturnCode(pdu[o])}");
            var len = Be16(pdu, o + 2);
            // e.g. a length of 32 with transport size 4 gives (32 + 7) / 8 = 4 bytes.
            var n = pdu[o + 1] is 0x04 or 0x05 ? (len + 7) / 8 : len; // bit-counted transport sizes
            // The byte count must match the request, so a wrong-sized item cannot shift the items
            // after it.
            if (n != item.Bytes || o + 4 + n > pdu.Length) throw new S7Exception("Malformed Read Var reply");
            raw.AddRange(pdu.AsSpan(o + 4, n).ToArray());
            // Skips a pad byte after odd-length data; e.g. each 1-byte bit item advances by 6.
            o += 4 + n + n % 2;
        }
        var bytes = raw.ToArray();
        // Success carries the concatenated bytes of all items and one display string per element.
        return new ProfinetResult.Success(bytes, Display(m, bytes));
    }

    /// <summary>
    /// Mirrors ReadModule with function 0x05: the same items, then a data block per item with its
    /// own 4-byte header followed by that item's slice of raw.
    /// </summary>
    private static ProfinetResult WriteModule(NetworkStream s, Session session, ProfinetModule m, ProfinetDevice d, byte[] raw)
    {
        List<Item> items;
        try { items = Items(m); } catch (S7Exception ex) { return new ProfinetResult.Error(ex.Message); }
        var param = ItemParams(0x05, m, items);
        var data = new List<byte>();
        var at = 0;
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // Data transport sizes: BIT counts bits, OCTET STRING (timers/counters) bytes, BYTE bits.
            var (ts, len) = it.TransportSize == 0x01 ? ((byte)0x03, 1) : it.TransportSize is 0x1C or 0x1D ? ((byte)0x09, it.Bytes) : ((byte)0x04, it.Bytes * 8);
            // Length field is big-endian; e.g. a 4-byte BYTE item sends 32, a bit item sends 1.
            data.AddRange([0, ts, (byte)(len >> 8), (byte)len]);
            data.AddRange(raw.AsSpan(at, it.Bytes).ToArray());
            at += it.Bytes;
            // Odd-length data gets a pad byte, except after the last item.
            if (i < items.Count - 1 && it.Bytes % 2 == 1) data.Add(0);
        }
        // Only the request is checked, since the reply carries just one return code per item.
        if (12 + param.Length + data.Count > session.PduSize) return TooLarge(m, session);
        var pdu = S7(s, d.Ip, d.Port, param, data.ToArray());
        if (HeaderError(pdu) is { } he) return new ProfinetResult.Error($"{m.AddressLabel}: {he}");
        var o = 12 + Be16(pdu, 6);
        if (o + items.Count > pdu.Length) throw new S7Exception("Malformed Write Var reply");
        for (var i = 0; i < items.Count; i++)
            if (pdu[o + i] != 0xFF) return new ProfinetResult.Error($"{m.AddressLabel}: {ReturnCode(pdu[o + i])}");
        // Success echoes the written bytes; nothing is read back.
        return new ProfinetResult.Success(raw, Display(m, raw));
    }

    // ── Values ────────────────────────────────────────────────────────────────

    private static ProfinetDataType ElementType(ProfinetModule m) =>
        m.Area is ProfinetArea.Timer or ProfinetArea.Counter ? DT.Word : m.DataType;

    /// <summary>One string per element; String (S7 STRING: max, length, chars) and Raw (hex) give one.</summary>
    private static List<string> Display(ProfinetModule m, byte[] raw)
    {
        var t = ElementType(m);
        // Byte 1 is the current length, clamped to the bytes read; e.g. 10, 3, 'a', 'b', 'c' shows
        // "abc". Fewer than 2 bytes show empty text.
        if (t == DT.String) return [raw.Length >= 2 ? Encoding.Latin1.GetString(raw, 2, Math.Min(raw[1], raw.Length - 2)) : ""];
        // e.g. bytes 0x01, 0xA0, 0xFF show "01 A0 FF".
        if (t == DT.Raw) return [BitConverter.ToString(raw).Replace('-', ' ')];
        var size = t.SizeBytes();
        var list = new List<string>();
        // A trailing partial element is dropped.
        for (var i = 0; i + size <= raw.Length; i += size) list.Add(Format(t, raw.AsSpan(i, size), m));
        return list;
    }

    private static string Format(ProfinetDataType t, ReadOnlySpan<byte> b, ProfinetModule m)
    {
        switch (t)
        {
            case DT.Bit: case DT.Bool: return b[0] != 0 ? "1" : "0";
            case DT.Char: return ((char)b[0]).ToString();
            // Date is a day count added to the base date; e.g. 7 shows the date one week after it.
            case DT.Date: return new DateOnly(1990, 1, 1).AddDays(BinaryPrimitives.ReadUInt16BigEndian(b)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // Each type is read with its own sign, so bytes FF FE show -2 as Int and 65534 as Word.
        // Byte and any type not listed use the first byte.
        IConvertible v = t switch
        {
            DT.Word or DT.UInt => BinaryPrimitives.ReadUInt16BigEndian(b),
            DT.Int => BinaryPrimitives.ReadInt16BigEndian(b),
            DT.DWord or DT.UDInt => BinaryPrimitives.ReadUInt32BigEndian(b),
            DT.DInt or DT.Time => BinaryPrimitives.ReadInt32BigEndian(b),
            DT.Real => BinaryPrimitives.ReadSingleBigEndian(b),
            DT.LWord or DT.ULInt => BinaryPrimitives.ReadUInt64BigEndian(b),
            DT.LInt => BinaryPrimitives.ReadInt64BigEndian(b),
            DT.LReal => BinaryPrimitives.ReadDoubleBigEndian(b),
            _ => b[0]
        };
        // Passes the number both as double for scaling and as invariant text.
        return ValueDisplay.Format(v.ToDouble(CultureInfo.InvariantCulture), v.ToString(CultureInfo.InvariantCulture),
            m.Scale, m.Offset, m.Unit);
    }

    private static byte[] Encode(ProfinetModule m, string text)
    {
        var t = ElementType(m);
        if (t == DT.String)
        {
            var chars = Encoding.Latin1.GetBytes(text);
            // ArraySize is the whole string buffer: 2 header bytes and at most 254 characters;
            // e.g. ArraySize 10 allows 8 characters.
            if (m.ArraySize < 2 || chars.Length > Math.Min(m.ArraySize - 2, 254))
                throw new FormatException($"longer than {Math.Max(0, Math.Min(m.ArraySize - 2, 254))} characters");
            // Bytes after the characters stay 0.
            var s = new byte[m.ArraySize];
            s[0] = (byte)Math.Min(m.ArraySize - 2, 254);
            s[1] = (byte)chars.Length;
            chars.CopyTo(s, 2);
            return s;
        }
        if (t == DT.Raw)
        {
            // Spaces and dashes are removed, so text shown by Display can be written back
            // unchanged; the byte count must equal ArraySize.
            var bytes = Convert.FromHexString(text.Replace(" ", "").Replace("-", ""));
            return bytes.Length == m.ArraySize ? bytes : throw new FormatException($"expected {m.ArraySize} byte(s)");
        }
        // Empty parts are dropped, so "1,,2" counts as two values.
        var parts = text.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Timers and counters also need ArraySize values, each encoded as a Word.
        if (parts.Length != m.ArraySize) throw new FormatException($"expected {m.ArraySize} value(s)");
        var size = t.SizeBytes();
        var raw = new byte[size * parts.Length];
        for (var i = 0; i < parts.Length; i++) EncodeOne(t, parts[i], raw.AsSpan(i * size, size), m);
        return raw;
    }

    private static void EncodeOne(ProfinetDataType t, string p, Span<byte> b, ProfinetModule m)
    {
        var inv = CultureInfo.InvariantCulture;
        switch (t)
        {
            case DT.Bit: case DT.Bool:
                // Accepts 1/0, true/false and on/off in any letter case.
                b[0] = p.ToLowerInvariant() switch { "1" or "true" or "on" => 1, "0" or "false" or "off" => 0, _ => throw new FormatException("expected 1/0") };
                return;
            case DT.Char:
                // Only a single character below 256 fits in one byte.
                b[0] = p.Length == 1 && p[0] < 256 ? (byte)p[0] : throw new FormatException("expected one character");
                return;
            case DT.Date:
                // checked makes dates before the base or more than 65535 days after it throw
                // OverflowException, which WriteModuleAsync reports as invalid input.
                BinaryPrimitives.WriteUInt16BigEndian(b, checked((ushort)(DateOnly.Parse(p, inv).DayNumber - new DateOnly(1990, 1, 1).DayNumber)));
                return;
        }
        // Undoes display scaling; e.g. Scale 0.1, Offset 0 and text 12.3 give about 123.
        var v = (double.Parse(p, NumberStyles.Float, inv) - m.Offset) / m.Scale;
        switch (t)
        {
            // Convert rounds to nearest, ties to even, and throws OverflowException outside the
            // range; e.g. 2.5 gives 2 and 70000 fails for a Word.
            case DT.Word: case DT.UInt: BinaryPrimitives.WriteUInt16BigEndian(b, Convert.ToUInt16(v)); break;
            case DT.Int: BinaryPrimitives.WriteInt16BigEndian(b, Convert.ToInt16(v)); break;
            case DT.DWord: case DT.UDInt: BinaryPrimitives.WriteUInt32BigEndian(b, Convert.ToUInt32(v)); break;
            case DT.DInt: case DT.Time: BinaryPrimitives.WriteInt32BigEndian(b, Convert.ToInt32(v)); break;
            // Narrowed to float without a range check; values beyond the float range become
            // infinity.
            case DT.Real: BinaryPrimitives.WriteSingleBigEndian(b, (float)v); break;
            case DT.LWord: case DT.ULInt: BinaryPrimitives.WriteUInt64BigEndian(b, Convert.ToUInt64(v)); break;
            case DT.LInt: BinaryPrimitives.WriteInt64BigEndian(b, Convert.ToInt64(v)); break;
            case DT.LReal: BinaryPrimitives.WriteDoubleBigEndian(b, v); break;
            // Byte, and any type not listed, takes one byte.
            default: b[0] = Convert.ToByte(v); break;
        }
    }

    // ── Errors and tracing ────────────────────────────────────────────────────

    private static ProfinetResult NotSupported(ProfinetModule m) =>
        new ProfinetResult.Error($"{m.AddressLabel}: Profinet record access is not supported over S7");

    /// <summary>
    /// Used by both read and write when a request or reply would exceed the PDU size from the setup
    /// reply.
    /// </summary>
    private static ProfinetResult TooLarge(ProfinetModule m, Session session) =>
        new ProfinetResult.Error($"{m.AddressLabel}: request does not fit the negotiated PDU of {session.PduSize} bytes");

    /// <summary>
    /// Only type 3 replies carry an error class and code at bytes 10 and 11; both zero means
    /// success. E.g. class 0x85, code 0x00 gives "S7 error class 0x85 (error on supplies) code
    /// 0x00".
    /// </summary>
    private static string? HeaderError(byte[] pdu) => pdu[1] != 3 || (pdu[10] == 0 && pdu[11] == 0) ? null
        : $"S7 error class 0x{pdu[10]:X2} (" + pdu[10] switch
        {
            0x81 => "application relationship", 0x82 => "object definition", 0x83 => "no resources available",
            0x84 => "error on service processing", 0x85 => "error on supplies", 0x87 => "access error", _ => "unknown"
        } + $") code 0x{pdu[11]:X2}";

    /// <summary>
    /// Callers pass only codes other than 0xFF.
    /// </summary>
    private static string ReturnCode(byte rc) => $"S7 return code 0x{rc:X2} (" + rc switch
    {
        0x01 => "hardware fault", 0x03 => "access to object not allowed", 0x05 => "address out of range",
        0x06 => "data type not supported", 0x07 => "data type inconsistent", 0x0A => "object does not exist", _ => "unknown"
    } + ")";

    /// <summary>
    /// Stream read and write timeouts surface as an IOException wrapping a SocketException with
    /// TimedOut.
    /// </summary>
    private static bool IsTimeout(IOException ex) => ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut };

    /// <summary>
    /// The timeout case must be tested before the general IOException case; AggregateException is
    /// unwrapped to its inner exception.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        AggregateException { InnerException: { } inner } => Describe(inner),
        IOException io when IsTimeout(io) => "Timeout: no reply from the device",
        EndOfStreamException => "Connection closed by the device",
        SocketException se => $"Connection failed: {se.Message}",
        IOException { InnerException: SocketException se } => $"Connection lost: {se.Message}",
        _ => ex.Message
    };

    /// <summary>
    /// Throws if fewer than two bytes follow the offset.
    /// </summary>
    private static int Be16(byte[] b, int at) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));

    /// <summary>
    /// Each frame gets a UTC timestamp in milliseconds, the elapsed time, and an error flag set
    /// whenever error is non-null.
    /// </summary>
    private static void Trace(string ip, int port, byte[] request, byte[] response, Stopwatch sw, string? error) =>
        ProtocolTracer.Record(new TraceFrame(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ip, port, request, response,
            sw.ElapsedMilliseconds, error != null, error, Protocol: "S7"));
}
