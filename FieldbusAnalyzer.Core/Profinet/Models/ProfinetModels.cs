/*
 * Maps Profinet area enum values to S7 area code bytes and data-type enum values to their width in
 * bytes, both as extension methods. Area values with no case get the same code as DB, and data
 * types with no case are sized as one byte.
 */
using System;

namespace FieldbusAnalyzer.Core.Profinet.Models
{
    public static class ProfinetAreaExtensions
    {
        /// <summary>
        /// S7 协议中的 Area Code；未知区域按 DB 处理。
        /// </summary>
        public static byte S7Code(this ProfinetArea area)
        {
            switch (area)
            {
                // Input, Output, Merker and DB take the consecutive codes 0x81 to 0x84, while
                // Counter and Timer use 0x1C and 0x1D.
                case ProfinetArea.Input:
                    return 0x81;
                case ProfinetArea.Output:
                    return 0x82;
                case ProfinetArea.Merker:
                    return 0x83;
                case ProfinetArea.DB:
                    return 0x84;
                case ProfinetArea.Counter:
                    return 0x1C;
                case ProfinetArea.Timer:
                    return 0x1D;
                default:
                    return 0x84;
            }
        }
    }

    public static class ProfinetDataTypeExtensions
    {
        public static int SizeBytes(this ProfinetDataType dt)
        {
            switch (dt)
            {
                // Bool is sized as a whole byte here, not as a single bit.
                case ProfinetDataType.Bool:
                case ProfinetDataType.Byte:
                case ProfinetDataType.Char:
                    return 1;
                case ProfinetDataType.Word:
                case ProfinetDataType.Int:
                case ProfinetDataType.UInt:
                // Date is grouped with the 2-byte types, while Time falls under the 4-byte types.
                case ProfinetDataType.Date:
                    return 2;
                case ProfinetDataType.DWord:
                case ProfinetDataType.DInt:
                case ProfinetDataType.UDInt:
                case ProfinetDataType.Real:
                case ProfinetDataType.Time:
                    return 4;
                case ProfinetDataType.LWord:
                case ProfinetDataType.LInt:
                case ProfinetDataType.ULInt:
                case ProfinetDataType.LReal:
                    return 8;
                // Unlisted types get the same one-byte size as Bool, Byte and Char.
                default:
                    return 1;
            }
        }
    }
}
