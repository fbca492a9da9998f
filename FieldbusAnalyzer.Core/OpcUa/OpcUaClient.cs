/*
 * Reads, writes and browses OPC UA servers through one shared client session per device, cached by
 * device id. Every public operation first calls GetSessionAsync, which reuses a connected session
 * or builds a new one from the lazily created, validated application configuration. The blocking
 * session calls then run on the thread pool. Any read failure, and any write failure other than a
 * value parse error, drops the cached session so that the next call reconnects. Errors come back
 * as OpcUaResult.Error values or as an empty browse list instead of being thrown.
 */
using System.Collections.Concurrent;
using System.Globalization;
using FieldbusAnalyzer.Core.OpcUa.Models;
using Opc.Ua;
using Opc.Ua.Client;

namespace FieldbusAnalyzer.Core.OpcUa;

public static class OpcUaClient
{
    /// <summary>
    /// Keyed by OpcUaDevice.Id, with at most one session per device. An entry is replaced whenever
    /// it is found disconnected or an operation removes it after a failure.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Session> _sessions = new();
    private static readonly SemaphoreSlim _configLock = new(1, 1);
    /// <summary>
    /// Assigned only after Validate succeeds, so a failed validation leaves it null and the next
    /// caller builds it again.
    /// </summary>
    private static ApplicationConfiguration? _config;

    /// <summary>
    /// Returns one entry per node, keyed by node.Id, so a later node with the same Id overwrites an
    /// earlier one. An empty node list returns an empty dictionary without opening a session.
    /// </summary>
    public static async Task<Dictionary<string, OpcUaResult>> ReadAllAsync(OpcUaDevice device)
    {
        var output = new Dictionary<string, OpcUaResult>();
        if (device.Nodes.Count == 0) return output;

        try
        {
            var session = await GetSessionAsync(device).ConfigureAwait(false);

            // Built in the same order as device.Nodes, which is what lets results[i] below be
            // matched to device.Nodes[i] by index.
            var toRead = new ReadValueIdCollection(
                device.Nodes.Select(n => new ReadValueId { NodeId = NodeId.Parse(n.NodeId), AttributeId = Attributes.Value }));

            await Task.Run(() =>
            {
                // Synchronous service call wrapped in Task.Run. A maxAge of 0 asks the server for
                // current values, and both source and server timestamps are requested.
                session.Read(null, 0, TimestampsToReturn.Both,
                    toRead, out var results, out _);

                for (int i = 0; i < device.Nodes.Count; i++)
                {
                    var node   = device.Nodes[i];
                    var result = results[i];

                    // A good status yields the raw value plus its display text. Any other status
                    // yields an Error carrying the status code.
                    output[node.Id] = StatusCode.IsGood(result.StatusCode)
                        ? new OpcUaResult.Success(result.Value,
                            FormatValue(result.Value, node))
                        : new OpcUaResult.Error($"Status {result.StatusCode}");
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception, including a node id that NodeId.Parse rejects, lands here. One bad id
            // therefore fails every node in the batch with the same message and discards the
            // session.
            InvalidateSession(device.Id);
            foreach (var node in device.Nodes)
                output[node.Id] = new OpcUaResult.Error(ex.Message);
        }
        return output;
    }

    public static async Task<OpcUaResult> WriteNodeAsync(OpcUaNode node, OpcUaDevice device, string rawValue)
    {
        try
        {
            var session = await GetSessionAsync(device).ConfigureAwait(false);
            // Runs after the session is obtained, so a bad value still connects first. For
            // example, "40000" for an Int16 node throws OverflowException, which the catch below
            // handles without dropping the session.
            object coerced = CoerceValue(rawValue, node.DataType);

            var toWrite = new WriteValueCollection
            {
                new WriteValue
                {
                    NodeId      = NodeId.Parse(node.NodeId),
                    AttributeId = Attributes.Value,
                    Value       = new DataValue(new Variant(coerced))
                }
            };

            return await Task.Run(() =>
            {
                session.Write(null, toWrite,
                    out var results, out _);

                // Exactly one value was written, so results[0] is its status. On success the raw
                // input string serves as the display text.
                return !StatusCode.IsGood(results[0])
                    ? new OpcUaResult.Error($"Write failed: {results[0]}")
                    : (OpcUaResult)new OpcUaResult.Success(coerced, rawValue);
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A value or node id that does not parse leaves the session as it is.
            if (ex is not (FormatException or OverflowException)) InvalidateSession(device.Id);
            return new OpcUaResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Lists the Object and Variable children of the given node. When parentNodeIdStr is null, it
    /// lists the children of the server's Objects folder.
    /// </summary>
    public static async Task<List<OpcUaBrowseNode>> BrowseAsync(OpcUaDevice device,
                                                                 string? parentNodeIdStr = null)
    {
        var result = new List<OpcUaBrowseNode>();
        try
        {
            var session = await GetSessionAsync(device).ConfigureAwait(false);
            var parentNodeId = parentNodeIdStr != null
                ? NodeId.Parse(parentNodeIdStr)
                : ObjectIds.ObjectsFolder;

            await Task.Run(() =>
            {
                // Follows hierarchical references and their subtypes in the forward direction
                // only. A max reference count of 0 places no per-node limit on the number of
                // references returned.
                session.Browse(null, null, parentNodeId, 0,
                    BrowseDirection.Forward, ReferenceTypeIds.HierarchicalReferences,
                    true, (uint)(NodeClass.Object | NodeClass.Variable),
                    out _, out var refs);

                foreach (var reference in refs)
                {
                    result.Add(new OpcUaBrowseNode
                    {
                        NodeId      = reference.NodeId.ToString(),
                        DisplayName = reference.DisplayName.Text,
                        NodeClass   = reference.NodeClass.ToString(),
                        IsObject    = reference.NodeClass == NodeClass.Object
                    });
                }
            }).ConfigureAwait(false);
        }
        catch { /* keep empty on error */ }
        // Unlike read and write, a failure here leaves the cached session in place.
        return result;
    }

    /// <summary>
    /// Closes and forgets the device's session, so the next operation reconnects. An unknown id
    /// does nothing, and errors during close are ignored.
    /// </summary>
    public static void Disconnect(string deviceId)
    {
        if (_sessions.TryRemove(deviceId, out var session))
        {
            try { session.Close(); session.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Returns the cached session while it reports Connected. Otherwise it selects an endpoint,
    /// connects and caches the new session.
    /// </summary>
    private static async Task<Session> GetSessionAsync(OpcUaDevice device)
    {
        if (_sessions.TryGetValue(device.Id, out var existing) && existing.Connected)
            return existing;

        // Removes and closes a stale, disconnected entry before a replacement is built.
        InvalidateSession(device.Id);

        var config = await GetConfigAsync().ConfigureAwait(false);
        // Endpoint discovery blocks with a 15000 ms timeout and honours device.UseSecurity, so it
        // runs on the thread pool.
        var endpoint = await Task.Run(() =>
            CoreClientUtils.SelectEndpoint(device.ServerUrl, device.UseSecurity, 15_000))
            .ConfigureAwait(false);

        var endpointConfig = EndpointConfiguration.Create(config);
        var configured = new ConfiguredEndpoint(null, endpoint, endpointConfig);

        // A blank or whitespace user name connects anonymously; otherwise the user name and
        // password are sent.
        IUserIdentity userIdentity = string.IsNullOrWhiteSpace(device.Username)
            ? new UserIdentity()
            : new UserIdentity(device.Username, device.Password);

        // Requests a session timeout of 60000 ms.
        var session = await Session.Create(config, configured, false,
            "FieldbusAnalyzer", 60_000, userIdentity, null).ConfigureAwait(false);

        // A concurrent call that stored its session first wins; this one is closed.
        var stored = _sessions.GetOrAdd(device.Id, session);
        if (stored != session) { try { session.Close(); session.Dispose(); } catch { } }
        return stored;
    }

    private static void InvalidateSession(string deviceId)
    {
        if (_sessions.TryRemove(deviceId, out var s))
        {
            try { s.Close(); s.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Double-checked lazy creation. The unlocked check serves every call after the first, and the
    /// check under the lock stops two first callers from both building a configuration.
    /// </summary>
    private static async Task<ApplicationConfiguration> GetConfigAsync()
    {
        if (_config != null) return _config;
        await _configLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_config != null) return _config;
            var cfg = new ApplicationConfiguration
            {
                ApplicationName = "FieldbusAnalyzer",
                ApplicationType = ApplicationType.Client,
                ApplicationUri  = "urn:FieldbusAnalyzer",
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificate = new CertificateIdentifier(),
                    AutoAcceptUntrustedCertificates = false,
                    RejectSHA1SignedCertificates    = true,
                    MinimumCertificateKeySize       = 2048
                },
                TransportQuotas = new TransportQuotas { OperationTimeout = 15_000 },
                ClientConfiguration = new ClientConfiguration { DefaultSessionTimeout = 60_000 }
            };
            await cfg.Validate(ApplicationType.Client).ConfigureAwait(false);
            _config = cfg;
            return _config;
        }
        finally { _configLock.Release(); }
    }

    /// <summary>
    /// Any value whose invariant-culture text parses as a double is scaled and formatted with the
    /// node's Scale, Offset and Unit. For example, an Int16 value 250 becomes "250", then 250.0,
    /// which is passed to ValueDisplay.Format. A Boolean true gives "True", which does not parse,
    /// so it is returned as plain text.
    /// </summary>
    private static string FormatValue(object? v, OpcUaNode node)
    {
        if (v == null) return "null";
        if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any,
            CultureInfo.InvariantCulture, out double d))
            return Common.ValueDisplay.Format(d, null, node.Scale, node.Offset, node.Unit);
        return v.ToString() ?? "";
    }

    /// <summary>
    /// Parses with the current culture, because no format provider is passed. bool.Parse accepts
    /// only "true" or "false" in any case, so "1" throws FormatException. String and any unlisted
    /// type pass the raw text through unchanged.
    /// </summary>
    private static object CoerceValue(string raw, OpcUaDataType dt) => dt switch
    {
        OpcUaDataType.Boolean => bool.Parse(raw),
        OpcUaDataType.SByte   => sbyte.Parse(raw),
        OpcUaDataType.Byte    => byte.Parse(raw),
        OpcUaDataType.Int16   => short.Parse(raw),
        OpcUaDataType.UInt16  => ushort.Parse(raw),
        OpcUaDataType.Int32   => int.Parse(raw),
        OpcUaDataType.UInt32  => uint.Parse(raw),
        OpcUaDataType.Int64   => long.Parse(raw),
        OpcUaDataType.UInt64  => ulong.Parse(raw),
        OpcUaDataType.Float   => float.Parse(raw),
        OpcUaDataType.Double  => double.Parse(raw),
        OpcUaDataType.String  => raw,
        _                     => raw
    };
}
