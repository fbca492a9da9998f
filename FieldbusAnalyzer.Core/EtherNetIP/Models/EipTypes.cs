namespace FieldbusAnalyzer.Core.EtherNetIP.Models;

/// <summary>CIP service codes, numbered as the CIP specification gives them.</summary>
public enum EipServiceCode
{
    GetAttributeAll    = 0x01,
    SetAttributeSingle = 0x10,
    GetAttributeSingle = 0x0E,
    ReadTag            = 0x4C,
    WriteTag           = 0x4D,
}

/// <summary>Value types of a tag; Text is a string or a whole reply shown as text.</summary>
public enum EipDataType { Bool, Sint, Int, Dint, Lint, Usint, Uint, Udint, Real, Lreal, Text }
