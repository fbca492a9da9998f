/*
 * Describes OPC UA servers to connect to and the nodes to read on each, with per-node data type,
 * scaling, unit and alarm settings, plus the Success-or-Error result of a node read or write.
 */
namespace FieldbusAnalyzer.Core.OpcUa.Models;

/// <summary>Value types that OpcUaClient.CoerceValue turns written text into.</summary>
public enum OpcUaDataType { Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String }

/// <summary>
/// Each new instance gets a fresh GUID Id. Record equality compares Nodes by list reference, so two
/// devices with equal but separate node lists are not equal.
/// </summary>
public record OpcUaDevice
{
    public string Id          { get; init; } = Guid.NewGuid().ToString();
    public string Name        { get; set; }  = "";
    public string ServerUrl   { get; set; }  = "opc.tcp://localhost:4840";
    public bool   UseSecurity { get; set; }
    public string Username    { get; set; }  = "";
    public string Password    { get; set; }  = "";
    public List<OpcUaNode> Nodes { get; set; } = new();
}

public record OpcUaNode
{
    public string Id       { get; init; } = Guid.NewGuid().ToString();
    public string Name     { get; set; }  = "";
    public string NodeId   { get; set; }  = "ns=2;s=Float_0";
    public OpcUaDataType DataType { get; set; } = OpcUaDataType.Double;
    public double Scale    { get; set; } = 1.0;
    public double Offset   { get; set; } = 0.0;
    public string Unit     { get; set; } = "";
    public double? ThresholdWarn  { get; set; }
    public double? ThresholdAlarm { get; set; }
    public bool   AlarmOnChange   { get; set; }
}

/// <summary>Either Success, with the raw value and its display text, or Error, with a message.</summary>
public abstract class OpcUaResult
{
    /// <summary>
    /// Value is nullable and Display is stored as given; both are set once in the constructor and
    /// cannot be changed afterwards.
    /// </summary>
    public sealed class Success : OpcUaResult
    {
        public object? Value   { get; }
        public string  Display { get; }
        public Success(object? value, string display) { Value = value; Display = display; }
    }

    public sealed class Error : OpcUaResult
    {
        public string Message { get; }
        public Error(string message) => Message = message;
    }
}
