/*
 * Hosts a small OPC UA server that exposes thirty writable scalar variables and reports client
 * writes back to its owner. OpcUaSlave builds the server configuration and starts a SlaveServer,
 * passing itself in. SlaveServer installs one SlaveNodeManager, which creates a SlaveNodes folder
 * under Objects holding one variable per NodeDefs entry. Every client write goes through
 * HandleWriteValue, which calls back into OpcUaSlave to raise OnNodeWrite and OnLog. Stop and
 * Dispose tear the server down and tolerate repeated calls.
 */
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;

namespace FieldbusAnalyzer.Core.OpcUa;

public class OpcUaSlave : IDisposable
{
    public const string NamespaceUri = "urn:FieldbusAnalyzer:Slave";

    /// <summary>
    /// Five variables each of Boolean, Int16, Int32, Float, Double and String. Each entry gives the
    /// browse name and string node id, the data type and the start value. The typed defaults such
    /// as (short)0 and 0f match each declared data type.
    /// </summary>
    internal static readonly (string Name, NodeId TypeId, object Default)[] NodeDefs =
    [
        ("Bool_0",    DataTypeIds.Boolean, false),
        ("Bool_1",    DataTypeIds.Boolean, false),
        ("Bool_2",    DataTypeIds.Boolean, false),
        ("Bool_3",    DataTypeIds.Boolean, false),
        ("Bool_4",    DataTypeIds.Boolean, false),
        ("Int16_0",   DataTypeIds.Int16,   (short)0),
        ("Int16_1",   DataTypeIds.Int16,   (short)0),
        ("Int16_2",   DataTypeIds.Int16,   (short)0),
        ("Int16_3",   DataTypeIds.Int16,   (short)0),
        ("Int16_4",   DataTypeIds.Int16,   (short)0),
        ("Int32_0",   DataTypeIds.Int32,   0),
        ("Int32_1",   DataTypeIds.Int32,   0),
        ("Int32_2",   DataTypeIds.Int32,   0),
        ("Int32_3",   DataTypeIds.Int32,   0),
        ("Int32_4",   DataTypeIds.Int32,   0),
        ("Float_0",   DataTypeIds.Float,   0f),
        ("Float_1",   DataTypeIds.Float,   0f),
        ("Float_2",   DataTypeIds.Float,   0f),
        ("Float_3",   DataTypeIds.Float,   0f),
        ("Float_4",   DataTypeIds.Float,   0f),
        ("Double_0",  DataTypeIds.Double,  0d),
        ("Double_1",  DataTypeIds.Double,  0d),
        ("Double_2",  DataTypeIds.Double,  0d),
        ("Double_3",  DataTypeIds.Double,  0d),
        ("Double_4",  DataTypeIds.Double,  0d),
        ("String_0",  DataTypeIds.String,  ""),
        ("String_1",  DataTypeIds.String,  ""),
        ("String_2",  DataTypeIds.String,  ""),
        ("String_3",  DataTypeIds.String,  ""),
        ("String_4",  DataTypeIds.String,  ""),
    ];

    /// <summary>
    /// Built from the node names with a fixed namespace index of 2, for example "ns=2;s=Int16_3".
    /// </summary>
    public static IReadOnlyList<string> DefaultNodeIds { get; } =
        NodeDefs.Select(n => $"ns=2;s={n.Name}").ToArray();

    private SlaveServer? _server;
    private bool _disposed;

    public int  Port      { get; }
    public bool IsRunning { get; private set; }

    public event Action<string>?          OnLog;
    /// <summary>
    /// Raised with the written variable's browse name and the value the client sent. It runs
    /// synchronously inside the server's write handling.
    /// </summary>
    public event Action<string, object>?  OnNodeWrite;

    public OpcUaSlave(int port) => Port = port;

    /// <summary>
    /// Validates the configuration before the server is created. If validation or Start throws, the
    /// exception reaches the caller and IsRunning stays false. The blocking Start call runs on the
    /// thread pool.
    /// </summary>
    public async Task StartAsync()
    {
        var config = new ApplicationConfiguration
        {
            ApplicationName = "FieldbusAnalyzer OPC UA Slave",
            ApplicationType = ApplicationType.Server,
            ApplicationUri  = "urn:localhost:FieldbusAnalyzer:Slave",
            SecurityConfiguration = new SecurityConfiguration
            {
                ApplicationCertificate          = new CertificateIdentifier(),
                AutoAcceptUntrustedCertificates = true,
                RejectSHA1SignedCertificates    = false,
                MinimumCertificateKeySize       = 1024
            },
            TransportQuotas = new TransportQuotas { OperationTimeout = 15_000 },
            ServerConfiguration = new ServerConfiguration
            {
                BaseAddresses   = [$"opc.tcp://localhost:{Port}"],
                SecurityPolicies = [new ServerSecurityPolicy
                {
                    SecurityMode      = MessageSecurityMode.None,
                    SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#None"
                }],
                UserTokenPolicies = [new UserTokenPolicy(UserTokenType.Anonymous)],
                DiagnosticsEnabled = false,
                MaxSessionCount     = 10,
                MaxSubscriptionCount = 100,
            }
        };

        await config.Validate(ApplicationType.Server).ConfigureAwait(false);

        // Passing this lets the node manager report writes back through NodeWritten and Log.
        _server = new SlaveServer(this);
        await Task.Run(() => _server.Start(config)).ConfigureAwait(false);
        IsRunning = true;
        Log($"OPC UA Slave gestartet — opc.tcp://localhost:{Port}");
    }

    /// <summary>
    /// Errors from stopping or disposing the server are swallowed, so the state is always reset and
    /// the stop is always logged.
    /// </summary>
    public void Stop()
    {
        try { _server?.Stop(); _server?.Dispose(); } catch { }
        _server = null;
        IsRunning = false;
        Log("OPC UA Slave gestoppt");
    }

    /// <summary>
    /// Prefixes each message with the local time as hours, minutes and seconds.
    /// </summary>
    internal void Log(string msg)     => OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");
    internal void NodeWritten(string name, object value) => OnNodeWrite?.Invoke(name, value);

    /// <summary>
    /// The _disposed flag makes a second Dispose a no-op. Stop itself can still be called any
    /// number of times.
    /// </summary>
    public void Dispose() { if (!_disposed) { Stop(); _disposed = true; } }
}

/// <summary>
/// The primary constructor captures slave for the node manager built below.
/// </summary>
internal sealed class SlaveServer(OpcUaSlave slave) : StandardServer
{
    protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server,
                                                                  ApplicationConfiguration config)
    {
        var nm = new SlaveNodeManager(server, config, slave);
        // The slave's node manager is the only custom node manager handed to the master.
        return new MasterNodeManager(server, config, null, nm);
    }

    protected override ServerProperties LoadServerProperties() => new()
    {
        ManufacturerName = "FieldbusAnalyzer",
        ProductName      = "FieldbusAnalyzer OPC UA Slave",
        ProductUri       = "urn:FieldbusAnalyzer:Slave",
        SoftwareVersion  = "1.0.0",
        BuildNumber      = "1",
        BuildDate        = DateTime.UtcNow
    };
}

/// <summary>
/// Owns the NamespaceUri namespace and builds all slave variables in it.
/// </summary>
internal sealed class SlaveNodeManager : CustomNodeManager2
{
    private readonly OpcUaSlave _slave;
    private readonly Dictionary<string, BaseDataVariableState> _nodes = new();

    public SlaveNodeManager(IServerInternal server, ApplicationConfiguration config, OpcUaSlave slave)
        : base(server, config, OpcUaSlave.NamespaceUri)
    {
        _slave = slave;
    }

    /// <summary>
    /// Returns an empty collection, so every node comes from CreateAddressSpace.
    /// </summary>
    protected override NodeStateCollection LoadPredefinedNodes(ISystemContext context)
        => new NodeStateCollection();

    public override void CreateAddressSpace(
        IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        // Builds the folder and all variables under the manager's Lock.
        lock (Lock)
        {
            // Folder "SlaveNodes" unter Objects
            var folder = new FolderState(null);
            folder.Create(SystemContext, new NodeId("SlaveNodes", NamespaceIndex),
                          new QualifiedName("SlaveNodes", NamespaceIndex),
                          new LocalizedText("Slave Nodes"), false);

            // Other node managers may already have added references from the Objects folder, so
            // the existing list is reused and only created when absent.
            if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out var refs))
                externalReferences[ObjectIds.ObjectsFolder] = refs = new List<IReference>();

            // The link is made in both directions: an inverse Organizes reference on the folder,
            // and a forward one recorded for the Objects folder. This is what makes the folder
            // visible when browsing from Objects.
            folder.AddReference(ReferenceTypeIds.Organizes, true,
                                new ExpandedNodeId(ObjectIds.ObjectsFolder, null));
            refs.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false,
                                            new ExpandedNodeId(folder.NodeId, null)));

            foreach (var (name, typeId, defaultVal) in OpcUaSlave.NodeDefs)
            {
                var variable = new BaseDataVariableState(folder);
                variable.Create(SystemContext, new NodeId(name, NamespaceIndex),
                                new QualifiedName(name, NamespaceIndex),
                                new LocalizedText(name), false);
                variable.DataType         = typeId;
                variable.ValueRank        = ValueRanks.Scalar;
                // Both the node's own access level and the per-user level allow reading and
                // writing the current value.
                variable.AccessLevel      = AccessLevels.CurrentReadOrWrite;
                variable.UserAccessLevel  = AccessLevels.CurrentReadOrWrite;
                variable.Value            = defaultVal;
                variable.StatusCode       = StatusCodes.Good;
                variable.Timestamp        = DateTime.UtcNow;
                // Routes every client write of this variable through HandleWriteValue.
                variable.OnWriteValue     = HandleWriteValue;
                folder.AddChild(variable);

                _nodes[name] = variable;
                AddPredefinedNode(SystemContext, variable);
            }

            // The folder is registered after its children have been attached.
            AddPredefinedNode(SystemContext, folder);
        }
    }

    /// <summary>
    /// Accepts every write. The value is left untouched, so the server stores what the client sent,
    /// while the status is set to Good and the timestamp to the current UTC time.
    /// </summary>
    private ServiceResult HandleWriteValue(ISystemContext context, NodeState node,
                                           NumericRange indexRange, QualifiedName dataEncoding,
                                           ref object value, ref StatusCode statusCode,
                                           ref System.DateTime timestamp)
    {
        statusCode = StatusCodes.Good;
        timestamp  = DateTime.UtcNow;

        if (node is BaseDataVariableState v)
        {
            // The browse name equals the NodeDefs name, so subscribers receive names such as
            // "Float_2".
            _slave.NodeWritten(v.BrowseName.Name, value);
            _slave.Log($"Write {v.BrowseName.Name} = {value}");
        }
        return ServiceResult.Good;
    }
}
