// Stand-in for the OPC UA .NET SDK (Opc.Ua), which no registry here serves: the node states a
// node manager builds its address space from. A node is a child of the node it is added to with
// AddChild (as HasComponent in the SDK); other (hierarchical) references come from AddReference.
namespace Opc.Ua;

public interface ISystemContext;

public interface IReference
{
    NodeId ReferenceTypeId { get; }
    bool IsInverse { get; }
    ExpandedNodeId TargetId { get; }
}

public sealed class NodeStateReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId) : IReference
{
    public NodeId ReferenceTypeId { get; } = referenceTypeId;
    public bool IsInverse { get; } = isInverse;
    public ExpandedNodeId TargetId { get; } = targetId;
}

public abstract class NodeState(NodeState? parent, NodeClass nodeClass)
{
    internal readonly List<IReference> References = [];
    internal readonly List<NodeState> Children = [];

    public NodeState? Parent { get; } = parent;
    public NodeClass NodeClass { get; } = nodeClass;
    public NodeId NodeId { get; private set; } = null!;
    public QualifiedName BrowseName { get; private set; } = new("");
    public LocalizedText DisplayName { get; private set; } = new("");

    public void Create(ISystemContext context, NodeId nodeId, QualifiedName browseName,
                       LocalizedText displayName, bool assignNodeIds)
    {
        NodeId = nodeId;
        BrowseName = browseName;
        DisplayName = displayName;
    }

    public void AddReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId referencedId) =>
        References.Add(new NodeStateReference(referenceTypeId, isInverse, referencedId));

    public void AddChild(NodeState child) => Children.Add(child);
}

public sealed class NodeStateCollection : List<NodeState>;

public class FolderState(NodeState? parent) : NodeState(parent, NodeClass.Object);

// Called before a written value is stored; a bad result refuses the write.
public delegate ServiceResult NodeValueEventHandler(ISystemContext context, NodeState node, NumericRange indexRange,
    QualifiedName dataEncoding, ref object value, ref StatusCode statusCode, ref DateTime timestamp);

public class BaseDataVariableState(NodeState? parent) : NodeState(parent, NodeClass.Variable)
{
    public NodeId DataType { get; set; } = DataTypeIds.String;
    public int ValueRank { get; set; } = ValueRanks.Scalar;
    public byte AccessLevel { get; set; } = AccessLevels.CurrentRead;
    public byte UserAccessLevel { get; set; } = AccessLevels.CurrentRead;
    public object? Value { get; set; }
    public StatusCode StatusCode { get; set; }
    public DateTime Timestamp { get; set; }
    public NodeValueEventHandler? OnWriteValue { get; set; }
    // Where set, a read gives its result in place of Value.
    internal Func<object>? ReadValue { get; init; }
}
