using FieldbusAnalyzer.Core.Modbus;

namespace FieldbusAnalyzer.Tests.Modbus;

public class ModbusRtuTests
{
    [Fact]
    public void BuildsFrameAndRefusesBadCrc()
    {
        byte[] pdu = [3, 0, 0, 0, 10];
        var frame = ModbusRtu.BuildFrame(1, pdu);
        // Read 10 holding registers from unit 1: the CRC goes low byte first.
        Assert.Equal([1, 3, 0, 0, 0, 10, 0xC5, 0xCD], frame);
        Assert.Equal(pdu, ModbusRtu.ExtractPdu(frame));
        frame[3] ^= 1;
        Assert.Null(ModbusRtu.ExtractPdu(frame));
    }
}
