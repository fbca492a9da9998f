/*
 * Round-trips BACnet reads, writes and discovery over loopback UDP between the library's master
 * and a local slave, with one discovery test using a hand-built socket instead of the slave. Each
 * test starts its own slave on a free port, so tests don't share device state. Results come back
 * as Success or Error records, and the helpers unwrap them and fail the test on the wrong case.
 * Some tests switch on the process-wide ProtocolTracer, which is why the class joins the "Tracer"
 * collection.
 */
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.BACnet;
using FieldbusAnalyzer.Core.BACnet.Models;
using FieldbusAnalyzer.Core.Common;
using static FieldbusAnalyzer.Core.BACnet.Models.BACnetObjectType;

namespace FieldbusAnalyzer.Tests.BACnet;

/// <summary>
/// xUnit does not run classes in the same collection in parallel, so tests that flip the static
/// ProtocolTracer don't interfere with each other.
/// </summary>
[Collection("Tracer")]
public class BACnetMasterSlaveTests
{
    private static BACnetSlave StartSlave(uint instance)
    {
        int port;
        // Binding to port 0 makes the OS pick a free port; the probe is disposed right away so the
        // slave can bind that port number.
        using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var slave = new BACnetSlave(port, instance);
        slave.Start();
        return slave;
    }

    private static BACnetDevice Device(BACnetSlave s) => new() { Port = s.Port, DeviceInstance = s.DeviceInstance };

    private static BACnetObject Obj(BACnetObjectType type, uint instance, BACnetDataType dt, string unit = "") =>
        new() { ObjectType = type, ObjectInstance = instance, DataType = dt, Unit = unit };

    /// <summary>
    /// Assert.IsType fails the test if the result is an Error, so a call such as Display(...) on a
    /// failed request reports the wrong case instead of a null.
    /// </summary>
    private static string Display(BACnetResult r) => Assert.IsType<BACnetResult.Success>(r).Display;
    private static string Error(BACnetResult r) => Assert.IsType<BACnetResult.Error>(r).Message;

    [Fact]
    public async Task RealAndBoolean_WrittenAndReadBack_RaiseObjectWriteAndTrace()
    {
        ProtocolTracer.Enabled = true;
        using var slave = StartSlave(77);
        var dev = Device(slave);
        var writes = new List<(string, BACnetValue)>();
        // The handler may be raised on the slave's receive side while the test awaits, so the list
        // is locked on every add.
        slave.OnObjectWrite += (name, value) => { lock (writes) writes.Add((name, value)); };
        var setpoint = Obj(AnalogValue, 0, BACnetDataType.Real, "°C");
        var occupied = Obj(BinaryValue, 4, BACnetDataType.Boolean);

        // Writes are checked through their reply display too: the unit passed to Obj is appended
        // after the formatted value.
        Assert.Equal("21.5 °C", Display(await BACnetMaster.WritePropertyAsync(dev, setpoint, "21.5")));
        Assert.Equal("True", Display(await BACnetMaster.WritePropertyAsync(dev, occupied, "true")));
        Assert.Equal("21.5 °C", Display(await BACnetMaster.ReadPropertyAsync(dev, setpoint)));
        Assert.Equal(true, Assert.IsType<BACnetResult.Success>(await BACnetMaster.ReadPropertyAsync(dev, occupied)).Value);
        // A Boolean write reaches the slave's OnObjectWrite as an Enumerated 1u, not as a bool,
        // and objects are named by type and instance joined with an underscore.
        Assert.Equal([("AnalogValue_0", new BACnetValue(BACnetDataType.Real, 21.5f)),
                      ("BinaryValue_4", new BACnetValue(BACnetDataType.Enumerated, 1u))], writes);

        // The tracer holds frames from every protocol and test, so the filter by protocol and this
        // slave's port picks the last exchange, which is the read of BinaryValue 4.
        var f = ProtocolTracer.Frames.ToArray().Last(f => f.Protocol == "BACnet" && f.Port == slave.Port);
        Assert.Equal((false, 77u, 5, 4u, 85), (f.IsError, f.BacnetDeviceInstance, f.BacnetObjectTypeRaw,
            f.BacnetObjectInstance, f.BacnetPropertyIdRaw));
    }

    [Fact]
    public async Task UnknownObjectPropertyOrWrongType_GiveTheStandardsErrors()
    {
        using var slave = StartSlave(78);
        var dev = Device(slave);
        // Instance 99 was never set up on the slave, so the read is refused as an unknown object.
        Assert.Contains("unknown-object", Error(await BACnetMaster.ReadPropertyAsync(dev, Obj(AnalogInput, 99, BACnetDataType.Real))));
        // Object 0 exists, but its Description property is not served, which gives the property
        // error instead of the object error.
        var description = Obj(AnalogInput, 0, BACnetDataType.CharacterString) with { PropertyId = BACnetPropertyId.Description };
        Assert.Contains("unknown-property", Error(await BACnetMaster.ReadPropertyAsync(dev, description)));
        // AnalogValue 1 holds a Real, so a Boolean write to it is rejected by type.
        Assert.Contains("invalid-data-type", Error(await BACnetMaster.WritePropertyAsync(dev, Obj(AnalogValue, 1, BACnetDataType.Boolean), "1")));
    }

    [Fact]
    public async Task Discovery_FindsSlaveThroughLoopbackBroadcast()
    {
        using var slave = StartSlave(4321);
        var found = await BACnetMaster.DiscoverDevicesAsync(500, "127.255.255.255", slave.Port);
        Assert.Contains(new DiscoveredBACnetDevice { DeviceInstance = 4321, IpAddress = "127.0.0.1", Port = slave.Port }, found);
    }

    [Fact]
    public async Task Discovery_HearsIAmBroadcastToTheDiscoveryPort()
    {
        int port;
        using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var device = new UdpClient { EnableBroadcast = true };
        // ReuseAddress lets this socket share the port number with another socket bound to it, and
        // EnableBroadcast lets it send the reply to the broadcast address.
        device.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        device.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        // I-Am of device 1234 (BVLC original broadcast, NPDU, object id, max APDU, segmentation, vendor).
        byte[] iAm = [0x81, 0x0B, 0x00, 0x14, 0x01, 0x00, 0x10, 0x00, 0xC4, 0x02, 0x00, 0x04, 0xD2,
                      0x22, 0x05, 0xC4, 0x91, 0x03, 0x21, 0x00];
        // The responder waits for one datagram, the request, before it answers, so the reply can
        // only arrive while discovery is listening.
        var answer = Task.Run(async () =>
        {
            await device.ReceiveAsync();   // Who-Is
            await device.SendAsync(iAm, new IPEndPoint(IPAddress.Parse("127.255.255.255"), port));
        });

        var found = await BACnetMaster.DiscoverDevicesAsync(1500, "127.255.255.255", port);
        // Awaiting the responder task makes any socket error inside it fail the test; the 5 s
        // bound keeps a lost request from hanging the run.
        await answer.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Contains(new DiscoveredBACnetDevice { DeviceInstance = 1234, IpAddress = "127.0.0.1", Port = port }, found);
    }

    [Fact]
    public async Task NoReply_GivesTimeoutError()
    {
        // The socket is bound but never read, so a request to it gets no reply and only the 300 ms
        // timeout ends the read.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var dev = new BACnetDevice { Port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port };
        Assert.StartsWith("Timeout", Error(await BACnetMaster.ReadPropertyAsync(dev, new BACnetObject(), 300)));
    }
}
