namespace FieldbusAnalyzer.Core.Modbus.Models;

/// <summary>
/// Order of the bytes of a multi-register value, named by the bytes A (most significant) to D as
/// they appear on the wire. 16-bit values and strings follow only the byte swap within a register.
/// </summary>
public enum ModbusEndian
{
    /// <summary>ABCD: high word first, high byte first.</summary>
    BigEndian,
    /// <summary>BADC: high word first, bytes swapped within each register.</summary>
    BigEndianByteSwap,
    /// <summary>CDAB: low word first, high byte first.</summary>
    LittleEndianByteSwap,
    /// <summary>DCBA: low word first, low byte first.</summary>
    LittleEndian
}

/// <summary>How a row shows its value: plain text, a lamp, a round gauge or a bar.</summary>
public enum WidgetType { Text, Led, Gauge, Bar }

/// <summary>One Modbus/TCP device and the values read from it.</summary>
public class ModbusStructure
{
    public string Id     { get; init; } = Guid.NewGuid().ToString();
    public string Name   { get; set; }  = "";
    public string Ip     { get; set; }  = "127.0.0.1";
    public int    Port   { get; set; }  = 502;
    public int    UnitId { get; set; }  = 1;
    public List<ModbusDetail> Details { get; set; } = new();
}

/// <summary>
/// One value: ArraySize elements of DataType from RegisterAddress on, each
/// <c>DataType.RegisterCount()</c> registers (or one bit for the coil and discrete input codes).
/// </summary>
public record ModbusDetail
{
    public string Id     { get; init; } = Guid.NewGuid().ToString();
    public string Name   { get; set; }  = "";
    public ModbusFunctionCode FunctionCode { get; set; } = ModbusFunctionCode.ReadHoldingRegisters;
    public int    RegisterAddress { get; set; }
    public ModbusDataType DataType { get; set; } = ModbusDataType.UInt16;
    public int    ArraySize { get; set; } = 1;
    public ModbusEndian ByteOrder { get; set; } = ModbusEndian.BigEndian;
    public double Scale    { get; set; } = 1.0;
    public double Offset   { get; set; } = 0.0;
    public string Unit     { get; set; } = "";
    public WidgetType WidgetType { get; set; } = WidgetType.Text;
    public double GaugeMin { get; set; } = 0;
    public double GaugeMax { get; set; } = 100;
    public double? ThresholdWarn  { get; set; }
    public double? ThresholdAlarm { get; set; }
    public bool   AlarmOnChange   { get; set; }
}
