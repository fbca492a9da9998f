namespace FieldbusAnalyzer.Infrastructure.Database;

/// <summary>A stored alarm; Timestamp is UTC Unix milliseconds.</summary>
public class AlarmEvent
{
    public long Id { get; set; }
    public long Timestamp { get; set; }
    public string Protocol { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Tag { get; set; } = "";
    /// <summary>WARN, ALARM, CHANGE or CONNECTION.</summary>
    public string Level { get; set; } = "";
    public string Value { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Acknowledged { get; set; }
}

/// <summary>One recorded reading of a session; Timestamp is UTC Unix milliseconds.</summary>
public class LogEntry
{
    public long Id { get; set; }
    public long SessionId { get; set; }
    public long Timestamp { get; set; }
    public string Protocol { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Value { get; set; } = "";
    public bool IsError { get; set; }
    public string? Message { get; set; }
}

/// <summary>A recording session with its entry count; times are local, EndTime null while recording.</summary>
public class LogSession
{
    public long Id { get; set; }
    public string Protocol { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public int EntryCount { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}
