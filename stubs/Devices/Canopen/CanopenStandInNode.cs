// Stands in for a CANopen device (CiA 301) on a CAN bus that is not here: an object dictionary
// served by SDO expedited upload/download with abort codes, the NMT state machine and node guarding.
using System.Buffers.Binary;

namespace FieldbusAnalyzer.Devices.Canopen;

internal sealed class CanopenStandInNode
{
    private sealed class Entry(int size, bool writable, uint value)
    {
        public readonly int Size = size;
        public readonly bool Writable = writable;
        public readonly uint Default = value;
        public uint Value = value;
    }

    private readonly Dictionary<(ushort Index, byte Sub), Entry> _od = new();
    private bool _toggle;

    public byte Id { get; }
    public byte State { get; private set; } = 127;   // pre-operational after boot-up

    public CanopenStandInNode(byte id, uint deviceType, uint productCode)
    {
        Id = id;
        Add(0x1000, 0, 4, false, deviceType);   // device type
        Add(0x1001, 0, 1, false, 0);            // error register
        Add(0x100C, 0, 2, true, 0);             // guard time
        Add(0x100D, 0, 1, true, 0);             // life time factor
        Add(0x1017, 0, 2, true, 1000);          // producer heartbeat time, ms
        Add(0x1018, 0, 1, false, 4);            // identity: count, vendor, product, revision, serial
        Add(0x1018, 1, 4, false, 0x000000AB);
        Add(0x1018, 2, 4, false, productCode);
        Add(0x1018, 3, 4, false, 0x00010002);
        Add(0x1018, 4, 4, false, 1000u + id);
        Add(0x2000, 0, 4, true, BitConverter.SingleToUInt32Bits(21.5f));   // setpoint, REAL32
        Add(0x6000, 0, 1, false, 1);            // digital inputs, 8 bits
        Add(0x6000, 1, 1, false, 0x5A);
        Add(0x6200, 0, 1, false, 1);            // digital outputs, 8 bits
        Add(0x6200, 1, 1, true, 0);
    }

    private void Add(ushort index, byte sub, int size, bool writable, uint value) =>
        _od[(index, sub)] = new Entry(size, writable, value);

    /// <summary>The frames this node puts on the bus in answer to one frame (11-bit identifiers).</summary>
    public IEnumerable<(uint CanId, byte[] Data)> Handle(uint canId, bool rtr, byte[] data)
    {
        if (canId == 0 && !rtr && data.Length >= 2 && (data[1] == 0 || data[1] == Id))
        {
            switch (data[0])
            {
                case 0x01: State = 5; break;
                case 0x02: State = 4; break;
                case 0x80: State = 127; break;
                case 0x81 or 0x82:
                    foreach (var (key, e) in _od)
                        if (data[0] == 0x81 || key.Index < 0x2000) e.Value = e.Default;
                    _toggle = false;
                    State = 127;
                    yield return (0x700u + Id, [0]);   // boot-up
                    break;
            }
        }
        else if (canId == 0x700u + Id && rtr)
        {
            yield return (canId, [(byte)((_toggle ? 0x80 : 0) | State)]);
            _toggle = !_toggle;
        }
        else if (canId == 0x600u + Id && !rtr && data.Length == 8 && State != 4)   // no SDO when stopped
        {
            var answer = Sdo(data);
            if (answer != null) yield return (0x580u + Id, answer);
        }
    }

    private byte[]? Sdo(byte[] req)
    {
        ushort index = BinaryPrimitives.ReadUInt16LittleEndian(req.AsSpan(1));
        byte sub = req[3];
        var rsp = new byte[8];
        req.AsSpan(1, 3).CopyTo(rsp.AsSpan(1));
        int ccs = req[0] >> 5;
        if (ccs == 4) return null;   // abort from the client
        uint abort = 0;
        if (ccs != 1 && ccs != 2) abort = 0x05040001;
        else if (!_od.TryGetValue((index, sub), out var e))
            abort = _od.Keys.Any(k => k.Index == index) ? 0x06090011u : 0x06020000u;
        else if (ccs == 2)
        {
            rsp[0] = (byte)(0x43 | ((4 - e.Size) << 2));   // expedited upload, size indicated
            BinaryPrimitives.WriteUInt32LittleEndian(rsp.AsSpan(4), e.Value);
            return rsp;
        }
        else if (!e.Writable) abort = 0x06010002;
        else
        {
            bool expedited = (req[0] & 0x02) != 0, sized = (req[0] & 0x01) != 0;
            int size = !expedited ? (sized ? (int)BinaryPrimitives.ReadUInt32LittleEndian(req.AsSpan(4)) : 0)
                     : sized ? 4 - ((req[0] >> 2) & 3) : e.Size;
            if (size != e.Size) abort = size > e.Size ? 0x06070012u : 0x06070013u;
            else
            {
                uint mask = e.Size == 4 ? uint.MaxValue : (1u << (8 * e.Size)) - 1;
                e.Value = BinaryPrimitives.ReadUInt32LittleEndian(req.AsSpan(4)) & mask;
                rsp[0] = 0x60;
                return rsp;
            }
        }
        rsp[0] = 0x80;
        BinaryPrimitives.WriteUInt32LittleEndian(rsp.AsSpan(4), abort);
        return rsp;
    }
}
