/*
 * Runs the OPC UA client against a local slave on a free port. It covers writes, reads with
 * scaling and culture, the slave's standard server nodes, browsing, and the errors returned when a
 * node or the whole server is missing. Tests that reach a running slave end with Disconnect on the
 * device id, which releases whatever connection the static client keeps for that device between
 * calls.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.OpcUa;
using FieldbusAnalyzer.Core.OpcUa.Models;

namespace FieldbusAnalyzer.Tests.OpcUa;

public class OpcUaClientTests
{
    private static OpcUaDevice Device(int port, params OpcUaNode[] nodes) =>
        new() { ServerUrl = $"opc.tcp://localhost:{port}", Nodes = nodes.ToList() };

    [Fact]
    public async Task ReadsWritesAndBrowsesARunningSlave()
    {
        int port = FreePort.Tcp();
        using var slave = new OpcUaSlave(port);
        var written = new List<(string Name, object Value)>();
        slave.OnNodeWrite += (name, value) => written.Add((name, value));
        await slave.StartAsync();

        var temp    = new OpcUaNode { NodeId = "ns=2;s=Int16_1", DataType = OpcUaDataType.Int16, Scale = 0.5, Unit = "°C" };
        var text    = new OpcUaNode { NodeId = "ns=2;s=String_0", DataType = OpcUaDataType.String };
        var unknown = new OpcUaNode { NodeId = "ns=2;s=Missing" };
        var device  = Device(port, temp, text, unknown);
        try
        {
            // A write takes the raw value, not the scaled one: "42" is stored as Int16 42. The
            // slave's OnNodeWrite reports the node name without its namespace prefix.
            var w = await OpcUaClient.WriteNodeAsync(temp, device, "42");
            Assert.Equal("42", Assert.IsType<OpcUaResult.Success>(w).Display);
            Assert.Equal(("Int16_1", (object)(short)42), Assert.Single(written));
            Assert.IsType<OpcUaResult.Success>(await OpcUaClient.WriteNodeAsync(text, device, "on"));

            var read = await OpcUaClient.ReadAllAsync(device);
            var t = Assert.IsType<OpcUaResult.Success>(read[temp.Id]);
            Assert.Equal((short)42, t.Value);
            // Scale affects only the display: 42 × 0.5 gives "21 °C", while Value stays the raw
            // short.
            Assert.Equal("21 °C", t.Display);
            Assert.Equal("on", Assert.IsType<OpcUaResult.Success>(read[text.Id]).Display);
            // A missing node fails on its own, with the server status name, while the other nodes
            // in the same read still succeed.
            Assert.Equal("Status BadNodeIdUnknown", Assert.IsType<OpcUaResult.Error>(read[unknown.Id]).Message);

            // Browsing with no start node yields one object folder. Browsing that folder lists the
            // slave's default variables in their declared order.
            var top = Assert.Single(await OpcUaClient.BrowseAsync(device));
            Assert.Equal(("ns=2;s=SlaveNodes", "Slave Nodes", true), (top.NodeId, top.DisplayName, top.IsObject));
            var vars = await OpcUaClient.BrowseAsync(device, top.NodeId);
            Assert.Equal(OpcUaSlave.DefaultNodeIds, vars.Select(v => v.NodeId));
            Assert.All(vars, v => Assert.Equal("Variable", v.NodeClass));
            Assert.Equal("Bool_0", vars[0].DisplayName);
        }
        finally { OpcUaClient.Disconnect(device.Id); }
    }

    [Fact]
    public async Task ReadsAFloatWithTheInvariantDecimalPointOnAGermanMachine()
    {
        int port = FreePort.Tcp();
        using var slave = new OpcUaSlave(port);
        await slave.StartAsync();
        var node = new OpcUaNode { NodeId = "ns=2;s=Float_0", DataType = OpcUaDataType.Float };
        var device = Device(port, node);
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // The value is written under the invariant culture and read back under German
            // settings, whose decimal separator is a comma. The display must still use a point.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.IsType<OpcUaResult.Success>(await OpcUaClient.WriteNodeAsync(node, device, "3.25"));
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal("3.25", Assert.IsType<OpcUaResult.Success>((await OpcUaClient.ReadAllAsync(device))[node.Id]).Display);
        }
        finally { CultureInfo.CurrentCulture = culture; OpcUaClient.Disconnect(device.Id); }
    }

    [Fact]
    public async Task ARunningSlaveAnswersServerStatusAndCurrentTime()
    {
        int port = FreePort.Tcp();
        using var slave = new OpcUaSlave(port);
        await slave.StartAsync();
        // Neither node sets a DataType, yet the client still returns a status text starting with
        // Running and a DateTime value.
        var status = new OpcUaNode { NodeId = "ns=0;i=2256" };
        var time   = new OpcUaNode { NodeId = "ns=0;i=2258" };
        var device = Device(port, status, time);
        try
        {
            var read = await OpcUaClient.ReadAllAsync(device);
            Assert.StartsWith("Running", Assert.IsType<OpcUaResult.Success>(read[status.Id]).Display);
            var now = Assert.IsType<DateTime>(Assert.IsType<OpcUaResult.Success>(read[time.Id]).Value);
            // The range is built from UtcNow, so the time must come back in UTC, within a minute
            // either way.
            Assert.InRange(now, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }
        finally { OpcUaClient.Disconnect(device.Id); }
    }

    [Fact]
    public async Task WithNoServerEveryCallReturnsItsError()
    {
        var node = new OpcUaNode { NodeId = "ns=2;s=Int32_0", DataType = OpcUaDataType.Int32 };
        // Nothing listens on the freshly found port, so connecting fails. Each call turns that
        // failure into its result instead of throwing, and browsing gives an empty list.
        var device = Device(FreePort.Tcp(), node);

        Assert.IsType<OpcUaResult.Error>((await OpcUaClient.ReadAllAsync(device))[node.Id]);
        Assert.IsType<OpcUaResult.Error>(await OpcUaClient.WriteNodeAsync(node, device, "1"));
        Assert.Empty(await OpcUaClient.BrowseAsync(device));
    }
}
