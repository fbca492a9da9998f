// Stand-in for the OPC UA .NET SDK server (Opc.Ua.Server), which no registry here serves: builds
// the address space from its node managers, listens on loopback at its first base address's port
// and answers the stand-in protocol (Wire.cs): GetEndpoints, Read and Write of the Value attribute
// (writes go through the variable's OnWriteValue, then are stored) and Browse.
using System.Net;
using System.Net.Sockets;

namespace Opc.Ua.Server;

// NamespaceUris: 0 is the OPC UA namespace, 1 the server's application URI. StartTime: UTC, set by Start.
public interface IServerInternal { IList<string> NamespaceUris { get; } DateTime StartTime { get; } }

public sealed class ServerProperties
{
    public string ManufacturerName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ProductUri { get; set; } = "";
    public string SoftwareVersion { get; set; } = "";
    public string BuildNumber { get; set; } = "";
    public DateTime BuildDate { get; set; }
}

public class CustomNodeManager2
{
    internal readonly List<NodeState> Nodes = [];

    /// <summary>
    /// Only the first namespace URI is registered, unlike the SDK, which registers every URI given.
    /// </summary>
    public CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, params string[] namespaceUris)
    {
        int index = server.NamespaceUris.IndexOf(namespaceUris[0]);
        if (index < 0) { server.NamespaceUris.Add(namespaceUris[0]); index = server.NamespaceUris.Count - 1; }
        NamespaceIndex = (ushort)index;
    }

    public object Lock { get; } = new();
    public ISystemContext SystemContext { get; } = new Context();
    public ushort NamespaceIndex { get; }

    protected virtual NodeStateCollection LoadPredefinedNodes(ISystemContext context) => [];

    /// <summary>
    /// Only the node itself is indexed, so a child is found by id only if LoadPredefinedNodes also
    /// returns it, unlike the SDK, which also indexes the node's children.
    /// </summary>
    protected virtual void AddPredefinedNode(ISystemContext context, NodeState node) => Nodes.Add(node);

    // References to add to other managers' nodes go into externalReferences.
    public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        lock (Lock)
            foreach (var node in LoadPredefinedNodes(SystemContext)) AddPredefinedNode(SystemContext, node);
    }

    private sealed class Context : ISystemContext;
}

// Namespace 0: the Objects folder, and ServerStatus (i=2256) with its CurrentTime (i=2258), whose
// values are the server's state at each read (the stand-in gives ServerStatus as text).
internal sealed class CoreNodeManager : CustomNodeManager2
{
    private readonly IServerInternal _server;

    public CoreNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        : base(server, configuration, StandardServer.OpcUaNamespace) => _server = server;

    protected override NodeStateCollection LoadPredefinedNodes(ISystemContext context)
    {
        var objects = new FolderState(null);
        objects.Create(context, ObjectIds.ObjectsFolder, new QualifiedName("Objects"), new LocalizedText("Objects"), false);
        var status = new BaseDataVariableState(null) { ReadValue = () => $"Running since {_server.StartTime:O}" };
        status.Create(context, new NodeId(2256u), new QualifiedName("ServerStatus"), new LocalizedText("ServerStatus"), false);
        var currentTime = new BaseDataVariableState(status) { ReadValue = () => DateTime.UtcNow };
        currentTime.Create(context, new NodeId(2258u), new QualifiedName("CurrentTime"), new LocalizedText("CurrentTime"), false);
        status.AddChild(currentTime);
        return [objects, status, currentTime];
    }
}

public class MasterNodeManager
{
    private readonly List<CustomNodeManager2> _managers;

    /// <summary>
    /// dynamicNamespaceUri is ignored here.
    /// </summary>
    public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration,
                             string? dynamicNamespaceUri, params CustomNodeManager2[] additionalManagers) =>
        _managers = [new CoreNodeManager(server, configuration), .. additionalManagers];

    internal void Startup()
    {
        var external = new Dictionary<NodeId, IList<IReference>>();
        foreach (var m in _managers) m.CreateAddressSpace(external);
        foreach (var (id, refs) in external)
            foreach (var r in refs) Find(id, out _)?.AddReference(r.ReferenceTypeId, r.IsInverse, r.TargetId);
    }

    // The node lists do not change after Startup, so lookups need no lock; values do.
    private NodeState? Find(NodeId id, out CustomNodeManager2 owner)
    {
        owner = _managers.FirstOrDefault(m => m.NamespaceIndex == id.NamespaceIndex) ?? _managers[0];
        return owner.Nodes.FirstOrDefault(n => n.NodeId.Equals(id));
    }

    internal DataValue Read(NodeId id, uint attributeId)
    {
        var node = Find(id, out var owner);
        if (node == null) return new DataValue { StatusCode = StatusCodes.BadNodeIdUnknown };
        // Only the Value attribute of a variable is served, and any other attribute gives
        // BadAttributeIdInvalid, unlike the SDK, which serves every attribute of every node.
        if (node is not BaseDataVariableState v || attributeId != Attributes.Value)
            return new DataValue { StatusCode = StatusCodes.BadAttributeIdInvalid };
        lock (owner.Lock) return new DataValue { Value = v.ReadValue != null ? v.ReadValue() : v.Value, StatusCode = v.StatusCode };
    }

    internal StatusCode Write(NodeId id, uint attributeId, object? value)
    {
        var node = Find(id, out var owner);
        if (node == null) return StatusCodes.BadNodeIdUnknown;
        if (node is not BaseDataVariableState v || attributeId != Attributes.Value) return StatusCodes.BadAttributeIdInvalid;
        lock (owner.Lock)
        {
            if ((v.AccessLevel & v.UserAccessLevel & AccessLevels.CurrentWrite) == 0) return StatusCodes.BadNotWritable;
            // The written value is not checked against the variable's data type or value rank
            // before OnWriteValue, unlike the SDK, which answers BadTypeMismatch.
            StatusCode status = StatusCodes.Good;
            var timestamp = DateTime.UtcNow;
            var result = v.OnWriteValue?.Invoke(owner.SystemContext, v, default, null!, ref value!, ref status, ref timestamp);
            if (result != null && StatusCode.IsBad(result.StatusCode)) return result.StatusCode;
            (v.Value, v.StatusCode, v.Timestamp) = (value, status, timestamp);
            return StatusCodes.Good;
        }
    }

    // Targets of forward references, then the node's children; null for an unknown node.
    internal List<NodeState>? Browse(NodeId id, uint nodeClassMask)
    {
        var node = Find(id, out _);
        return node?.References.Where(r => !r.IsInverse).Select(r => Find(r.TargetId.Local, out _))
            .Concat(node.Children)
            .OfType<NodeState>()
            .Where(n => nodeClassMask == 0 || (nodeClassMask & (uint)n.NodeClass) != 0).ToList();
    }
}

public class StandardServer : IServerInternal, IDisposable
{
    internal const string OpcUaNamespace = "http://opcfoundation.org/UA/";

    private readonly List<TcpClient> _clients = [];
    private List<string> _namespaceUris = [];
    IList<string> IServerInternal.NamespaceUris => _namespaceUris;
    private DateTime _startTime;
    DateTime IServerInternal.StartTime => _startTime;
    private TcpListener? _listener;

    protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
        new(server, configuration, null);

    /// <summary>
    /// Never called in this stub, whereas the SDK takes the server's build information from it on
    /// start.
    /// </summary>
    protected virtual ServerProperties LoadServerProperties() => new();

    // A port in use throws.
    public void Start(ApplicationConfiguration configuration)
    {
        // Only the first base address is listened on, and only on loopback; security policies and
        // user token policies are not applied, unlike the SDK, which opens every configured
        // endpoint.
        var baseAddress = configuration.ServerConfiguration!.BaseAddresses[0];
        _namespaceUris = [OpcUaNamespace, configuration.ApplicationUri];
        _startTime = DateTime.UtcNow;
        var master = CreateMasterNodeManager(this, configuration);
        master.Startup();
        var listener = new TcpListener(IPAddress.Loopback, Wire.Address(baseAddress).Port);
        listener.Start();
        _listener = listener;
        new Thread(() => Accept(listener, master, baseAddress)) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
        lock (_clients) { foreach (var c in _clients) c.Dispose(); _clients.Clear(); }
    }

    public void Dispose() => Stop();

    private void Accept(TcpListener listener, MasterNodeManager master, string baseAddress)
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                lock (_clients) _clients.Add(client);
                new Thread(() => Serve(client, master, baseAddress)) { IsBackground = true }.Start();
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { }  // stopped
    }

    private void Serve(TcpClient client, MasterNodeManager master, string baseAddress)
    {
        try
        {
            var stream = client.GetStream();
            var r = new BinaryReader(stream);
            var w = new BinaryWriter(new BufferedStream(stream));
            for (int n; ;)
            {
                int service = stream.ReadByte();
                if (service < 0) return;
                switch ((Service)service)
                {
                    case Service.GetEndpoints:
                        w.Write(baseAddress);
                        break;
                    case Service.Read:
                        w.Write(n = r.ReadInt32());
                        for (; n > 0; n--)
                        {
                            var dv = master.Read(NodeId.Parse(r.ReadString()), r.ReadUInt32());
                            w.Write(dv.StatusCode.Code);
                            Wire.WriteValue(w, dv.Value);
                        }
                        break;
                    case Service.Write:
                        w.Write(n = r.ReadInt32());
                        for (; n > 0; n--)
                            w.Write(master.Write(NodeId.Parse(r.ReadString()), r.ReadUInt32(), Wire.ReadValue(r)).Code);
                        break;
                    case Service.Browse:
                        var children = master.Browse(NodeId.Parse(r.ReadString()), r.ReadUInt32());
                        w.Write(children == null ? StatusCodes.BadNodeIdUnknown : StatusCodes.Good);
                        w.Write(children?.Count ?? 0);
                        foreach (var c in children ?? [])
                        {
                            w.Write(c.NodeId.ToString());
                            w.Write(c.DisplayName.Text);
                            w.Write((int)c.NodeClass);
                        }
                        break;
                    default:
                        return;
                }
                w.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or FormatException) { }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }
}
