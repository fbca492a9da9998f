/*
 * Wraps a PDU into a serial RTU frame (unit byte, PDU, CRC) and unwraps it again, returning null
 * when the CRC does not match. Both directions share the Modbus CRC-16 routine, which covers the
 * unit byte and the PDU and is stored low byte first.
 */
using System;

namespace FieldbusAnalyzer.Core.Modbus;

public static class ModbusRtu
{
    public static byte[] BuildFrame(int unitId, byte[] pdu)
    {
        var frame = new byte[1 + pdu.Length + 2];
        frame[0] = (byte)unitId;
        pdu.CopyTo(frame, 1);
        var crc = ComputeCrc(frame, 1 + pdu.Length);
        frame[frame.Length - 2] = (byte)(crc & 0xFF);
        frame[frame.Length - 1] = (byte)(crc >> 8);
        return frame;
    }

    public static byte[]? ExtractPdu(byte[] frame)
    {
        // Four bytes is the smallest frame holding a unit byte, a function code and the CRC; the
        // unit byte itself is not checked.
        if (frame.Length < 4) return null;
        var crc = ComputeCrc(frame, frame.Length - 2);
        var got = (ushort)((frame[frame.Length - 1] << 8) | frame[frame.Length - 2]);
        if (crc != got) return null;
        return frame[1..^2];
    }

    private static ushort ComputeCrc(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (var i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (var j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
