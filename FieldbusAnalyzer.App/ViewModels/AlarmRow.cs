using FieldbusAnalyzer.Infrastructure.Database;

namespace FieldbusAnalyzer.App.ViewModels;

/// <summary>One row of the alarm grid.</summary>
public class AlarmRow
{
    public long   Id           { get; }
    public string Time         { get; }
    public string Protocol     { get; }
    public string DeviceId     { get; }
    public string Tag          { get; }
    public string Level        { get; }
    public string Value        { get; }
    public string Message      { get; }
    public bool   Acknowledged { get; }

    public AlarmRow(AlarmEvent e)
    {
        Id           = e.Id;
        // Stored time is Unix milliseconds; it is shown in the machine's local time zone.
        Time         = DateTimeOffset.FromUnixTimeMilliseconds(e.Timestamp).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        Protocol     = e.Protocol;
        DeviceId     = e.DeviceId;
        Tag          = e.Tag;
        Level        = e.Level;
        Value        = e.Value;
        Message      = e.Message;
        Acknowledged = e.Acknowledged;
    }
}
