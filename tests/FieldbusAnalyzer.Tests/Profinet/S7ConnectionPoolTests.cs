/*
 * Exercises the shared S7 connection pool against a bare TCP listener, then checks the
 * ProfinetModule helpers that build address labels, byte sizes and S7 area codes. The pool is a
 * process-wide singleton, so the key carries this listener's own port and is invalidated at the
 * end.
 */
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.Profinet;
using FieldbusAnalyzer.Core.Profinet.Models;

namespace FieldbusAnalyzer.Tests.Profinet;

public class S7ConnectionPoolTests
{
    [Fact]
    public async Task Pool_ReusesLiveConnection_AndReconnectsAfterDrop()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var key = $"S7|127.0.0.1:{port}|0/1";
        var connects = 0;
        (TcpClient, NetworkStream) Connect()
        {
            // Counts factory calls, so the assertions can tell a reused connection from a new one.
            connects++;
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            return (tcp, tcp.GetStream());
        }
        var pool = S7ConnectionPool.Instance;

        // The operation returns what the pool passes it, so Assert.Same compares pooled
        // connections. Connecting succeeds before Accept because the listener queues the
        // connection. Only the first one is accepted, so the server side can close it.
        var first = await pool.UseAsync(key, Connect, s => s);
        using var server = await listener.AcceptTcpClientAsync();
        Assert.Same(first, await pool.UseAsync(key, Connect, s => s));
        Assert.Equal(1, connects);

        server.Close(); // the peer drops the connection
        // Gives the close time to reach the client before the pool checks whether the connection
        // is still alive.
        await Task.Delay(100);
        var second = await pool.UseAsync(key, Connect, s => s);
        Assert.NotSame(first, second);
        Assert.Equal(2, connects);

        // A failing operation drops the connection too; the next call reconnects.
        await Assert.ThrowsAsync<IOException>(() => pool.UseAsync<int>(key, Connect, _ => throw new IOException()));
        await pool.UseAsync(key, Connect, s => s);
        Assert.Equal(3, connects);
        pool.Invalidate(key);
        listener.Stop();
    }

    [Fact]
    public void ModelHelpers_LabelSizeAndAreaCode()
    {
        var m = new ProfinetModule { Area = ProfinetArea.DB, DbNumber = 5, ByteOffset = 10, BitOffset = 3, DataType = ProfinetDataType.Bit };
        Assert.Equal("DB5.DBB10.3", m.AddressLabel);
        Assert.Equal("DB5.DBB10", (m with { DataType = ProfinetDataType.Word }).AddressLabel);
        Assert.Equal("M10.3", (m with { Area = ProfinetArea.Merker }).AddressLabel);
        Assert.Equal("T10", (m with { Area = ProfinetArea.Timer }).AddressLabel);
        // Record labels show the slot, a subslot of 1, and the index in four hex digits, so 255
        // becomes 0x00FF.
        Assert.Equal("Slot2/Sub1/Idx0x00FF", new ProfinetModule { Area = ProfinetArea.Record, Slot = 2, RecordIndex = 255 }.AddressLabel);

        // Size is element size times ArraySize (Real 4 × 3 = 12, LReal 8 × 2 = 16). String uses
        // ArraySize as its byte length, and Date is two bytes.
        Assert.Equal(12, new ProfinetModule { DataType = ProfinetDataType.Real, ArraySize = 3 }.DataSizeBytes());
        Assert.Equal(20, new ProfinetModule { DataType = ProfinetDataType.String, ArraySize = 20 }.DataSizeBytes());
        Assert.Equal(2, new ProfinetModule { DataType = ProfinetDataType.Date }.DataSizeBytes());
        Assert.Equal(16, new ProfinetModule { DataType = ProfinetDataType.LReal, ArraySize = 2 }.DataSizeBytes());

        Assert.Equal(new byte[] { 0x81, 0x82, 0x83, 0x84, 0x1D, 0x1C, 0x84 },
            new[] { ProfinetArea.Input, ProfinetArea.Output, ProfinetArea.Merker, ProfinetArea.DB,
                    ProfinetArea.Timer, ProfinetArea.Counter, ProfinetArea.Record }.Select(a => a.S7Code()));
    }
}
