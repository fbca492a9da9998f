// Stand-in for the OPC UA .NET SDK client (Opc.Ua.Client), which no registry here serves:
// endpoint selection and a session that reads, writes and browses a server over the stand-in's
// own TCP protocol (Wire.cs). With no server listening, both fail as a refused connection does.
namespace Opc.Ua.Client;

public static class CoreClientUtils
{
    // The server's endpoint, with the host of discoveryUrl as in the SDK; security is None only.
    public static EndpointDescription SelectEndpoint(string discoveryUrl, bool useSecurity, int operationTimeout)
    {
        using var channel = Channel.OpenAsync(discoveryUrl, operationTimeout).GetAwaiter().GetResult();
        var endpoint = new EndpointDescription();
        channel.Call(Service.GetEndpoints, _ => { }, r => endpoint.EndpointUrl = r.ReadString());
        endpoint.EndpointUrl = new UriBuilder(endpoint.EndpointUrl) { Host = new Uri(discoveryUrl).Host }.Uri.ToString();
        return endpoint;
    }
}

public sealed class Session : IDisposable
{
    private readonly Channel _channel;
    private Session(Channel channel) => _channel = channel;

    public bool Connected => _channel.Connected;

    /// <summary>
    /// Only a channel is opened: no session is created or activated, and the configuration, session
    /// name, timeout, identity and locales are ignored, unlike the SDK, which creates and activates
    /// a session with the given identity.
    /// </summary>
    public static async Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint,
        bool updateBeforeConnect, string sessionName, uint sessionTimeout, IUserIdentity identity,
        IList<string>? preferredLocales) =>
        new(await Channel.OpenAsync(endpoint.Description.EndpointUrl, endpoint.Configuration.OperationTimeout)
            .ConfigureAwait(false));

    /// <summary>
    /// The request header, maxAge and timestampsToReturn are ignored, and the values come back
    /// without timestamps.
    /// </summary>
    public void Read(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
        ReadValueIdCollection nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        var values = new DataValueCollection();
        _channel.Call(Service.Read, w =>
        {
            w.Write(nodesToRead.Count);
            foreach (var n in nodesToRead) { w.Write(n.NodeId.ToString()); w.Write(n.AttributeId); }
        }, r =>
        {
            for (int i = r.ReadInt32(); i > 0; i--)
                values.Add(new DataValue { StatusCode = r.ReadUInt32(), Value = Wire.ReadValue(r) });
        });
        (results, diagnosticInfos) = (values, []);
    }

    public void Write(RequestHeader? requestHeader, WriteValueCollection nodesToWrite,
        out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        var codes = new StatusCodeCollection();
        _channel.Call(Service.Write, w =>
        {
            w.Write(nodesToWrite.Count);
            foreach (var n in nodesToWrite)
            {
                w.Write(n.NodeId.ToString());
                w.Write(n.AttributeId);
                Wire.WriteValue(w, n.Value.Value);
            }
        }, r => { for (int i = r.ReadInt32(); i > 0; i--) codes.Add(r.ReadUInt32()); });
        (results, diagnosticInfos) = (codes, []);
    }

    // Forward hierarchical references only (the stand-in has no others), no paging; unknown node throws.
    public void Browse(RequestHeader? requestHeader, ViewDescription? view, NodeId nodeToBrowse,
        uint maxResultsToReturn, BrowseDirection browseDirection, NodeId referenceTypeId, bool includeSubtypes,
        uint nodeClassMask, out byte[]? continuationPoint, out ReferenceDescriptionCollection references)
    {
        var refs = new ReferenceDescriptionCollection();
        StatusCode status = default;
        _channel.Call(Service.Browse, w => { w.Write(nodeToBrowse.ToString()); w.Write(nodeClassMask); }, r =>
        {
            status = r.ReadUInt32();
            for (int i = r.ReadInt32(); i > 0; i--)
                refs.Add(new ReferenceDescription
                {
                    NodeId = new ExpandedNodeId(NodeId.Parse(r.ReadString()), null),
                    DisplayName = new LocalizedText(r.ReadString()),
                    NodeClass = (NodeClass)r.ReadInt32()
                });
        });
        if (StatusCode.IsBad(status)) throw new InvalidOperationException($"Browse {nodeToBrowse}: {status}");
        (continuationPoint, references) = (null, refs);
    }

    /// <summary>
    /// Only the socket is closed; no CloseSession request is sent as in the SDK.
    /// </summary>
    public void Close() => _channel.Dispose();
    public void Dispose() => _channel.Dispose();
}
