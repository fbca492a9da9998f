using System.Globalization;
using System.Text;
using FieldbusAnalyzer.Infrastructure.Database;

namespace FieldbusAnalyzer.Infrastructure.Csv;

/// <summary>
/// Writes alarms and log entries as CSV (UTF-8 with BOM, so spreadsheet programs pick the
/// encoding). A field holding the separator, a quote or a line break is quoted, with its quotes
/// doubled. Times are local, as the grids show them.
/// </summary>
public static class CsvExporter
{
    public static void ExportAlarms(IEnumerable<AlarmEvent> alarms, string path, string separator)
        => Write(path, separator,
            ["Time", "Protocol", "Device", "Tag", "Level", "Value", "Message", "Acknowledged"],
            alarms.Select(a => new[] { Time(a.Timestamp), a.Protocol, a.DeviceId, a.Tag, a.Level, a.Value, a.Message,
                                       a.Acknowledged ? "yes" : "no" }));

    public static void ExportLogEntries(IEnumerable<LogEntry> entries, string path, string separator)
        => Write(path, separator,
            ["Time", "Protocol", "Device", "Tag", "Value", "Error", "Message"],
            entries.Select(e => new[] { Time(e.Timestamp), e.Protocol, e.DeviceId, e.Tag, e.Value,
                                        e.IsError ? "yes" : "no", e.Message ?? "" }));

    private static string Time(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime
        .ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    private static void Write(string path, string sep, string[] header, IEnumerable<string[]> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows.Prepend(header))
            sb.AppendJoin(sep, row.Select(f => Quote(f, sep))).Append("\r\n");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    private static string Quote(string field, string sep)
        => field.Contains(sep) || field.IndexOfAny(['"', '\r', '\n']) >= 0
            ? "\"" + field.Replace("\"", "\"\"") + "\""
            : field;
}
