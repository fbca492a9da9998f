// Stand-in for the OPC UA .NET SDK (Opc.Ua), which no registry here serves: the built-in types,
// well-known ids and configuration classes that OpcUaClient and OpcUaSlave use, nothing more.
using System.Globalization;

namespace Opc.Ua;

// Numeric ("ns=0;i=2256") or string ("ns=2;s=Name") node id; ToString leaves out ns=0.
public sealed class NodeId
{
    public ushort NamespaceIndex { get; }
    public object Identifier { get; }

    public NodeId(uint value, ushort namespaceIndex = 0) { Identifier = value; NamespaceIndex = namespaceIndex; }
    public NodeId(string value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }

    /// <summary>
    /// Only numeric (i=) and string (s=) identifiers are parsed, and any other form throws
    /// FormatException, unlike the SDK, which also parses Guid (g=) and opaque (b=) identifiers.
    /// </summary>
    public static NodeId Parse(string text)
    {
        ushort ns = 0;
        var rest = text;
        if (text.StartsWith("ns="))
        {
            int semi = text.IndexOf(';');
            if (semi < 0) throw new FormatException($"Invalid NodeId '{text}'");
            ns = ushort.Parse(text[3..semi], CultureInfo.InvariantCulture);
            rest = text[(semi + 1)..];
        }
        if (rest.StartsWith("i=")) return new NodeId(uint.Parse(rest[2..], CultureInfo.InvariantCulture), ns);
        if (rest.StartsWith("s=")) return new NodeId(rest[2..], ns);
        throw new FormatException($"Invalid NodeId '{text}'");
    }

    public override string ToString() =>
        (NamespaceIndex == 0 ? "" : $"ns={NamespaceIndex};") + (Identifier is uint ? "i=" : "s=") + Identifier;
    public override bool Equals(object? obj) =>
        obj is NodeId o && NamespaceIndex == o.NamespaceIndex && Identifier.Equals(o.Identifier);
    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, Identifier);
}

// The stand-in resolves local ids only.
public sealed class ExpandedNodeId
{
    /// <summary>
    /// namespaceUri is dropped, unlike the SDK, which keeps it.
    /// </summary>
    public ExpandedNodeId(NodeId nodeId, string? namespaceUri) => Local = nodeId;
    internal NodeId Local { get; }
    public override string ToString() => Local.ToString();
}

public sealed class QualifiedName
{
    /// <summary>
    /// namespaceIndex is dropped, unlike the SDK, where a qualified name keeps its namespace index.
    /// </summary>
    public QualifiedName(string name, ushort namespaceIndex = 0) => Name = name;
    public string Name { get; }
}
public sealed class LocalizedText(string text) { public string Text { get; } = text; }

public readonly struct StatusCode(uint code)
{
    public uint Code { get; } = code;
    public static implicit operator StatusCode(uint code) => new(code);
    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;
    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
    public override string ToString()  // the name in StatusCodes, else the hex code
    {
        uint code = Code;
        return typeof(StatusCodes).GetFields().FirstOrDefault(f => (uint)f.GetValue(null)! == code)?.Name ?? $"0x{code:X8}";
    }
}

// The codes (OPC UA Part 6) that the stand-in returns.
public static class StatusCodes
{
    public const uint Good                  = 0;
    public const uint BadNodeIdUnknown      = 0x80340000;
    public const uint BadAttributeIdInvalid = 0x80350000;
    public const uint BadNotWritable        = 0x803B0000;
}

public class ServiceResult(StatusCode code)
{
    public StatusCode StatusCode { get; } = code;
    public static ServiceResult Good { get; } = new(StatusCodes.Good);
}

public readonly struct Variant(object? value) { public object? Value { get; } = value; }

/// <summary>
/// Carries no source or server timestamp, unlike the SDK's DataValue.
/// </summary>
public class DataValue
{
    public DataValue() { }
    public DataValue(Variant value) => Value = value.Value;
    public object? Value { get; set; }
    public StatusCode StatusCode { get; set; }
}

// Array ranges are not supported: handlers get the default (whole value).
public struct NumericRange;

public static class ObjectIds { public static readonly NodeId ObjectsFolder = new(85u); }

public static class ReferenceTypeIds
{
    public static readonly NodeId HierarchicalReferences = new(33u), Organizes = new(35u);
}

public static class DataTypeIds
{
    public static readonly NodeId Boolean = new(1u), Int16 = new(4u), Int32 = new(6u), Float = new(10u),
                                  Double = new(11u), String = new(12u);
}

public static class Attributes { public const uint Value = 13; }
public static class AccessLevels { public const byte CurrentRead = 1, CurrentWrite = 2, CurrentReadOrWrite = 3; }
public static class ValueRanks { public const int Scalar = -1; }

/// <summary>
/// Object and Variable have the SDK's values; Method, ObjectType and the other node classes are
/// absent.
/// </summary>
public enum NodeClass { Object = 1, Variable = 2 }
public enum TimestampsToReturn { Both }
public enum BrowseDirection { Forward }
public enum ApplicationType { Server, Client }
public enum MessageSecurityMode { None }
public enum UserTokenType { Anonymous }

public sealed class RequestHeader;
public sealed class ViewDescription;
public sealed class DiagnosticInfo;
public sealed class DiagnosticInfoCollection : List<DiagnosticInfo>;

public sealed class ReadValueId { public NodeId NodeId { get; set; } = null!; public uint AttributeId { get; set; } }
public sealed class ReadValueIdCollection(IEnumerable<ReadValueId> items) : List<ReadValueId>(items);
public sealed class DataValueCollection : List<DataValue>;

public sealed class WriteValue
{
    public NodeId NodeId { get; set; } = null!;
    public uint AttributeId { get; set; }
    public DataValue Value { get; set; } = null!;
}
public sealed class WriteValueCollection : List<WriteValue>;
public sealed class StatusCodeCollection : List<StatusCode>;

public sealed class ReferenceDescription
{
    public ExpandedNodeId NodeId { get; set; } = null!;
    public LocalizedText DisplayName { get; set; } = null!;
    public NodeClass NodeClass { get; set; }
}
public sealed class ReferenceDescriptionCollection : List<ReferenceDescription>;

// Configuration. Certificates and security settings are taken, not applied: the stand-in's
// transport has no security.

public sealed class ApplicationConfiguration
{
    public string ApplicationName { get; set; } = "";
    public ApplicationType ApplicationType { get; set; }
    public string ApplicationUri { get; set; } = "";
    public SecurityConfiguration SecurityConfiguration { get; set; } = new();
    public TransportQuotas TransportQuotas { get; set; } = new();
    public ServerConfiguration? ServerConfiguration { get; set; }
    public ClientConfiguration? ClientConfiguration { get; set; }

    /// <summary>
    /// Checks only the application name and a server's base addresses, unlike the SDK, which also
    /// checks the application certificate and the security settings.
    /// </summary>
    public Task Validate(ApplicationType applicationType)
    {
        if (string.IsNullOrEmpty(ApplicationName))
            throw new InvalidOperationException("ApplicationName must be set.");
        if (applicationType == ApplicationType.Server && (ServerConfiguration?.BaseAddresses.Count ?? 0) == 0)
            throw new InvalidOperationException("A server needs at least one base address.");
        return Task.CompletedTask;
    }
}

public sealed class CertificateIdentifier;

public sealed class SecurityConfiguration
{
    public CertificateIdentifier? ApplicationCertificate { get; set; }
    public bool AutoAcceptUntrustedCertificates { get; set; }
    public bool RejectSHA1SignedCertificates { get; set; }
    public ushort MinimumCertificateKeySize { get; set; }
}

public sealed class TransportQuotas { public int OperationTimeout { get; set; } = 120_000; }
public sealed class ClientConfiguration { public int DefaultSessionTimeout { get; set; } }

public sealed class ServerConfiguration
{
    public List<string> BaseAddresses { get; set; } = [];
    public List<ServerSecurityPolicy> SecurityPolicies { get; set; } = [];
    public List<UserTokenPolicy> UserTokenPolicies { get; set; } = [];
    public bool DiagnosticsEnabled { get; set; }
    public int MaxSessionCount { get; set; }
    public int MaxSubscriptionCount { get; set; }
}

public sealed class ServerSecurityPolicy { public MessageSecurityMode SecurityMode { get; set; } public string SecurityPolicyUri { get; set; } = ""; }

/// <summary>
/// The token type is discarded, unlike the SDK, which keeps it as TokenType.
/// </summary>
public sealed class UserTokenPolicy { public UserTokenPolicy(UserTokenType tokenType) { } }

public sealed class EndpointDescription { public string EndpointUrl { get; set; } = ""; }

public sealed class EndpointConfiguration
{
    public int OperationTimeout { get; set; }
    public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration) =>
        new() { OperationTimeout = applicationConfiguration.TransportQuotas.OperationTimeout };
}

public sealed class ConfiguredEndpointCollection;

public sealed class ConfiguredEndpoint
{
    public ConfiguredEndpoint(ConfiguredEndpointCollection? collection, EndpointDescription description,
                              EndpointConfiguration configuration) => (Description, Configuration) = (description, configuration);
    public EndpointDescription Description { get; }
    public EndpointConfiguration Configuration { get; }
}

public interface IUserIdentity;

// Not sent: the stand-in's server takes anyone.
public sealed class UserIdentity : IUserIdentity
{
    public UserIdentity() { }
    public UserIdentity(string username, string password) { }
}
