namespace FieldbusAnalyzer.Core.CANopen.Models;

/// <summary>CiA 301 basic data types up to 32 bits (values are the standard's data type indices), so expedited SDO carries them.</summary>
public enum CanopenDataType
{
    Boolean = 0x01, Integer8 = 0x02, Integer16 = 0x03, Integer32 = 0x04,
    Unsigned8 = 0x05, Unsigned16 = 0x06, Unsigned32 = 0x07, Real32 = 0x08
}

/// <summary>CiA 301 object access.</summary>
public enum CanopenAccessType { ReadOnly, ReadWrite, WriteOnly, Const }

/// <summary>Transport that carries the gateway's 13-byte CAN frames.</summary>
public enum CanopenConnectionType { TCP, UDP }

/// <summary>NMT states as a node reports them in its node guarding (and heartbeat) answer.</summary>
public enum CanopenNmtState { BootUp = 0, Stopped = 4, Operational = 5, PreOperational = 127 }

/// <summary>A node reached through a CAN-to-Ethernet gateway at Ip:Port.</summary>
public record CanopenNode
{
    public string Id     { get; init; } = Guid.NewGuid().ToString();
    public string Name   { get; set; }  = "";
    public byte   NodeId { get; set; }  = 1;
    public string Ip     { get; set; }  = "192.168.1.1";
    public int    Port   { get; set; }  = 3000;
    public CanopenConnectionType ConnectionType { get; set; } = CanopenConnectionType.TCP;
    public List<CanopenObject> Objects { get; set; } = new();
}

/// <summary>One object-dictionary entry (Index:SubIndex) of a node.</summary>
public record CanopenObject
{
    public string Id       { get; init; } = Guid.NewGuid().ToString();
    public string Name     { get; set; }  = "";
    public ushort Index    { get; set; }  = 0x1000;
    public byte   SubIndex { get; set; }
    public CanopenDataType   DataType   { get; set; } = CanopenDataType.Unsigned32;
    public CanopenAccessType AccessType { get; set; } = CanopenAccessType.ReadOnly;
    public string Unit     { get; set; }  = "";
    public double? ThresholdWarn  { get; set; }
    public double? ThresholdAlarm { get; set; }
    public bool   AlarmOnChange   { get; set; }

    public string AddressLabel => $"0x{Index:X4}:{SubIndex:X2}";
}

/// <summary>A node that answered node guarding during a scan.</summary>
public record DiscoveredCanopenNode(byte NodeId, CanopenNmtState NmtState);

/// <summary>Either Success, with the raw value and its display text, or Error, with a message.</summary>
public abstract class CanopenResult
{
    public sealed class Success : CanopenResult
    {
        public object? Value   { get; }
        public string  Display { get; }
        public Success(object? value, string display) { Value = value; Display = display; }
    }

    public sealed class Error : CanopenResult
    {
        public string Message { get; }
        public Error(string message) => Message = message;
    }
}
