/*
 * Writes alarms and log entries to CSV files with a chosen separator and reads the text back to
 * check the header and the quoting rules. A field is quoted only when it holds the current
 * separator, a double quote or a line break, and quotes inside it are doubled.
 */
using FieldbusAnalyzer.Infrastructure.Csv;
using FieldbusAnalyzer.Infrastructure.Database;

namespace FieldbusAnalyzer.Tests.Infrastructure;

public class CsvExporterTests
{
    [Fact]
    public void Export_QuotesFieldsHoldingSeparatorQuoteOrLineBreak()
    {
        var path = Path.GetTempFileName();
        try
        {
            CsvExporter.ExportAlarms([new AlarmEvent { Protocol = "Modbus", DeviceId = "d;1", Tag = "a,b", Level = "ALARM",
                Value = "say \"hi\"", Message = "one\ntwo" }], path, ";");
            var lines = File.ReadAllText(path).Split("\r\n");
            Assert.Equal("Time;Protocol;Device;Tag;Level;Value;Message;Acknowledged", lines[0]);
            Assert.EndsWith(";Modbus;\"d;1\";a,b;ALARM;\"say \"\"hi\"\"\";\"one\ntwo\";no", lines[1]);

            CsvExporter.ExportLogEntries([new LogEntry { Protocol = "CANopen", DeviceId = "n;1", Tag = "T", Value = "1,5" }], path, ",");
            // With a comma separator "n;1" needs no quotes while "1,5" does, and the empty Message
            // leaves a trailing separator.
            Assert.EndsWith(",CANopen,n;1,T,\"1,5\",no,", File.ReadAllText(path).Split("\r\n")[1]);
        }
        finally { File.Delete(path); }
    }
}
