using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using FieldbusAnalyzer.Core.Common;

namespace FieldbusAnalyzer.Infrastructure.Pcap;

/// <summary>
/// Writes traced frames as a classic pcap file (Ethernet link type) for Wireshark. Each frame
/// becomes a request packet from this host to the frame's Ip:Port at its Timestamp and, when
/// there is a response, a packet back at Timestamp + LatencyMs: UDP for BACnet, TCP with running
/// sequence numbers per connection for the other protocols, so the dissectors pick them up by port.
/// </summary>
public static class PcapExporter
{
    private const ushort LocalPort = 49152;
    private static readonly byte[] HostMac = [0x02, 0, 0, 0, 0, 0x01];
    private static readonly byte[] PeerMac = [0x02, 0, 0, 0, 0, 0x02];

    public static void Export(IEnumerable<TraceFrame> frames, string path)
    {
        using var w = new BinaryWriter(File.Create(path));
        // Global header, little-endian: magic, version 2.4, zone, sigfigs, snaplen, LINKTYPE_ETHERNET.
        w.Write(0xA1B2C3D4u); w.Write((ushort)2); w.Write((ushort)4);
        w.Write(0); w.Write(0u); w.Write(65535u); w.Write(1u);

        IPAddress? hostIp = null;
        // Next sequence numbers per TCP connection (peer ip:port): this host's and the peer's.
        var seqs = new Dictionary<string, (uint Host, uint Peer)>();
        foreach (var f in frames)
        {
            var peer = IPAddress.TryParse(f.Ip, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
                ? ip : IPAddress.Loopback;
            var local = IPAddress.IsLoopback(peer) ? IPAddress.Loopback : hostIp ??= HostAddress();
            bool udp = f.Protocol.StartsWith("BACnet", StringComparison.OrdinalIgnoreCase);
            var key = $"{peer}:{f.Port}";
            var (hostSeq, peerSeq) = seqs.GetValueOrDefault(key, (1u, 1u));
            var req = f.RequestBytes ?? [];
            var resp = f.ResponseBytes ?? [];

            WriteRecord(w, f.Timestamp, Packet(HostMac, PeerMac, local, peer, LocalPort, (ushort)f.Port, udp, hostSeq, peerSeq, req));
            hostSeq += (uint)req.Length;
            if (resp.Length > 0)
            {
                WriteRecord(w, f.Timestamp + f.LatencyMs, Packet(PeerMac, HostMac, peer, local, (ushort)f.Port, LocalPort, udp, peerSeq, hostSeq, resp));
                peerSeq += (uint)resp.Length;
            }
            seqs[key] = (hostSeq, peerSeq);
        }
    }

    private static void WriteRecord(BinaryWriter w, long unixMs, byte[] packet)
    {
        w.Write((uint)(unixMs / 1000)); w.Write((uint)(unixMs % 1000 * 1000));
        w.Write((uint)packet.Length); w.Write((uint)packet.Length);
        w.Write(packet);
    }

    /// <summary>Ethernet + IPv4 + TCP (PSH, ACK) or UDP + payload, with lengths and checksums set.</summary>
    private static byte[] Packet(byte[] srcMac, byte[] dstMac, IPAddress src, IPAddress dst, ushort srcPort, ushort dstPort,
        bool udp, uint seq, uint ack, byte[] payload)
    {
        int l4Len = (udp ? 8 : 20) + payload.Length;
        var p = new byte[14 + 20 + l4Len];
        dstMac.CopyTo(p, 0); srcMac.CopyTo(p, 6);
        p[12] = 0x08; // EtherType IPv4

        var ipH = p.AsSpan(14, 20);
        ipH[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(ipH[2..], (ushort)(20 + l4Len));
        ipH[6] = 0x40; // don't fragment
        ipH[8] = 64;   // TTL
        ipH[9] = (byte)(udp ? 17 : 6);
        src.GetAddressBytes().CopyTo(ipH[12..]);
        dst.GetAddressBytes().CopyTo(ipH[16..]);
        BinaryPrimitives.WriteUInt16BigEndian(ipH[10..], Checksum(ipH, 0));

        var l4 = p.AsSpan(34);
        BinaryPrimitives.WriteUInt16BigEndian(l4, srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(l4[2..], dstPort);
        int csumAt;
        if (udp)
        {
            BinaryPrimitives.WriteUInt16BigEndian(l4[4..], (ushort)l4Len);
            csumAt = 6;
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(l4[4..], seq);
            BinaryPrimitives.WriteUInt32BigEndian(l4[8..], ack);
            l4[12] = 0x50;  // header length 20
            l4[13] = 0x18;  // PSH, ACK
            BinaryPrimitives.WriteUInt16BigEndian(l4[14..], 65535);
            csumAt = 16;
        }
        payload.CopyTo(l4[(l4Len - payload.Length)..]);

        // Pseudo-header sum: addresses, protocol, layer-4 length.
        uint pseudo = Sum(ipH[12..20]) + ipH[9] + (uint)l4Len;
        var csum = Checksum(l4, pseudo);
        BinaryPrimitives.WriteUInt16BigEndian(l4[csumAt..], udp && csum == 0 ? (ushort)0xFFFF : csum);
        return p;
    }

    private static uint Sum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        for (int i = 0; i + 1 < data.Length; i += 2) sum += (uint)(data[i] << 8 | data[i + 1]);
        if (data.Length % 2 == 1) sum += (uint)data[^1] << 8;
        return sum;
    }

    /// <summary>The Internet checksum (RFC 1071) of data plus an initial sum.</summary>
    private static ushort Checksum(ReadOnlySpan<byte> data, uint initial)
    {
        ulong sum = initial + (ulong)Sum(data);
        while (sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }

    /// <summary>This host's first IPv4 address that is up and not loopback, else loopback.</summary>
    private static IPAddress HostAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
        ?? IPAddress.Loopback;
}
