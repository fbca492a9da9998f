/*
 * Runs ModbusMaster against the local slave used by ModbusSlaveTests, each test on its own slave
 * that is stopped in finally. Values go from text to registers through ConvertToRegisters, are
 * written with WriteDetailAsync and read back with ReadDetailAsync or ReadAllAsync, which returns
 * results keyed by detail Id. Other tests cover exception replies and their trace frame, refused
 * connections, the detail list used by a read in progress, byte order, and a full demo layout.
 */
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Core.Modbus;
using FieldbusAnalyzer.Core.Modbus.Models;
using T = FieldbusAnalyzer.Core.Modbus.Models.ModbusDataType;
using static FieldbusAnalyzer.Core.Modbus.Models.ModbusEndian;
using static FieldbusAnalyzer.Core.Modbus.Models.ModbusFunctionCode;

namespace FieldbusAnalyzer.Tests.Modbus;

[Collection("Tracer")]
public class ModbusMasterTests
{
    /// <summary>
    /// Every structure targets unit 1 on loopback; only the port and details differ.
    /// </summary>
    static ModbusStructure At(int port, params ModbusDetail[] details)
        => new() { Ip = "127.0.0.1", Port = port, UnitId = 1, Details = [.. details] };

    static List<int> Registers(ModbusDetail d, string text)
        => ModbusMaster.ConvertToRegisters(text, d.DataType, d.ByteOrder, d.Scale, d.Offset);

    [Theory]
    [InlineData(WriteSingleCoil, T.Bit, BigEndian, 1, 1, "on", "true")]
    [InlineData(WriteMultipleCoils, T.Bit, BigEndian, 3, 1, "true, false, 1", "true, false, true")]
    [InlineData(WriteSingleRegister, T.Int16, BigEndianByteSwap, 1, 0.1, "-12.3", "-12.3")]
    [InlineData(WriteMultipleRegisters, T.Float64, LittleEndian, 1, 1, "-3.25", "-3.25")]
    [InlineData(WriteMultipleRegisters, T.Int64, LittleEndianByteSwap, 1, 1, "-9000000000000000001", "-9000000000000000001")]
    [InlineData(WriteMultipleRegisters, T.String, BigEndianByteSwap, 4, 1, "Hello", "Hello")]
    [InlineData(ReadHoldingRegisters, T.UInt32, BigEndian, 2, 1, "4000000000, 7", "4000000000, 7")]
    public async Task WrittenValuesReadBack(ModbusFunctionCode fc, ModbusDataType type, ModbusEndian order,
        int size, double scale, string text, string expected)
    {
        var slave = ModbusSlaveTests.StartSlave();
        try
        {
            var d = new ModbusDetail { FunctionCode = fc, DataType = type, ByteOrder = order, ArraySize = size, Scale = scale, RegisterAddress = 40 };
            var s = At(slave.Port, d);
            var regs = Registers(d, text);
            Assert.IsType<ModbusResult.Success>(await ModbusMaster.WriteDetailAsync(d, s, regs));
            var read = Assert.IsType<ModbusResult.Success>(await ModbusMaster.ReadDetailAsync(d, s));
            Assert.Equal(expected, string.Join(", ", read.DisplayValues));
            // Only the written registers are compared, since the read may return more than were
            // written.
            Assert.Equal(regs, read.RawValues.Take(regs.Count));
        }
        finally { slave.Stop(); }
    }

    [Fact]
    public async Task ExceptionReplyNamesTheCodeAndIsTraced()
    {
        var slave = ModbusSlaveTests.StartSlave();
        ProtocolTracer.Enabled = true;
        try
        {
            var s = At(slave.Port, new ModbusDetail { FunctionCode = ReadExceptionStatus });
            // The slave does not serve FC07.
            var error = Assert.IsType<ModbusResult.Error>(await ModbusMaster.ReadDetailAsync(s.Details[0], s));
            Assert.Contains("Illegal Function", error.Message);

            // Forcing code 3 makes every request fail, shown as "Illegal Data Value".
            slave.ExceptionForced = true;
            slave.ExceptionCode = 3;
            error = Assert.IsType<ModbusResult.Error>((await ModbusMaster.ReadAllAsync(s))[s.Details[0].Id]);
            Assert.Contains("Illegal Data Value", error.Message);

            var frame = ProtocolTracer.Frames.Last(f => f.Protocol == "Modbus" && f.Port == slave.Port);
            Assert.True(frame.IsError && frame.IsException);
            Assert.Equal((3, 1), (frame.ExceptionCode, frame.UnitId));
            // After the 7-byte MBAP header the reply holds the function code with the high bit
            // set, 0x80 | 0x07 = 0x87, then the exception code.
            Assert.Equal([0x87, 3], frame.ResponseBytes[7..]);
            // The transaction id is the first two request bytes, big-endian.
            Assert.Equal(frame.TransactionId, frame.RequestBytes[0] << 8 | frame.RequestBytes[1]);
        }
        finally
        {
            ProtocolTracer.Enabled = false;
            slave.Stop();
        }
    }

    [Fact]
    public async Task RefusedConnectionIsAnErrorResult()
    {
        var port = FreePort.Tcp();
        // No one listens on this free port, so the read and the write detail both fail with a
        // message containing "failed".
        var s = At(port, new ModbusDetail(), new ModbusDetail { FunctionCode = WriteSingleCoil });

        var results = await ModbusMaster.ReadAllAsync(s);
        Assert.All(s.Details, d => Assert.Contains("failed", Assert.IsType<ModbusResult.Error>(results[d.Id]).Message));
        Assert.IsType<ModbusResult.Error>(await ModbusMaster.WriteDetailAsync(s.Details[1], s, [1]));
    }

    [Fact]
    public async Task ADetailAddedDuringAReadWaitsForTheNextRead()
    {
        var slave = ModbusSlaveTests.StartSlave();
        // The slave's 300 ms delay keeps the first read running when the detail is added at 100
        // ms.
        slave.ResponseDelayMs = 300;
        try
        {
            var s = At(slave.Port, new ModbusDetail());
            var reading = ModbusMaster.ReadAllAsync(s);
            await Task.Delay(100);
            s.Details.Add(new ModbusDetail());
            // Only the first detail has a result, so ReadAllAsync reads the details that were
            // present when it started.
            Assert.Equal([s.Details[0].Id], (await reading).Keys);
        }
        finally { slave.Stop(); }
    }

    [Theory]
    // 26 unscaled by Scale 2 and Offset 1 is 12.5f, bytes 41 48 00 00.
    [InlineData(BigEndian, 0x4148, 0x0000)]
    [InlineData(BigEndianByteSwap, 0x4841, 0x0000)]
    [InlineData(LittleEndianByteSwap, 0x0000, 0x4148)]
    [InlineData(LittleEndian, 0x0000, 0x4841)]
    public void ConvertToRegistersFollowsByteOrder(ModbusEndian order, int first, int second)
        => Assert.Equal([first, second], ModbusMaster.ConvertToRegisters("26 °C", T.Float32, order, 2, 1));

    [Fact]
    public async Task DemoStructureWriteThenReadAll()
    {
        var slave = ModbusSlaveTests.StartSlave();
        try
        {
            static ModbusDetail D(ModbusFunctionCode fc, int addr, ModbusDataType type, int size = 1, string unit = "")
                => new() { FunctionCode = fc, RegisterAddress = addr, DataType = type, ArraySize = size, Unit = unit };
            var s = At(slave.Port,
                D(ReadCoils, 0, T.Bit, 8), D(ReadDiscreteInputs, 0, T.Bit), D(ReadHoldingRegisters, 100, T.Int16),
                D(ReadHoldingRegisters, 101, T.UInt16), D(ReadHoldingRegisters, 102, T.Int32),
                D(ReadHoldingRegisters, 106, T.Float32, unit: "°C"), D(ReadHoldingRegisters, 108, T.Float64),
                D(ReadHoldingRegisters, 112, T.Int64), D(ReadHoldingRegisters, 120, T.String, 10),
                D(ReadInputRegisters, 0, T.UInt16), D(ReadHoldingRegisters, 200, T.Raw),
                // Not in the demo: a code with no read gives an error for its detail alone.
                D(Diagnostics, 0, T.UInt16));
            string[] shown = ["true, false, true, true, false, false, false, true", "true", "-32768", "65535",
                "-2000000000", "12.5 °C", "-1.5E+300", "-9000000000000000000", "Demo text", "4321", "0xA5A5"];
            // Discrete inputs and input registers can't be written through the master, so details
            // 1 and 9 get their values set on the slave directly.
            slave.DiscreteInputs[0] = 1;
            slave.InputRegisters[0] = 4321;
            // Register 129 is given a non-zero value, yet the string detail at 120 must still show
            // only "Demo text".
            slave.HoldingRegisters[129] = 'x';
            // Indexes 1, 9 and 11 are skipped: two are read-only and set above, and Diagnostics
            // has no read.
            foreach (var i in new[] { 0, 2, 3, 4, 5, 6, 7, 8, 10 })
                Assert.IsType<ModbusResult.Success>(await ModbusMaster.WriteDetailAsync(s.Details[i], s, Registers(s.Details[i], shown[i])));

            var results = await ModbusMaster.ReadAllAsync(s);
            Assert.Equal(shown, s.Details[..11].Select(d => string.Join(", ", ((ModbusResult.Success)results[d.Id]).DisplayValues)));
            // The Diagnostics detail fails on its own while the other eleven still succeed in the
            // same ReadAllAsync.
            Assert.Contains("no read", ((ModbusResult.Error)results[s.Details[11].Id]).Message);
        }
        finally { slave.Stop(); }
    }
}
