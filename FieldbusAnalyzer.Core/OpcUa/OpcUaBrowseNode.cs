/*
 * Holds one entry from an OPC UA browse result, with its node class kept both as text and as an
 * object flag.
 */
namespace FieldbusAnalyzer.Core.OpcUa;

public class OpcUaBrowseNode
{
    public string NodeId      { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string NodeClass   { get; set; } = "";
    public bool   IsObject    { get; set; }
}
