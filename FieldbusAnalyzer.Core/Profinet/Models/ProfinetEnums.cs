namespace FieldbusAnalyzer.Core.Profinet.Models
{
    /// <summary>Memory areas that AddressLabel names; Record is a Profinet record read by slot.</summary>
    public enum ProfinetArea { DB, Input, Output, Merker, Timer, Counter, Record }

    public enum ProfinetDataType
    {
        Bit, Bool, Byte, Char, Word, Int, UInt, DWord, DInt, UDInt, Real, Time, Date,
        LWord, LInt, ULInt, LReal, String, Raw
    }

    public enum ProfinetIoType { Input, Output, InputOutput }

    /// <summary>Direct: the PLC itself; Gateway: a gateway reached by station address.</summary>
    public enum ProfinetConnectionType { Direct, Gateway }
}
