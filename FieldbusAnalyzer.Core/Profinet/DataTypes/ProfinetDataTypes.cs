namespace FieldbusAnalyzer.Core.Profinet.DataTypes
{
    /// <summary>A slot (Direct) or station address (Gateway) that accepted an S7 connection.</summary>
    public record LiveListEntry(int Address, string Info);

    /// <summary>A host that accepted a connection on the S7 port.</summary>
    public record DiscoveredDevice(string Ip, string Hostname, string Info);
}
