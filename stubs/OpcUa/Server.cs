// Stand-in for the OPC UA .NET SDK server (Opc.Ua.Server), which no registry here serves: a
// server that listens on the port of its first base address (bound to loopback), builds its
// address space from its node managers, and answers the stand-in protocol's GetEndpoints, Read
// (Value attribute), Write (through the variable's OnWriteValue, then stored) and Browse.
using System.Net;
using System.Net.Sockets;

namespace Opc.Ua.Server;

public interface IServerInternal
{
    /// <summary>Index 0 is the OPC UA namespace, 1 the server's application URI.</summary>
    IList<string> NamespaceUris { get; }
}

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

    protected virtual void AddPredefinedNode(ISystemContext context, NodeState node) => Nodes.Add(node);

    /// <summary>Adds its nodes; references for nodes of other managers go into externalReferences.</summary>
    public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        lock (Lock)
            foreach (var node in LoadPredefinedNodes(SystemContext)) AddPredefinedNode(SystemContext, node);
    }

    private sealed class Context : ISystemContext;
}

/// <summary>Namespace 0: the Objects folder that servers hang their nodes under.</summary>
internal sealed class CoreNodeManager(IServerInternal server, ApplicationConfiguration configuration)
    : CustomNodeManager2(server, configuration, StandardServer.OpcUaNamespace)
{
    protected override NodeStateCollection LoadPredefinedNodes(ISystemContext context)
    {
        var objects = new FolderState(null);
        objects.Create(context, ObjectIds.ObjectsFolder, new QualifiedName("Objects"), new LocalizedText("Objects"), false);
        return [objects];
    }
}

public class MasterNodeManager
{
    private readonly List<CustomNodeManager2> _managers;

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
        foreach (var m in _managers)
            foreach (var n in m.Nodes)
                if (n.NodeId.Equals(id)) { owner = m; return n; }
        owner = _managers[0];
        return null;
    }

    internal DataValue Read(NodeId id, uint attributeId)
    {
        var node = Find(id, out var owner);
        if (node == null) return new DataValue { StatusCode = StatusCodes.BadNodeIdUnknown };
        if (node is not BaseDataVariableState v || attributeId != Attributes.Value)
            return new DataValue { StatusCode = StatusCodes.BadAttributeIdInvalid };
        lock (owner.Lock) return new DataValue { Value = v.Value, StatusCode = v.StatusCode };
    }

    internal StatusCode Write(NodeId id, uint attributeId, object? value)
    {
        var node = Find(id, out var owner);
        if (node == null) return StatusCodes.BadNodeIdUnknown;
        if (node is not BaseDataVariableState v || attributeId != Attributes.Value) return StatusCodes.BadAttributeIdInvalid;
        lock (owner.Lock)
        {
            if ((v.AccessLevel & v.UserAccessLevel & AccessLevels.CurrentWrite) == 0) return StatusCodes.BadNotWritable;
            StatusCode status = StatusCodes.Good;
            var timestamp = DateTime.UtcNow;
            var result = v.OnWriteValue?.Invoke(owner.SystemContext, v, default, null!, ref value!, ref status, ref timestamp);
            if (result != null && StatusCode.IsBad(result.StatusCode)) return result.StatusCode;
            (v.Value, v.StatusCode, v.Timestamp) = (value, status, timestamp);
            return StatusCodes.Good;
        }
    }

    /// <summary>Children: targets of forward references, then nodes made with this parent.</summary>
    internal StatusCode Browse(NodeId id, uint nodeClassMask, List<NodeState> children)
    {
        var node = Find(id, out _);
        if (node == null) return StatusCodes.BadNodeIdUnknown;
        children.AddRange(node.References.Where(r => !r.IsInverse).Select(r => Find(r.TargetId.Local, out _))
            .Concat(_managers.SelectMany(m => m.Nodes).Where(n => n.Parent == node))
            .OfType<NodeState>()
            .Where(n => nodeClassMask == 0 || (nodeClassMask & (uint)n.NodeClass) != 0));
        return StatusCodes.Good;
    }
}

public class StandardServer
{
    internal const string OpcUaNamespace = "http://opcfoundation.org/UA/";

    private readonly List<TcpClient> _clients = [];
    private TcpListener? _listener;

    protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
        new(server, configuration, null);

    protected virtual ServerProperties LoadServerProperties() => new();

    /// <summary>Builds the address space and listens; a port in use throws.</summary>
    public void Start(ApplicationConfiguration configuration)
    {
        var baseAddress = configuration.ServerConfiguration!.BaseAddresses[0];
        var master = CreateMasterNodeManager(new ServerInternal([OpcUaNamespace, configuration.ApplicationUri]), configuration);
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
        catch (SocketException) { }      // listener stopped
        catch (ObjectDisposedException) { }
    }

    private void Serve(TcpClient client, MasterNodeManager master, string baseAddress)
    {
        try
        {
            var stream = client.GetStream();
            var r = new BinaryReader(stream);
            var w = new BinaryWriter(new BufferedStream(stream));
            while (true)
            {
                int service = stream.ReadByte();
                if (service < 0) return;
                switch ((Service)service)
                {
                    case Service.GetEndpoints:
                        w.Write(baseAddress);
                        w.Write((byte)MessageSecurityMode.None);
                        w.Write("http://opcfoundation.org/UA/SecurityPolicy#None");
                        break;
                    case Service.Read:
                        var reads = Enumerable.Range(0, r.ReadInt32())
                            .Select(_ => master.Read(NodeId.Parse(r.ReadString()), r.ReadUInt32())).ToList();
                        w.Write(reads.Count);
                        foreach (var dv in reads) { w.Write(dv.StatusCode.Code); Wire.WriteValue(w, dv.Value); }
                        break;
                    case Service.Write:
                        var writes = Enumerable.Range(0, r.ReadInt32())
                            .Select(_ => master.Write(NodeId.Parse(r.ReadString()), r.ReadUInt32(), Wire.ReadValue(r))).ToList();
                        w.Write(writes.Count);
                        foreach (var code in writes) w.Write(code.Code);
                        break;
                    case Service.Browse:
                        var children = new List<NodeState>();
                        w.Write(master.Browse(NodeId.Parse(r.ReadString()), r.ReadUInt32(), children).Code);
                        w.Write(children.Count);
                        foreach (var n in children) { w.Write(n.NodeId.ToString()); w.Write(n.DisplayName.Text); w.Write((int)n.NodeClass); }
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

    private sealed class ServerInternal(List<string> namespaceUris) : IServerInternal
    {
        public IList<string> NamespaceUris { get; } = namespaceUris;
    }
}
