/*
 * Describes one data point on a device: where it lives, its type and element count, and how to
 * scale and show its value. DataSizeBytes gives the byte length to read, and AddressLabel writes
 * the location as a text address.
 */
using System;

namespace FieldbusAnalyzer.Core.Profinet.Models
{
    public record ProfinetModule
    {
        public string Id { get; init; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public ProfinetArea Area { get; set; }
        public int DbNumber { get; set; } = 1;
        public int ByteOffset { get; set; } = 0;
        public int BitOffset { get; set; } = 0;
        public int ArraySize { get; set; } = 1;
        public int Slot { get; set; } = 0;
        public int Subslot { get; set; } = 1;
        public int RecordIndex { get; set; } = 0;
        public ProfinetDataType DataType { get; set; } = ProfinetDataType.Word;
        public ProfinetIoType IoType { get; set; }
        public double Scale { get; set; } = 1.0;
        public double Offset { get; set; } = 0.0;
        public string Unit { get; set; } = "";
        public double GaugeMin { get; set; } = 0;
        public double GaugeMax { get; set; } = 100;
        public double? ThresholdWarn { get; set; }
        public double? ThresholdAlarm { get; set; }
        public bool AlarmOnChange { get; set; }

        /// <summary>
        /// String and Raw take ArraySize as the byte count; other types multiply the per-element
        /// size by ArraySize, so a 2-byte type with ArraySize 4 gives 8.
        /// </summary>
        public int DataSizeBytes() => DataType == ProfinetDataType.String || DataType == ProfinetDataType.Raw
            ? ArraySize
            : DataType.SizeBytes() * ArraySize;

        /// <summary>
        /// Only Bit values get a .BitOffset suffix. Record shows the index as four uppercase hex
        /// digits, so slot 1, subslot 1, index 32 gives Slot1/Sub1/Idx0x0020. Any other area yields
        /// an empty string.
        /// </summary>
        public string AddressLabel => Area switch
        {
            ProfinetArea.DB     => $"DB{DbNumber}.DBB{ByteOffset}" + (DataType == ProfinetDataType.Bit ? $".{BitOffset}" : ""),
            ProfinetArea.Input  => $"I{ByteOffset}" + (DataType == ProfinetDataType.Bit ? $".{BitOffset}" : ""),
            ProfinetArea.Output => $"Q{ByteOffset}" + (DataType == ProfinetDataType.Bit ? $".{BitOffset}" : ""),
            ProfinetArea.Merker => $"M{ByteOffset}" + (DataType == ProfinetDataType.Bit ? $".{BitOffset}" : ""),
            ProfinetArea.Timer  => $"T{ByteOffset}",
            ProfinetArea.Counter=> $"C{ByteOffset}",
            ProfinetArea.Record => $"Slot{Slot}/Sub{Subslot}/Idx0x{RecordIndex:X4}",
            _ => ""
        };
    }
}
