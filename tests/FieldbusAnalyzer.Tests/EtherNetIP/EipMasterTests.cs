/*
 * Drives the EtherNet/IP master against a local EipAdapter listening on a free TCP port. Tags are
 * addressed by numeric class.instance.attribute paths, an @-prefixed form, or symbolic names.
 * Tests cover decoding with scale and unit, write-then-read round trips, the error text built from
 * CIP status codes, and the tracing of an identity read. xUnit makes a new instance for every
 * test, so each test gets its own adapter, disposed afterwards.
 */
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Core.EtherNetIP;
using FieldbusAnalyzer.Core.EtherNetIP.Models;
using FieldbusAnalyzer.Devices.Eip;

namespace FieldbusAnalyzer.Tests.EtherNetIP;

[Collection("Tracer")]
public class EipMasterTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the adapter take a free port, and Device reads it back from _adapter.Port.
    /// </summary>
    private readonly EipAdapter _adapter = new(0);
    private EipDevice Device(params EipTag[] tags) => new() { Ip = "127.0.0.1", Port = _adapter.Port, Tags = [.. tags] };

    public void Dispose() => _adapter.Dispose();

    /// <summary>
    /// Errors get an "Err: " prefix so a test can tell an error's message from a value that looks
    /// the same.
    /// </summary>
    private static string Display(EipResult r) => r switch
    {
        EipResult.Success s => s.Display,
        EipResult.Error e => "Err: " + e.Message,
        _ => "",
    };

    [Fact]
    public async Task ReadAll_DemoTags_ScaledAndPerTagPort()
    {
        int deadPort = FreePort.Tcp();

        // GetAttributeAll on path "1.1" names only class and instance, and its reply is shown as
        // one identity line.
        var identity = new EipTag { CipPath = "1.1", ServiceCode = EipServiceCode.GetAttributeAll, DataType = EipDataType.Text };
        var word = new EipTag { CipPath = "4.1.3", DataType = EipDataType.Int };
        var scaled = new EipTag { CipPath = "@4.1.3", DataType = EipDataType.Int, Scale = 0.1, Unit = "°C" };
        // A tag's own Port overrides the device port, so this tag goes to a port with no listener
        // while the others still reach the adapter.
        var elsewhere = new EipTag { CipPath = "4.1.3", DataType = EipDataType.Int, Port = deadPort };

        var r = await EipMaster.ReadAllAsync(Device(identity, word, scaled, elsewhere));

        Assert.StartsWith("Stand-in adapter (vendor 1,", Display(r[identity.Id]));
        Assert.Equal("1234", Display(r[word.Id]));
        // The raw 1234 read through "@4.1.3" is multiplied by Scale 0.1 and given its unit: 123.4
        // °C.
        Assert.Equal("123.4 °C", Display(r[scaled.Id]));
        Assert.StartsWith("Err: ConnectionRefused", Display(r[elsewhere.Id]));
    }

    [Theory]
    [InlineData("Counter", EipDataType.Dint, 1, "-77", "-77")]
    [InlineData("Temperature", EipDataType.Real, 1, "30.25", "30.25")]
    [InlineData("Message", EipDataType.Text, 1, "Pump on", "Pump on")]
    [InlineData("4.1.3", EipDataType.Int, 0.1, "150", "150")]
    public async Task Write_ThenReadBack(string path, EipDataType type, double scale, string written, string readBack)
    {
        var tag = new EipTag { CipPath = path, DataType = type, Scale = scale };
        var device = Device(tag);

        var w = await EipMaster.WriteTagAsync(tag, device, written);
        var r = await EipMaster.ReadAllAsync(device);

        Assert.IsType<EipResult.Success>(w);
        Assert.Equal(readBack, Display(r[tag.Id]));
        // With Scale 0.1, writing "150" stores 150 / 0.1 = 1500 raw, sent little-endian as DC 05.
        if (scale != 1)
            Assert.Equal(new byte[] { 0xDC, 0x05 }, ((EipResult.Success)r[tag.Id]).Raw);   // 1500 raw
    }

    [Theory]
    [InlineData("99.1.1", false, EipDataType.Int, "Path destination unknown (CIP status 0x05)")]
    [InlineData("1.1.99", false, EipDataType.Int, "Attribute not supported (CIP status 0x14)")]
    [InlineData("NoSuchTag", false, EipDataType.Dint, "Path segment error (CIP status 0x04)")]
    [InlineData("1.1.1", true, EipDataType.Uint, "Attribute not settable (CIP status 0x0E)")]
    [InlineData("Counter", true, EipDataType.Real, "Object-specific error (CIP status 0xFF, extended 0x2107)")]
    [InlineData("4.1.3", true, EipDataType.Int, "40000 is out of range for Int")]
    [InlineData("1.1", true, EipDataType.Uint, "CIP path '1.1' is not class.instance.attribute")]
    public async Task Errors_AreNamed(string path, bool write, EipDataType type, string message)
    {
        var tag = new EipTag { CipPath = path, DataType = type };
        var device = Device(tag);

        // Read rows go through ReadAllAsync; write rows all send "40000", which is outside Int's
        // range for "4.1.3" and is refused for the others by the adapter or by path checks.
        var r = write ? await EipMaster.WriteTagAsync(tag, device, "40000") : (await EipMaster.ReadAllAsync(device))[tag.Id];

        Assert.Equal(message, Assert.IsType<EipResult.Error>(r).Message);
    }

    [Fact]
    public async Task ReadIdentity_OneLine_Traced()
    {
        ProtocolTracer.Enabled = true;
        var r = await EipMaster.ReadIdentityAsync("127.0.0.1", _adapter.Port);

        Assert.Equal("Stand-in adapter (vendor 1, device type 14, product code 54, revision 20.11, serial 0x00C0FFEE)",
            Display(r));
        var frames = ProtocolTracer.Frames.ToArray().Where(f => f.Protocol == "EtherNet/IP" && f.Port == _adapter.Port).ToList();
        Assert.Equal(2, frames.Count);   // RegisterSession, SendRRData
        Assert.All(frames, f => Assert.False(f.IsError));
        // The second traced frame is the SendRRData exchange, and its request begins with the
        // encapsulation command byte checked here.
        Assert.Equal(0x6F, frames[1].RequestBytes[0]);
    }
}
