/*
 * Simulates a BACnet/IP device on a UDP socket, turning each received datagram into at most one
 * reply. Handle strips the headers with BACnetCodec.Apdu, answers Who-Is itself, and routes
 * confirmed ReadProperty and WriteProperty requests to Read and Write. Those parse parameters with
 * BACnetCodec.Reader and resolve objects through Lookup. Present values live in a dictionary
 * seeded by the constructor, and every access to it takes _lock. Start must be called before
 * anything is answered; Stop cancels the loop and disposes the socket, after which Start can run
 * again with a new socket.
 */
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.BACnet.Models;
using static FieldbusAnalyzer.Core.BACnet.BACnetCodec;

namespace FieldbusAnalyzer.Core.BACnet;

/// <summary>
/// BACnet/IP device on UDP: answers Who-Is with I-Am (unicast to the asker), and ReadProperty /
/// WriteProperty of Object_Name and Present_Value for its Device object and instances 0-4 of the
/// object types the demo uses, named like "AnalogValue_0".
/// </summary>
public class BACnetSlave : IDisposable
{
    /// <summary>
    /// Only these types, with instances 0 to 4, exist besides the own Device object; anything else
    /// is answered with unknown-object.
    /// </summary>
    internal static readonly BACnetObjectType[] ObjectTypes =
    [
        BACnetObjectType.AnalogInput, BACnetObjectType.AnalogOutput, BACnetObjectType.AnalogValue,
        BACnetObjectType.BinaryInput, BACnetObjectType.BinaryValue, BACnetObjectType.MultiStateValue
    ];

    /// <summary>
    /// This is announced as the vendor identifier in I-Am.
    /// </summary>
    private const uint VendorId = 0;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by object type and instance. The Device object is not stored here, so it has no
    /// Present_Value.
    /// </summary>
    private readonly Dictionary<(BACnetObjectType Type, uint Instance), BACnetValue> _presentValues = new();
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// This makes a repeated Start or Stop a no-op.
    /// </summary>
    private bool _running;

    public int  Port           { get; }
    public uint DeviceInstance { get; }
    /// <summary>
    /// Returned as the Object_Name of the own Device object.
    /// </summary>
    private string DeviceName  => $"FieldbusAnalyzer Slave {DeviceInstance}";

    /// <summary>
    /// Both events are raised from the receive loop, which continues on thread-pool threads after
    /// ConfigureAwait(false), not on the thread that called Start.
    /// </summary>
    public event Action<string>?              OnLog;
    /// <summary>
    /// Receives the name in "Type_instance" form and the value as written, so a Boolean arrives as
    /// bool even though it is stored as Enumerated.
    /// </summary>
    public event Action<string, BACnetValue>? OnObjectWrite;

    /// <summary>
    /// Seeds 6 types times 5 instances, giving 30 present values.
    /// </summary>
    public BACnetSlave(int port, uint deviceInstance)
    {
        Port = port;
        DeviceInstance = deviceInstance;
        // Present_Value starts as the standard types it: Real, Enumerated (inactive), Unsigned 1 (first state).
        foreach (var type in ObjectTypes)
            for (uint i = 0; i < 5; i++)
                _presentValues[(type, i)] = type switch
                {
                    BACnetObjectType.BinaryInput or BACnetObjectType.BinaryValue => new(BACnetDataType.Enumerated, 0u),
                    BACnetObjectType.MultiStateValue => new(BACnetDataType.UnsignedInteger, 1u),
                    _ => new(BACnetDataType.Real, 0f)
                };
    }

    public void Start()
    {
        if (_running) return;
        // Bound to every address, so broadcasts (Who-Is) arrive as well as unicasts.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port)) { EnableBroadcast = true };
        _cts = new CancellationTokenSource();
        _running = true;
        Log($"Slave started on UDP port {Port}, device {DeviceInstance}");
        // The loop is started without being awaited. It gets this run's socket and token as
        // arguments, so a later Start with a new socket does not mix into the old loop.
        _ = ReceiveLoopAsync(_udp, _cts.Token);
    }

    public void Stop()
    {
        if (!_running) return;
        // Cancelling first and then disposing ends the pending receive with
        // OperationCanceledException or ObjectDisposedException, both swallowed; the loop then
        // sees the cancelled token and exits.
        _cts?.Cancel();
        _udp?.Dispose();
        _running = false;
        Log("Slave stopped");
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Prefixes the message with the local time of day.
    /// </summary>
    private void Log(string msg) => OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var rx = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                // The reply goes to the sender's endpoint, so a broadcast Who-Is still gets a
                // unicast I-Am.
                var reply = Handle(rx.Buffer, rx.RemoteEndPoint);
                if (reply != null) await udp.SendAsync(reply, rx.RemoteEndPoint, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            // Windows reports an earlier datagram's ICMP "port unreachable" on the next receive.
            catch (SocketException) { }
        }
    }

    /// <summary>The reply frame to a request, or null when none is due.</summary>
    private byte[]? Handle(byte[] frame, IPEndPoint from)
    {
        var apdu = Apdu(frame);
        // Apdu already drops non-BACnet/IP frames and network layer messages. This line also
        // ignores APDUs too short to hold a PDU type and a service choice.
        if (apdu is not { Length: >= 2 }) return null;
        // 0x10 is an unconfirmed request, whose second octet is the service choice.
        if (apdu[0] == 0x10 && apdu[1] == WhoIs) return WhoIsReply(apdu, from);
        // A confirmed request has PDU type 0 in the high nibble and a 4-octet header: flags,
        // max-segments/max-APDU, invoke ID and service choice.
        if (apdu[0] >> 4 != 0 || apdu.Length < 4) return null;   // only confirmed requests get replies

        // The invoke ID is echoed in every reply, including rejects and aborts, so the requester
        // can match the answer.
        byte invokeId = apdu[2], service = apdu[3];
        List<byte> reply;
        try
        {
            // 0x08 in the first octet flags a segmented request.
            if ((apdu[0] & 0x08) != 0) reply = [0x71, invokeId, 4];   // Abort: segmentation-not-supported
            else reply = service switch
            {
                ReadProperty  => Read(apdu, invokeId, from),
                WriteProperty => Write(apdu, invokeId, from),
                _             => [0x60, invokeId, 9]                   // Reject: unrecognized-service
            };
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException)
        {
            Log($"Malformed request from {from}: {ex.Message}");
            // Parse errors from Reader are answered with a Reject rather than being dropped, so
            // the requester does not wait for a timeout.
            reply = [0x60, invokeId, 4];                               // Reject: invalid-tag
        }
        // Every reply is Original-Unicast without the expecting-reply bit.
        return Frame(OriginalUnicast, false, reply);
    }

    private byte[]? WhoIsReply(byte[] apdu, IPEndPoint from)
    {
        // A bare Who-Is (2 octets) is answered unconditionally. A range needs both limits as
        // context tags 0 and 1 and is inclusive: with limits 100 and 200, instance 150 answers and
        // 201 does not. A malformed range gets no answer.
        if (apdu.Length > 2)
        {
            var r = new Reader(apdu, 2);
            try
            {
                uint low = r.Context(0), high = r.Context(1);
                if (DeviceInstance < low || DeviceInstance > high) return null;
            }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException) { return null; }
        }
        Log($"Who-Is from {from} → I-Am {DeviceInstance}");
        // The I-Am parameters are application-tagged in a fixed order: object identifier (tag 12),
        // max APDU as Unsigned (tag 2), segmentation as Enumerated (tag 9), and vendor ID as
        // Unsigned.
        var iam = new List<byte> { 0x10, IAm };
        Data(iam, 12, false, ObjectIdBytes(BACnetObjectType.Device, DeviceInstance));
        Data(iam, 2, false, Minimal(1476, false));                    // max APDU length accepted
        Data(iam, 9, false, [3]);                                     // segmentation: no-segmentation
        Data(iam, 2, false, Minimal(VendorId, false));
        return Frame(OriginalUnicast, false, iam);
    }

    private List<byte> Read(byte[] apdu, byte invokeId, IPEndPoint from)
    {
        // Parameters start after the 4-octet header: context 0 holds the object identifier and
        // context 1 the property. The top 10 bits of the identifier give the type and the low 22
        // bits the instance.
        var r = new Reader(apdu, 4);
        uint id = r.Context(0), prop = r.Context(1);
        var (type, instance) = ((BACnetObjectType)(id >> 22), id & 0x3FFFFF);
        // Anything after the property is taken as an array index. Since no property here is an
        // array, this answers property-is-not-an-array without a lookup, even for unknown objects.
        bool indexed = !r.AtEnd;
        var (value, errorClass, errorCode) = indexed ? (null, 2u, 50u)   // property-is-not-an-array
                                                     : Lookup(type, instance, prop);
        Log($"ReadProperty {type}:{instance} {(BACnetPropertyId)prop} from {from} → {Outcome(value, errorClass, errorCode)}");
        // The Error PDU is 0x50, the invoke ID and the service choice, followed by class and code.
        if (value is null) return [0x50, invokeId, ReadProperty, .. ErrorParams(errorClass, errorCode)];

        // The Complex-ACK (0x30) repeats the object identifier and property, then wraps the value
        // in opening and closing tag 3.
        var ack = new List<byte> { 0x30, invokeId, ReadProperty };
        ContextObjectId(ack, 0, type, instance);
        Data(ack, 1, true, Minimal(prop, false));
        Opening(ack, 3);
        AppValue(ack, value);
        Closing(ack, 3);
        return ack;
    }

    private List<byte> Write(byte[] apdu, byte invokeId, IPEndPoint from)
    {
        var r = new Reader(apdu, 4);
        uint id = r.Context(0), prop = r.Context(1);
        var (type, instance) = ((BACnetObjectType)(id >> 22), id & 0x3FFFFF);
        // The index is read only when the next tag is context 2 with a real length; its value is
        // discarded.
        bool indexed = r.Peek() is (2, true, >= 0);
        if (indexed) r.Context(2);
        // Exactly one application value is read between the tag 3 brackets. A missing bracket or a
        // second value throws FormatException, which ends as a Reject.
        r.Expect(3, -1);
        var written = r.AppValue();
        r.Expect(3, -2);   // a priority (context 4) may follow; there is no priority array here

        // Errors are chosen in this order: unknown object or property from Lookup, then an array
        // index, then write-access-denied for the Device or any property other than Present_Value
        // (so Object_Name too), then the type check. For example, Enumerated 2 to a BinaryValue
        // gives value-out-of-range, while Unsigned 2 to it gives invalid-data-type because only
        // Enumerated or Boolean are accepted there.
        var (current, errorClass, errorCode) = Lookup(type, instance, prop);
        if (current != null)
            (errorClass, errorCode) = indexed ? (2u, 50u)
                : type == BACnetObjectType.Device || prop != (uint)BACnetPropertyId.PresentValue ? (2u, 40u) // write-access-denied
                : Check(type, written);
        string name = $"{type}_{instance}";
        Log($"WriteProperty {type}:{instance} {(BACnetPropertyId)prop} = {written.Value} from {from} → {Outcome(errorCode == 0 ? written : null, errorClass, errorCode)}");
        // Every error above carries a nonzero code, and success leaves the code at 0 from Lookup
        // or Check.
        if (errorCode != 0) return [0x50, invokeId, WriteProperty, .. ErrorParams(errorClass, errorCode)];

        // Binary objects keep Enumerated; a Boolean written to them is stored as inactive/active.
        var stored = written.Value is bool b ? new BACnetValue(BACnetDataType.Enumerated, b ? 1u : 0u) : written;
        // Later reads return the stored form; for example, writing Boolean true to BinaryValue_2
        // makes a read return Enumerated 1.
        lock (_lock) _presentValues[(type, instance)] = stored;
        // Raised after the lock is released, so handlers do not run while holding _lock.
        OnObjectWrite?.Invoke(name, written);
        // The Simple-ACK is 0x20, the invoke ID and the service choice.
        return [0x20, invokeId, WriteProperty];
    }

    /// <summary>The property's value, or null with the standard's error class and code.</summary>
    private (BACnetValue? Value, uint ErrorClass, uint ErrorCode) Lookup(BACnetObjectType type, uint instance, uint prop)
    {
        // A Device object only exists at this slave's own instance; any other Device instance
        // falls through to unknown-object.
        bool isDevice = type == BACnetObjectType.Device && instance == DeviceInstance;
        BACnetValue? pv = null;
        lock (_lock)
            if (!isDevice && !_presentValues.TryGetValue((type, instance), out pv))
                return (null, 1, 31);                                                  // object, unknown-object
        // Only Object_Name and Present_Value exist. The Device has no present value, so reading
        // its Present_Value gives unknown-property.
        return (BACnetPropertyId)prop switch
        {
            BACnetPropertyId.ObjectName => (new(BACnetDataType.CharacterString, isDevice ? DeviceName : $"{type}_{instance}"), 0, 0),
            BACnetPropertyId.PresentValue when pv != null => (pv, 0, 0),
            _ => (null, 2, 32)                                                          // property, unknown-property
        };
    }

    /// <summary>Whether the value has the Present_Value type of the object (class property, or 0 when it does).</summary>
    private static (uint, uint) Check(BACnetObjectType type, BACnetValue v) => (type, v.Value) switch
    {
        (BACnetObjectType.AnalogInput or BACnetObjectType.AnalogOutput or BACnetObjectType.AnalogValue, float) => (0, 0),
        (BACnetObjectType.BinaryInput or BACnetObjectType.BinaryValue, bool) => (0, 0),
        (BACnetObjectType.BinaryInput or BACnetObjectType.BinaryValue, uint u) when v.Type == BACnetDataType.Enumerated
            => u <= 1 ? (0u, 0u) : (2u, 37u),                                              // value-out-of-range
        (BACnetObjectType.MultiStateValue, uint u) when v.Type == BACnetDataType.UnsignedInteger
            => u >= 1 ? (0u, 0u) : (2u, 37u),
        _ => (2, 9)                                                                     // invalid-data-type
    };

    /// <summary>
    /// Class and code are written as two Enumerated application values, in that order.
    /// </summary>
    private static List<byte> ErrorParams(uint errorClass, uint errorCode)
    {
        var b = new List<byte>();
        Data(b, 9, false, Minimal(errorClass, false));
        Data(b, 9, false, Minimal(errorCode, false));
        return b;
    }

    /// <summary>
    /// For log lines, this is the value on success, or otherwise the named error class and code.
    /// </summary>
    private static string Outcome(BACnetValue? value, uint errorClass, uint errorCode) =>
        value != null ? $"{value.Value}" : ErrorText(errorClass, errorCode);
}
