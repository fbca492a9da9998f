/*
 * Runs the Profinet master against an in-process S7Plc on a loopback port. It writes and reads
 * back a scaled word and a single bit, checks out-of-range errors on direct and gateway
 * connections, and tests discovery and the live list. Each S7Plc is disposed at the end of its
 * test.
 */
using FieldbusAnalyzer.Core.Profinet;
using FieldbusAnalyzer.Core.Profinet.Models;
using FieldbusAnalyzer.Devices.S7;

namespace FieldbusAnalyzer.Tests.Profinet;

public class ProfinetMasterTests
{
    /// <summary>
    /// The S7Plc is created with 0, and the device takes the port it actually listens on from
    /// plc.Port.
    /// </summary>
    private static ProfinetDevice Device(S7Plc plc, params ProfinetModule[] modules) =>
        new() { Ip = "127.0.0.1", Port = plc.Port, Slot = 1, Modules = modules.ToList() };

    [Fact]
    public async Task WordAndBit_WrittenAndReadBack()
    {
        using var plc = new S7Plc(0);
        var word = new ProfinetModule { Area = ProfinetArea.DB, DbNumber = 1, ByteOffset = 10, DataType = ProfinetDataType.Int, Scale = 0.1, Unit = "°C" };
        var bit = new ProfinetModule { Area = ProfinetArea.Merker, ByteOffset = 4, BitOffset = 3, DataType = ProfinetDataType.Bit };
        var neighbour = new ProfinetModule { Area = ProfinetArea.Merker, ByteOffset = 4, DataType = ProfinetDataType.Byte };
        var device = Device(plc, word, bit, neighbour);

        // The write divides by Scale: -12.5 / 0.1 = -125, stored big-endian as 0xFF 0x83. Reading
        // multiplies back and appends the unit.
        Assert.IsType<ProfinetResult.Success>(await ProfinetMaster.WriteModuleAsync(word, device, "-12.5"));
        // Bit 3 of merker byte 4. The Byte module at the same offset then reads 8, which shows the
        // write changed that bit alone.
        Assert.IsType<ProfinetResult.Success>(await ProfinetMaster.WriteModuleAsync(bit, device, "1"));

        var read = await ProfinetMaster.ReadAllAsync(device);
        var w = Assert.IsType<ProfinetResult.Success>(read[word.Id]);
        Assert.Equal(new byte[] { 0xFF, 0x83 }, w.Raw); // -125 big-endian
        Assert.Equal(["-12.5 °C"], w.DisplayValues);
        Assert.Equal(["1"], ((ProfinetResult.Success)read[bit.Id]).DisplayValues);
        Assert.Equal(["8"], ((ProfinetResult.Success)read[neighbour.Id]).DisplayValues); // only bit 3 set
    }

    [Theory]
    [InlineData(ProfinetConnectionType.Direct)]
    [InlineData(ProfinetConnectionType.Gateway)]
    public async Task AddressOutsideDb_GivesError_WithGatewayHint(ProfinetConnectionType type)
    {
        using var plc = new S7Plc(0, 2);
        var beyond = new ProfinetModule { Area = ProfinetArea.DB, DbNumber = 1, ByteOffset = 255, DataType = ProfinetDataType.Word };
        // Slot and station match the second S7Plc argument. The Word at byte 255 counts as outside
        // DB1, and both read and write must report it as an error.
        var device = Device(plc, beyond) with { ConnectionType = type, Slot = 2, StationAddress = 2 };

        var read = Assert.IsType<ProfinetResult.Error>((await ProfinetMaster.ReadAllAsync(device))[beyond.Id]);
        var write = Assert.IsType<ProfinetResult.Error>(await ProfinetMaster.WriteModuleAsync(beyond, device, "1"));

        Assert.Contains("address out of range", read.Message);
        Assert.Contains("address out of range", write.Message);
        // Only a gateway connection appends the [via gateway] suffix to the error text.
        Assert.Equal(type == ProfinetConnectionType.Gateway, read.Message.EndsWith("[via gateway]"));
    }

    [Fact]
    public async Task Discovery_FindsTheStandIn()
    {
        using var plc = new S7Plc(0);
        var found = await ProfinetMaster.DiscoverAsync("127.0.0.1", plc.Port, 300);
        var d = Assert.Single(found);
        Assert.Equal("127.0.0.1", d.Ip);
    }

    [Fact]
    public async Task LiveList_NamesTheSlot()
    {
        using var plc = new S7Plc(0, 3);
        // The device's Slot must match the second S7Plc argument. The single live entry carries
        // that slot as Address and the PDU size in its Info.
        var live = await ProfinetMaster.ReadLiveListAsync(Device(plc) with { Slot = 3 });
        var e = Assert.Single(live);
        Assert.Equal(3, e.Address);
        Assert.Contains($"PDU {S7Plc.PduSize}", e.Info);
    }
}
