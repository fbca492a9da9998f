using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.BACnet.Models;
using FieldbusAnalyzer.Core.Common;
using static FieldbusAnalyzer.Core.BACnet.BACnetCodec;

namespace FieldbusAnalyzer.Core.BACnet;

/// <summary>
/// BACnet/IP client: confirmed ReadProperty / WriteProperty to one device, and Who-Is discovery.
/// Each request uses its own UDP socket on an ephemeral port, so replies come back to it.
/// </summary>
public static class BACnetMaster
{
    private static int _invokeId;

    public static Task<BACnetResult> ReadPropertyAsync(BACnetDevice device, BACnetObject obj, int timeoutMs = 3000)
    {
        var apdu = Request(ReadProperty, obj);
        return RequestAsync(device, obj, apdu, timeoutMs, ack =>
        {
            var r = new Reader(ack, 3);
            r.Context(0);
            r.Context(1);
            if (r.Peek() is (2, true, >= 0)) r.Context(2);
            r.Expect(3, -1);
            var v = r.AppValue();
            // A binary Present_Value comes as Enumerated (inactive 0, active 1); a Boolean object shows it as such.
            if (obj.DataType == BACnetDataType.Boolean && v is { Type: BACnetDataType.Enumerated, Value: uint u })
                v = new BACnetValue(BACnetDataType.Boolean, u != 0);
            return new BACnetResult.Success(v.Value, Format(v, obj));
        });
    }

    public static Task<BACnetResult> WritePropertyAsync(BACnetDevice device, BACnetObject obj, string text, int timeoutMs = 3000)
    {
        BACnetValue value;
        try { value = Parse(text, obj.DataType); }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            return Task.FromResult<BACnetResult>(new BACnetResult.Error($"'{text}' is not a valid {obj.DataType}"));
        }
        var apdu = Request(WriteProperty, obj);
        Opening(apdu, 3);
        // A binary Present_Value is Enumerated (inactive 0, active 1), so a Boolean object's value goes out as such.
        AppValue(apdu, value.Value is bool b ? new BACnetValue(BACnetDataType.Enumerated, b ? 1u : 0u) : value);
        Closing(apdu, 3);
        return RequestAsync(device, obj, apdu, timeoutMs, _ => new BACnetResult.Success(value.Value, Format(value, obj)));
    }

    /// <summary>
    /// Sends Who-Is to the broadcast address and collects I-Am replies for timeoutMs. The defaults
    /// are the standard's (limited broadcast, UDP 47808). It listens on that port, shared with
    /// address reuse, so I-Am broadcasts to it arrive too; where the port can't be had, on an
    /// ephemeral port, which hears only replies sent straight back.
    /// </summary>
    public static async Task<List<DiscoveredBACnetDevice>> DiscoverDevicesAsync(int timeoutMs,
        string broadcastAddress = "255.255.255.255", int port = DefaultPort)
    {
        var found   = new List<DiscoveredBACnetDevice>();
        var request = Frame(OriginalBroadcast, false, [0x10, WhoIs]);
        long start  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sw      = Stopwatch.StartNew();
        string? error = null;
        try
        {
            using var udp = DiscoverySocket(port);
            await udp.SendAsync(request, new IPEndPoint(IPAddress.Parse(broadcastAddress), port)).ConfigureAwait(false);
            using var cts = new CancellationTokenSource(timeoutMs);
            while (true)
            {
                var rx = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                // I-Am: unconfirmed request, service 0, first parameter the Device object identifier.
                if (Apdu(rx.Buffer) is not [0x10, IAm, 0xC4, var a, var b, var c, var d, ..]) continue;
                uint id = (uint)(a << 24 | b << 16 | c << 8 | d);
                if (id >> 22 != (uint)BACnetObjectType.Device) continue;
                var dev = new DiscoveredBACnetDevice
                {
                    DeviceInstance = id & 0x3FFFFF,
                    IpAddress      = rx.RemoteEndPoint.Address.ToString(),
                    Port           = rx.RemoteEndPoint.Port
                };
                if (found.Contains(dev)) continue;
                found.Add(dev);
                ProtocolTracer.Record(new TraceFrame(start, dev.IpAddress, dev.Port, request, rx.Buffer,
                    sw.ElapsedMilliseconds, BacnetDeviceInstance: dev.DeviceInstance, Protocol: "BACnet"));
            }
        }
        catch (OperationCanceledException)
        {
            if (found.Count == 0) error = $"Timeout: no I-Am within {timeoutMs} ms";
        }
        catch (Exception ex) when (ex is SocketException or FormatException)
        {
            error = ex is SocketException ? "Socket error: " + ex.Message : $"Invalid broadcast address '{broadcastAddress}'";
        }
        if (error != null)
            ProtocolTracer.Record(new TraceFrame(start, broadcastAddress, port, request, [],
                sw.ElapsedMilliseconds, true, error, Protocol: "BACnet"));
        return found;
    }

    private static UdpClient DiscoverySocket(int port)
    {
        var udp = new UdpClient { EnableBroadcast = true };
        try
        {
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            return udp;
        }
        catch (SocketException)
        {
            udp.Dispose();
            return new UdpClient(0) { EnableBroadcast = true };
        }
    }

    /// <summary>Confirmed request header (unsegmented, accepts up to 1476 octets) with object and property.</summary>
    private static List<byte> Request(byte service, BACnetObject obj)
    {
        var apdu = new List<byte> { 0x00, 0x05, (byte)Interlocked.Increment(ref _invokeId), service };
        ContextObjectId(apdu, 0, obj.ObjectType, obj.ObjectInstance);
        Data(apdu, 1, true, Minimal((uint)obj.PropertyId, false));
        return apdu;
    }

    /// <summary>
    /// Sends a confirmed request and waits for the reply with its invoke ID from the device's
    /// address; onAck decodes a Simple- or ComplexACK. Every failure becomes an Error result.
    /// </summary>
    private static async Task<BACnetResult> RequestAsync(BACnetDevice device, BACnetObject obj, List<byte> apdu,
        int timeoutMs, Func<byte[], BACnetResult> onAck)
    {
        byte invokeId = apdu[2], service = apdu[3];
        var request   = Frame(OriginalUnicast, true, apdu);
        byte[] response = [];
        long start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sw = Stopwatch.StartNew();
        BACnetResult result;
        try
        {
            if (!IPAddress.TryParse(device.IpAddress, out var ip))
                throw new FormatException($"Invalid IP address '{device.IpAddress}'");
            var target = new IPEndPoint(ip, device.Port);
            using var udp = new UdpClient(0);
            await udp.SendAsync(request, target).ConfigureAwait(false);
            using var cts = new CancellationTokenSource(timeoutMs);
            byte[]? reply;
            do
            {
                var rx = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                reply = rx.RemoteEndPoint.Equals(target) ? Apdu(rx.Buffer) : null;
                // Every reply to a confirmed request (ACK, Error, Reject, Abort) carries the invoke ID second.
                if (reply is { Length: >= 3 } && (reply[0] >> 4) is 2 or 3 or 5 or 6 or 7 && reply[1] == invokeId)
                    response = rx.Buffer;
            } while (response.Length == 0);

            result = (reply![0] >> 4) switch
            {
                2 or 3 when reply.Length > 2 && reply[2] == service => onAck(reply),
                5 => ErrorPdu(reply),
                6 => new BACnetResult.Error(RejectText(reply[2])),
                7 => new BACnetResult.Error(AbortText(reply[2])),
                _ => new BACnetResult.Error($"Unexpected reply PDU 0x{reply[0]:X2}")
            };
        }
        catch (OperationCanceledException)
        {
            result = new BACnetResult.Error($"Timeout: no reply from {device.IpAddress}:{device.Port} within {timeoutMs} ms");
        }
        catch (SocketException ex)
        {
            result = new BACnetResult.Error("Socket error: " + ex.Message);
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            result = new BACnetResult.Error(response.Length > 0 ? "Malformed reply: " + ex.Message : ex.Message);
        }

        var err = result as BACnetResult.Error;
        ProtocolTracer.Record(new TraceFrame(start, device.IpAddress, device.Port, request, response,
            sw.ElapsedMilliseconds, err != null, err?.Message,
            BacnetDeviceInstance: device.DeviceInstance, BacnetObjectTypeRaw: (int)obj.ObjectType,
            BacnetObjectInstance: obj.ObjectInstance, BacnetPropertyIdRaw: (int)obj.PropertyId, Protocol: "BACnet"));
        return result;
    }

    private static BACnetResult ErrorPdu(byte[] reply)
    {
        var r = new Reader(reply, 3);
        uint errorClass = r.AppValue().Value is uint c ? c : throw new FormatException("Error class not enumerated");
        uint errorCode  = r.AppValue().Value is uint e ? e : throw new FormatException("Error code not enumerated");
        return new BACnetResult.Error(ErrorText(errorClass, errorCode));
    }

    /// <summary>The written text as a value of the data type; numbers before a unit ("21.5 °C") parse too.</summary>
    private static BACnetValue Parse(string text, BACnetDataType type)
    {
        var t   = type == BACnetDataType.CharacterString ? text : text.Trim().Split(' ')[0];
        var inv = CultureInfo.InvariantCulture;
        object? value = type switch
        {
            BACnetDataType.Null            => null,
            BACnetDataType.Boolean         => t == "1" || (t != "0" && bool.Parse(t)),
            BACnetDataType.UnsignedInteger or BACnetDataType.Enumerated => uint.Parse(t, inv),
            BACnetDataType.SignedInteger   => int.Parse(t, inv),
            BACnetDataType.Real            => float.Parse(t, NumberStyles.Float, inv),
            BACnetDataType.Double          => double.Parse(t, NumberStyles.Float, inv),
            _                              => t
        };
        return new BACnetValue(type, value);
    }

    /// <summary>Numbers in invariant culture with the object's Unit after a space ("21.5 °C").</summary>
    private static string Format(BACnetValue v, BACnetObject obj)
    {
        var inv = CultureInfo.InvariantCulture;
        string text = v.Value switch
        {
            null     => "null",
            float f  => f.ToString("G6", inv),
            double d => d.ToString("G6", inv),
            IFormattable x => x.ToString(null, inv),
            _        => v.Value.ToString() ?? ""
        };
        return v.Value is null or bool or string || string.IsNullOrEmpty(obj.Unit) ? text : $"{text} {obj.Unit}";
    }
}
