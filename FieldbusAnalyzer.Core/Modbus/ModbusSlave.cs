/*
 * Simulates a Modbus TCP server that answers requests from four in-memory banks of 65536 entries
 * each. Start opens a listener on every interface and runs an accept loop in the background. Each
 * connection gets its own loop that reads an MBAP header and PDU, dispatches by function code
 * through BuildResponse, and writes back the reply with the request's transaction and unit IDs.
 * Writes update the banks and raise OnRegisterWrite, while ResponseDelayMs and ExceptionForced let
 * the caller slow down or fail every reply. Stop cancels the shared token so the loops end.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FieldbusAnalyzer.Core.Modbus;

public class ModbusSlave
{
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Each bank has one entry per 16-bit address, so a single address from a request always
    /// indexes inside it; entries are int, and reads send only the low 16 bits.
    /// </summary>
    public int[] HoldingRegisters { get; } = new int[65536];
    public int[] InputRegisters { get; } = new int[65536];
    public int[] Coils { get; } = new int[65536];
    public int[] DiscreteInputs { get; } = new int[65536];
    public int Port { get; }
    public int UnitId { get; }
    public bool IsRunning { get; private set; }
    public long ResponseDelayMs { get; set; }
    public bool ExceptionForced { get; set; }
    public int ExceptionCode { get; set; } = 0x02;
    public event Action<string>? OnLog;
    public event Action<int, List<int>>? OnRegisterWrite;

    public ModbusSlave(int port, int unitId)
    {
        Port = port;
        UnitId = unitId;
    }

    public void Start()
    {
        // A second Start is a no-op, and a fresh token source per start lets a stopped slave be
        // started again.
        if (IsRunning) return;
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Any, Port);
        _listener.Start();
        IsRunning = true;
        Log($"Slave started on port {Port}, unit ID {UnitId}");
        // Not awaited: the accept loop runs on its own and reports failures only through OnLog.
        _ = AcceptLoopAsync(_cts.Token);
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _cts?.Cancel();
        _listener?.Stop();
        IsRunning = false;
        Log("Slave stopped");
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await _listener!.AcceptTcpClientAsync(ct);
                // Not awaited either, so several clients are served at once and share the same
                // banks and settings.
                _ = HandleClientAsync(client, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (!ct.IsCancellationRequested) { Log($"Accept error: {ex.Message}"); }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        Log($"Client connected: {client.Client.RemoteEndPoint}");
        try
        {
            var stream = client.GetStream();
            var header = new byte[7];
            while (!ct.IsCancellationRequested)
            {
                if (!await ReadExactAsync(stream, header, 7, ct)) break;
                // The MBAP length counts the unit byte plus the PDU, so subtracting one gives the
                // PDU size: a length field of 6 means a 5-byte PDU. Anything outside 1..256 ends
                // the connection rather than trying to resync.
                var length = ((header[4] << 8) | header[5]) - 1;
                if (length <= 0 || length > 256) break;

                var pdu = new byte[length];
                if (!await ReadExactAsync(stream, pdu, length, ct)) break;

                var unitId = header[6];
                // The PDU has already been read, so skipping here keeps the stream aligned on the
                // next header; unit 0 is answered just like the slave's own ID.
                if (unitId != UnitId && unitId != 0) { Log($"Ignored request for unit {unitId}"); continue; }

                if (ResponseDelayMs > 0) await Task.Delay((int)ResponseDelayMs, ct);

                // A forced exception replaces normal handling entirely, so no bank is written and
                // no event is raised for that request.
                var response = ExceptionForced ? [(byte)(pdu[0] | 0x80), (byte)ExceptionCode] : BuildResponse(pdu);

                var transactionId = header[..2];
                var resp = new byte[7 + response.Length];
                transactionId.CopyTo(resp, 0);
                resp[2] = 0; resp[3] = 0;
                var respLen = response.Length + 1;
                resp[4] = (byte)(respLen >> 8);
                resp[5] = (byte)respLen;
                // The reply echoes the request's unit byte, so a request to unit 0 is answered as
                // unit 0; the protocol ID is always 0 and the length is the PDU plus the unit
                // byte.
                resp[6] = (byte)unitId;
                response.CopyTo(resp, 7);

                await stream.WriteAsync(resp, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log($"Client error: {ex.Message}"); }
        finally { client.Dispose(); Log("Client disconnected"); }
    }

    private byte[] BuildResponse(byte[] pdu)
    {
        if (pdu.Length == 0) return ExcPdu(pdu[0], 0x01);
        var fc = pdu[0];
        try
        {
            // A handler that throws, for example when address plus count runs past the end of a
            // bank, is turned into exception code 0x04 by the catch below; unknown function codes
            // get 0x01.
            return fc switch
            {
                0x01 => BuildReadCoilsResponse(pdu, Coils),
                0x02 => BuildReadCoilsResponse(pdu, DiscreteInputs),
                0x03 => BuildReadRegistersResponse(pdu, HoldingRegisters),
                0x04 => BuildReadRegistersResponse(pdu, InputRegisters),
                0x05 => HandleWriteSingleCoil(pdu),
                0x06 => HandleWriteSingleRegister(pdu),
                0x0F => HandleWriteMultipleCoils(pdu),
                0x10 => HandleWriteMultipleRegisters(pdu),
                _ => ExcPdu(fc, 0x01)
            };
        }
        catch { return ExcPdu(fc, 0x04); }
    }

    private static byte[] BuildReadCoilsResponse(byte[] pdu, int[] bank)
    {
        if (pdu.Length < 5) return ExcPdu(pdu[0], 0x03);
        var addr = Word(pdu, 1);
        var count = Word(pdu, 3);
        if (count < 1 || count > 2000) return ExcPdu(pdu[0], 0x03);
        // Bits are packed low bit first, eight per byte: 10 coils need 2 bytes, and coil addr+9
        // lands in data[1] bit 1.
        var byteCount = (count + 7) / 8;
        var data = new byte[byteCount];
        for (var i = 0; i < count; i++)
            if (bank[addr + i] != 0) data[i / 8] |= (byte)(1 << (i % 8));
        var resp = new byte[2 + byteCount];
        resp[0] = pdu[0]; resp[1] = (byte)byteCount;
        data.CopyTo(resp, 2);
        return resp;
    }

    private static byte[] BuildReadRegistersResponse(byte[] pdu, int[] bank)
    {
        if (pdu.Length < 5) return ExcPdu(pdu[0], 0x03);
        var addr = Word(pdu, 1);
        var count = Word(pdu, 3);
        // Each register goes out high byte first; 3 registers give a byte count of 6 and an 8-byte
        // reply.
        if (count < 1 || count > 125) return ExcPdu(pdu[0], 0x03);
        var bytes = count * 2;
        var resp = new byte[2 + bytes];
        resp[0] = pdu[0]; resp[1] = (byte)bytes;
        for (var i = 0; i < count; i++)
        {
            int val = bank[addr + i] & 0xFFFF;
            resp[2 + i * 2] = (byte)(val >> 8);
            resp[3 + i * 2] = (byte)val;
        }
        return resp;
    }

    private byte[] HandleWriteSingleCoil(byte[] pdu)
    {
        if (pdu.Length < 5) return ExcPdu(5, 0x03);
        var addr = Word(pdu, 1);
        var val = Word(pdu, 3);
        // Only 0xFF00 turns the coil on; every other value, not just 0x0000, turns it off. The
        // reply echoes the request's first five bytes.
        Coils[addr] = val == 0xFF00 ? 1 : 0;
        OnRegisterWrite?.Invoke(addr, [Coils[addr]]);
        Log($"FC05 Coil[{addr}] = {Coils[addr]}");
        return pdu[..5];
    }

    private byte[] HandleWriteSingleRegister(byte[] pdu)
    {
        if (pdu.Length < 5) return ExcPdu(6, 0x03);
        var addr = Word(pdu, 1);
        var val = Word(pdu, 3);
        HoldingRegisters[addr] = val;
        OnRegisterWrite?.Invoke(addr, [val]);
        Log($"FC06 HR[{addr}] = {val}");
        return pdu[..5];
    }

    private byte[] HandleWriteMultipleCoils(byte[] pdu)
    {
        if (pdu.Length < 6) return ExcPdu(0x0F, 0x03);
        var addr = Word(pdu, 1);
        int count = Word(pdu, 3);
        var vals = new List<int>();
        for (var i = 0; i < count; i++)
        {
            // The byte-count field at pdu[5] is not read; coil bits start at pdu[6], lowest bit
            // first, so i = 9 reads bit 1 of pdu[7].
            int bit = (pdu[6 + i / 8] >> (i % 8)) & 1;
            Coils[addr + i] = bit;
            vals.Add(bit);
        }
        OnRegisterWrite?.Invoke(addr, vals);
        Log($"FC0F {count} coils at {addr}");
        return [0x0F, (byte)(addr >> 8), (byte)addr, (byte)(count >> 8), (byte)count];
    }

    private byte[] HandleWriteMultipleRegisters(byte[] pdu)
    {
        if (pdu.Length < 7) return ExcPdu(0x10, 0x03);
        var addr = Word(pdu, 1);
        int count = Word(pdu, 3);
        var vals = new List<int>();
        for (var i = 0; i < count; i++)
        {
            // Register values start at pdu[6], after the byte-count field, two bytes each, high
            // byte first.
            int val = Word(pdu, 6 + i * 2);
            HoldingRegisters[addr + i] = val;
            vals.Add(val);
        }
        OnRegisterWrite?.Invoke(addr, vals);
        Log($"FC10 {count} regs at {addr}");
        return [0x10, (byte)(addr >> 8), (byte)addr, (byte)(count >> 8), (byte)count];
    }

    private static byte[] ExcPdu(int fc, int code) => [(byte)(fc | 0x80), (byte)code];
    /// <summary>
    /// Big-endian read: bytes 0x01, 0x2C give 300.
    /// </summary>
    private static int Word(byte[] buf, int i) => (buf[i] << 8) | buf[i + 1];

    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buf, int count, CancellationToken ct)
    {
        var read = 0;
        while (read < count)
        {
            // A read may return fewer bytes than asked, so this loops; zero bytes means the peer
            // closed, and the caller then drops the connection.
            var n = await stream.ReadAsync(buf.AsMemory(read, count - read), ct);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    private void Log(string msg) => OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");
}
