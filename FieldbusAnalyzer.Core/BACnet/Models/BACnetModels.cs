namespace FieldbusAnalyzer.Core.BACnet.Models;

/// <summary>Object types, numbered as ASHRAE 135 numbers them (BACnetObjectType).</summary>
public enum BACnetObjectType
{
    AnalogInput      = 0,
    AnalogOutput     = 1,
    AnalogValue      = 2,
    BinaryInput      = 3,
    BinaryOutput     = 4,
    BinaryValue      = 5,
    Device           = 8,
    MultiStateInput  = 13,
    MultiStateOutput = 14,
    MultiStateValue  = 19
}

/// <summary>Property identifiers, numbered as ASHRAE 135 numbers them (BACnetPropertyIdentifier).</summary>
public enum BACnetPropertyId
{
    Description  = 28,
    ObjectName   = 77,
    ObjectType   = 79,
    OutOfService = 81,
    PresentValue = 85,
    Units        = 117
}

/// <summary>Value types, numbered by their application tag, so a value is encoded with tag (int)type.</summary>
public enum BACnetDataType
{
    Null            = 0,
    Boolean         = 1,
    UnsignedInteger = 2,
    SignedInteger   = 3,
    Real            = 4,
    Double          = 5,
    CharacterString = 7,
    Enumerated      = 9
}

/// <summary>
/// A value with its application tag. Value is null, bool, uint (Unsigned, Enumerated), int, float,
/// double or string.
/// </summary>
public record BACnetValue(BACnetDataType Type, object? Value);

public record BACnetDevice
{
    public string Id             { get; init; } = Guid.NewGuid().ToString();
    public string Name           { get; set; }  = "";
    public string IpAddress      { get; set; }  = "127.0.0.1";
    public int    Port           { get; set; }  = BACnetCodec.DefaultPort;
    public uint   DeviceInstance { get; set; }
    public List<BACnetObject> Objects { get; set; } = new();
}

public record BACnetObject
{
    public string Id     { get; init; } = Guid.NewGuid().ToString();
    public string Name   { get; set; }  = "";
    public BACnetObjectType ObjectType { get; set; } = BACnetObjectType.AnalogValue;
    public uint   ObjectInstance { get; set; }
    public BACnetPropertyId PropertyId { get; set; } = BACnetPropertyId.PresentValue;
    public BACnetDataType   DataType   { get; set; } = BACnetDataType.Real;
    public string Unit   { get; set; }  = "";
    public double? ThresholdWarn  { get; set; }
    public double? ThresholdAlarm { get; set; }
    public bool   AlarmOnChange   { get; set; }
}

/// <summary>A device that answered Who-Is with I-Am, at the address the I-Am came from.</summary>
public record DiscoveredBACnetDevice
{
    public uint   DeviceInstance { get; init; }
    public string IpAddress      { get; init; } = "";
    public int    Port           { get; init; }
}

/// <summary>Either Success, with the raw value and its display text, or Error, with a message.</summary>
public abstract class BACnetResult
{
    public sealed class Success : BACnetResult
    {
        public object? Value   { get; }
        public string  Display { get; }
        public Success(object? value, string display) { Value = value; Display = display; }
    }

    public sealed class Error : BACnetResult
    {
        public string Message { get; }
        public Error(string message) => Message = message;
    }
}
