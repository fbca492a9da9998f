/*
 * Exports trace frames to a pcap file and parses it back byte by byte. A TCP frame becomes a
 * request and a response packet, and a timed-out UDP frame becomes its request alone, giving three
 * records. The packets carry Ethernet, IPv4 and TCP or UDP headers, checked at fixed offsets: 14
 * bytes of Ethernet, 20 of IPv4, so a TCP payload starts at 54.
 */
using System.Buffers.Binary;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Infrastructure.Pcap;

namespace FieldbusAnalyzer.Tests.Infrastructure;

public class PcapExporterTests
{
    [Fact]
    public void Export_WritesRequestAndResponsePacketsThatReadBack()
    {
        byte[] req = [0, 1, 0, 0, 0, 6, 1, 3, 0, 0, 0, 1], resp = [0, 1, 0, 0, 0, 5, 1, 3, 2, 0, 42];
        var path = Path.GetTempFileName();
        try
        {
            PcapExporter.Export([
                new TraceFrame(1_700_000_000_123, "127.0.0.1", 502, req, resp, 5, Protocol: "Modbus"),
                new TraceFrame(1_700_000_001_000, "127.0.0.2", 47808, [0x81, 0x0B, 0, 8], [], 0, true, "timeout", Protocol: "BACnet"),
            ], path);
            var b = File.ReadAllBytes(path);
            // The global header is little-endian, and link type 1 at offset 20 is Ethernet.
            Assert.Equal(0xA1B2C3D4u, U32(b, 0));
            Assert.Equal(1u, U32(b, 20));

            var p = Records(b);
            Assert.Equal(3, p.Count);
            // A timestamp of 1_700_000_000_123 ms splits into 1_700_000_000 s and 123 ms = 123_000
            // µs.
            Assert.Equal((1_700_000_000u, 123_000u), (p[0].Sec, p[0].Usec));
            // The response is stamped at request time plus the 5 ms latency: 123 + 5 = 128 ms,
            // 128_000 µs.
            Assert.Equal(128_000u, p[1].Usec);

            var (r, s, u) = (p[0].Data, p[1].Data, p[2].Data);
            Assert.Equal(0x0800, BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(12)));
            // The IPv4 total length is 20 bytes of IP header, 20 of TCP and the 12-byte payload.
            Assert.Equal(20 + 20 + req.Length, BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(16)));
            Assert.Equal(0xFFFF, HeaderSum(r));
            // Offset 23 is the IPv4 protocol byte, 6 for TCP, and offset 36 is the destination
            // port of the request.
            Assert.Equal((6, 502), (r[23], BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(36))));
            Assert.Equal(req, r[54..]);

            // In the response the device port 502 moves to the source port at offset 34.
            Assert.Equal(502, BinaryPrimitives.ReadUInt16BigEndian(s.AsSpan(34)));
            Assert.Equal(resp, s[54..]);
            // The response acknowledges the request's bytes.
            Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(38)) + (uint)req.Length, BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(42)));
            Assert.Equal(0xFFFF, HeaderSum(s));

            // The UDP length at offset 38 is 8 header bytes plus the 4-byte request, 12; no
            // response packet follows, so a frame with an empty response adds one record.
            Assert.Equal((17, 47808, 12), (u[23], BinaryPrimitives.ReadUInt16BigEndian(u.AsSpan(36)), BinaryPrimitives.ReadUInt16BigEndian(u.AsSpan(38))));
            // Bytes 30 to 33 are the IPv4 destination address, taken from the frame's IP.
            Assert.Equal([127, 0, 0, 2], u[30..34]);
            Assert.Equal(0xFFFF, HeaderSum(u));
        }
        finally { File.Delete(path); }
    }

    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    private static List<(uint Sec, uint Usec, byte[] Data)> Records(byte[] b)
    {
        var list = new List<(uint, uint, byte[])>();
        // Each record has a 16-byte header whose third field, at +8, is the captured length, so
        // the next record starts 16 + that length bytes on.
        for (int at = 24; at < b.Length; at += 16 + (int)U32(b, at + 8))
            list.Add((U32(b, at), U32(b, at + 4), b[(at + 16)..(at + 16 + (int)U32(b, at + 8))]));
        return list;
    }

    /// <summary>Ones' complement sum of the IPv4 header, checksum included: 0xFFFF when right.</summary>
    private static int HeaderSum(byte[] pkt)
    {
        int sum = 0;
        // The IPv4 header is the 20 bytes from offset 14 to 33, summed as big-endian 16-bit words.
        for (int i = 14; i < 34; i += 2) sum += pkt[i] << 8 | pkt[i + 1];
        while (sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return sum;
    }
}
