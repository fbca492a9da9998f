/*
 * Talks to CANopen nodes through a CAN-to-Ethernet gateway: each public method opens a
 * CanGatewayLink to the node's Ip:Port, exchanges CAN frames over it and traces the exchange
 * through CanopenClient.Trace. Reading all objects uses one connection for every object. An NMT
 * command is a single send with no reply. A scan broadcasts node guarding requests to every node
 * id and then gathers answers until one shared deadline.
 */
using System.Diagnostics;
using FieldbusAnalyzer.Core.CANopen.Models;

namespace FieldbusAnalyzer.Core.CANopen;

/// <summary>Reads a node's objects (SDO upload), sends NMT commands and scans the bus by node
/// guarding, through the CAN-to-Ethernet gateway at the node's Ip:Port.</summary>
public static class CanopenController
{
    /// <summary>SDO upload of every object of the node over one gateway connection; results by object Id.</summary>
    public static async Task<Dictionary<string, CanopenResult>> ReadAllObjectsAsync(CanopenNode? node, int timeoutMs = 1000)
    {
        var output = new Dictionary<string, CanopenResult>();
        // A null node or one without objects returns an empty dictionary and opens no connection.
        if (node == null || node.Objects.Count == 0) return output;
        var link = CanGatewayLink.OpenAsync(node.Ip, node.Port, node.ConnectionType, timeoutMs);
        try
        {
            // Objects are uploaded one after another over a copy of the list, so a change to
            // node.Objects during the awaits cannot break the enumeration.
            foreach (var obj in node.Objects.ToList())
                output[obj.Id] = await CanopenClient.UploadAsync(link, node, obj, timeoutMs).ConfigureAwait(false);
        }
        finally { await CanopenClient.CloseAsync(link).ConfigureAwait(false); }
        return output;
    }

    /// <summary>NMT command (identifier 0: command byte, node id); unconfirmed, so Success means sent.</summary>
    public static async Task<CanopenResult> SendNmtCommandAsync(CanopenNode node, int command, int timeoutMs = 1000)
    {
        string? name = command switch
        {
            0x01 => "Start", 0x02 => "Stop", 0x80 => "Enter Pre-Operational",
            0x81 => "Reset Node", 0x82 => "Reset Communication", _ => null
        };
        // Only the five listed command bytes pass; any other returns an Error before a connection
        // is opened or anything is traced.
        if (name == null) return new CanopenResult.Error($"Unknown NMT command 0x{command:X2}");
        // For example, Start (0x01) to node 5 goes out on identifier 0 with data [0x01, 0x05].
        var frame = new CanFrame(0, [(byte)command, node.NodeId]);
        var sw = Stopwatch.StartNew();
        CanopenResult result;
        try
        {
            using var link = await CanGatewayLink.OpenAsync(node.Ip, node.Port, node.ConnectionType, timeoutMs).ConfigureAwait(false);
            await link.SendAsync(frame).ConfigureAwait(false);
            result = new CanopenResult.Success(null, $"NMT {name} sent to node {node.NodeId}");
        }
        catch (Exception ex) { result = new CanopenResult.Error(ex.Message); }
        // The trace has an empty response because NMT has no answer; failures are traced too.
        CanopenClient.Trace(node.Ip, node.Port, frame, [], sw.ElapsedMilliseconds, result as CanopenResult.Error,
            node.NodeId, null, null, "Download");
        return result;
    }

    /// <summary>Node guarding request (remote frame 0x700 + id) to ids 1-127; every node that answers
    /// within <paramref name="timeoutMs"/> is returned with its NMT state. Unanswered ids are not traced.</summary>
    public static async Task<DiscoveredCanopenNode[]> ScanNodesAsync(string ip, int port, int timeoutMs,
        CanopenConnectionType connectionType = CanopenConnectionType.TCP)
    {
        var found = new SortedDictionary<byte, DiscoveredCanopenNode>();
        // Indexed by node id (1-127; 0 unused), it keeps each request's send time, so the traced
        // latency runs from that node's own request.
        var sent = new long[128];
        var sw = Stopwatch.StartNew();
        try
        {
            using var link = await CanGatewayLink.OpenAsync(ip, port, connectionType, timeoutMs).ConfigureAwait(false);
            for (byte id = 1; id <= 127; id++)
            {
                await link.SendAsync(GuardRequest(id)).ConfigureAwait(false);
                sent[id] = sw.ElapsedMilliseconds;
            }
            // One deadline covers all answers, and each receive waits only for the time still
            // left.
            long deadline = sw.ElapsedMilliseconds + timeoutMs;
            while (sw.ElapsedMilliseconds < deadline)
            {
                var rsp = await link.ReceiveAsync(f => !f.Rtr && f.CanId is > 0x700 and < 0x780 && f.Data.Length >= 1,
                    (int)(deadline - sw.ElapsedMilliseconds)).ConfigureAwait(false);
                if (rsp is not { } r) break;
                // For example, identifier 0x705 gives node 5.
                byte id = (byte)(r.CanId - 0x700);
                // A node that answers more than once is recorded and traced only the first time.
                if (found.ContainsKey(id)) continue;
                // The top bit of the state byte is masked off, so 0x85 reads as 5, Operational.
                found[id] = new DiscoveredCanopenNode(id, (CanopenNmtState)(r.Data[0] & 0x7F));
                CanopenClient.Trace(ip, port, GuardRequest(id), r.ToBytes(), sw.ElapsedMilliseconds - sent[id], null,
                    id, null, null, "Upload");
            }
        }
        catch (Exception ex)
        {
            // A failure is traced once against node 1's request, and nodes found before it are
            // still returned.
            CanopenClient.Trace(ip, port, GuardRequest(1), [], sw.ElapsedMilliseconds,
                new CanopenResult.Error($"Scan failed: {ex.Message}"), 1, null, null, "Upload");
        }
        // The sorted dictionary returns nodes in ascending id order.
        return found.Values.ToArray();
    }

    private static CanFrame GuardRequest(byte nodeId) => new(0x700u + nodeId, new byte[1], Rtr: true);
}
