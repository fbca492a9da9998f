/*
 * Starts a Modbus slave on a free local port and talks to it over a raw TCP client. It checks the
 * replies to a register read, a single-register write, and a read made while an exception is
 * forced. The requests are framed by hand, so the test also pins down the header the slave echoes
 * back.
 */
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.Modbus;

namespace FieldbusAnalyzer.Tests.Modbus;

public class ModbusSlaveTests
{
    /// <summary>A slave on a port that was free a moment ago (it listens on every address).</summary>
    internal static ModbusSlave StartSlave()
    {
        var slave = new ModbusSlave(FreePort.Tcp(), 1);
        slave.Start();
        return slave;
    }

    [Fact]
    public async Task AnswersReadWriteAndForcedException()
    {
        var slave = StartSlave();
        try
        {
            slave.HoldingRegisters[10] = 0x1234;
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, slave.Port);
            var stream = client.GetStream();
            async Task<byte[]> Ask(params byte[] pdu)
            {
                // Header: transaction id 0x12 0x34, then protocol id 0, then the length, which
                // counts the unit id plus the PDU (six for a five-byte PDU). Last comes unit 1,
                // the unit the slave was created with and the one the reply check expects.
                byte[] adu = [0x12, 0x34, 0, 0, 0, (byte)(pdu.Length + 1), 1, .. pdu];
                await stream.WriteAsync(adu);
                var header = new byte[7];
                await stream.ReadExactlyAsync(header);
                Assert.Equal(adu[..4], header[..4]);
                Assert.Equal(1, header[6]);
                var body = new byte[header[5] - 1];
                await stream.ReadExactlyAsync(body);
                return body;
            }

            Assert.Equal([3, 2, 0x12, 0x34], await Ask(3, 0, 10, 0, 1));
            Assert.Equal([6, 0, 11, 0xAB, 0xCD], await Ask(6, 0, 11, 0xAB, 0xCD));
            Assert.Equal(0xABCD, slave.HoldingRegisters[11]);
            slave.ExceptionForced = true;
            slave.ExceptionCode = 4;
            // An exception reply sets the top bit of the function code, so 3 becomes 0x83,
            // followed by the forced code.
            Assert.Equal([0x83, 4], await Ask(3, 0, 10, 0, 1));
        }
        finally { slave.Stop(); }
    }
}
