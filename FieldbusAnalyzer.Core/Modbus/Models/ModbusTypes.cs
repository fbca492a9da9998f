/*
 * Shared Modbus vocabulary: the function codes with their numeric values and the data types a
 * value can be read as, with their register widths. Helpers label codes, classify them as reads
 * and map a write to its read. A result type is either a success carrying raw and display values
 * or an error carrying a message.
 */
using System.Collections.Generic;

namespace FieldbusAnalyzer.Core.Modbus.Models;

public enum ModbusFunctionCode
{
    ReadCoils = 0x01,
    ReadDiscreteInputs = 0x02,
    ReadHoldingRegisters = 0x03,
    ReadInputRegisters = 0x04,
    WriteSingleCoil = 0x05,
    WriteSingleRegister = 0x06,
    ReadExceptionStatus = 0x07,
    Diagnostics = 0x08,
    GetCommEventCounter = 0x0B,
    GetCommEventLog = 0x0C,
    WriteMultipleCoils = 0x0F,
    WriteMultipleRegisters = 0x10,
    ReportServerId = 0x11,
    MaskWriteRegister = 0x16,
    ReadWriteMultipleRegisters = 0x17,
    ReadFifoQueue = 0x18,
    /// <summary>
    /// Holds 0x2B0E rather than a one-byte code, and its label shows FC43, the decimal of 0x2B, so
    /// a cast to byte would give 0x0E instead.
    /// </summary>
    ReadDeviceId = 0x2B_0E
}

public enum ModbusDataType { Bit, UInt16, Int16, UInt32, Int32, UInt64, Int64, Float32, Float64, String, Raw }

public static class ModbusDataTypeExtensions
{
    /// <summary>
    /// Number of 16-bit registers a value of this type takes up; Bit, the 16-bit types, String (two
    /// characters per register) and Raw take one.
    /// </summary>
    public static int RegisterCount(this ModbusDataType dt) => dt switch
    {
        ModbusDataType.Int32 or ModbusDataType.UInt32 or ModbusDataType.Float32 => 2,
        ModbusDataType.Int64 or ModbusDataType.UInt64 or ModbusDataType.Float64 => 4,
        _ => 1
    };
}

public static class ModbusFunctionCodeExtensions
{
    /// <summary>
    /// Labels give the code in decimal, so 0x0F reads as FC15 and 0x10 as FC16; a value not defined
    /// in the enum falls back to its number through ToString.
    /// </summary>
    public static string Label(this ModbusFunctionCode fc) => fc switch
    {
        ModbusFunctionCode.ReadCoils => "FC01 Read Coils",
        ModbusFunctionCode.ReadDiscreteInputs => "FC02 Read Discrete Inputs",
        ModbusFunctionCode.ReadHoldingRegisters => "FC03 Read Holding Registers",
        ModbusFunctionCode.ReadInputRegisters => "FC04 Read Input Registers",
        ModbusFunctionCode.WriteSingleCoil => "FC05 Write Single Coil",
        ModbusFunctionCode.WriteSingleRegister => "FC06 Write Single Register",
        ModbusFunctionCode.ReadExceptionStatus => "FC07 Read Exception Status",
        ModbusFunctionCode.Diagnostics => "FC08 Diagnostics",
        ModbusFunctionCode.GetCommEventCounter => "FC11 Get Comm Event Counter",
        ModbusFunctionCode.GetCommEventLog => "FC12 Get Comm Event Log",
        ModbusFunctionCode.WriteMultipleCoils => "FC15 Write Multiple Coils",
        ModbusFunctionCode.WriteMultipleRegisters => "FC16 Write Multiple Registers",
        ModbusFunctionCode.ReportServerId => "FC17 Report Server ID",
        ModbusFunctionCode.MaskWriteRegister => "FC22 Mask Write Register",
        ModbusFunctionCode.ReadWriteMultipleRegisters => "FC23 Read/Write Multiple Registers",
        ModbusFunctionCode.ReadFifoQueue => "FC24 Read FIFO Queue",
        ModbusFunctionCode.ReadDeviceId => "FC43 Read Device ID",
        _ => fc.ToString()
    };

    /// <summary>Read FC matching the write FC <paramref name="fc"/>, or null if there is none.</summary>
    public static ModbusFunctionCode? CorrespondingReadFc(this ModbusFunctionCode fc) => fc switch
    {
        ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteMultipleCoils
            => ModbusFunctionCode.ReadCoils,
        ModbusFunctionCode.WriteSingleRegister or ModbusFunctionCode.WriteMultipleRegisters
            or ModbusFunctionCode.MaskWriteRegister or ModbusFunctionCode.ReadWriteMultipleRegisters
            => ModbusFunctionCode.ReadHoldingRegisters,
        _ => null
    };

    /// <summary>
    /// Diagnostics, every write, MaskWriteRegister and ReadWriteMultipleRegisters count as not
    /// reads, even though CorrespondingReadFc maps the last one to holding registers.
    /// </summary>
    public static bool IsReadFunction(this ModbusFunctionCode fc) => fc switch
    {
        ModbusFunctionCode.ReadCoils or ModbusFunctionCode.ReadDiscreteInputs
        or ModbusFunctionCode.ReadHoldingRegisters or ModbusFunctionCode.ReadInputRegisters
        or ModbusFunctionCode.ReadExceptionStatus or ModbusFunctionCode.GetCommEventCounter
        or ModbusFunctionCode.GetCommEventLog or ModbusFunctionCode.ReportServerId
        or ModbusFunctionCode.ReadFifoQueue or ModbusFunctionCode.ReadDeviceId => true,
        _ => false
    };
}

/// <summary>
/// Result of one Modbus operation as one of the nested sealed cases below; callers tell them apart
/// by type, for example with a switch on Success or Error.
/// </summary>
public abstract class ModbusResult
{
    public sealed class Success : ModbusResult
    {
        /// <summary>
        /// Both lists are stored as passed, not copied, and nothing checks that RawValues and
        /// DisplayValues have the same length.
        /// </summary>
        public List<int> RawValues { get; }
        public List<string> DisplayValues { get; }

        public Success(List<int> raw, List<string> display)
        {
            RawValues = raw;
            DisplayValues = display;
        }
    }

    public sealed class Error : ModbusResult
    {
        public string Message { get; }

        public Error(string message)
        {
            Message = message;
        }
    }
}
