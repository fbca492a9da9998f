/*
 * Exercises AppDatabase on a fresh file in a temporary directory per test: alarm insert, listing,
 * acknowledge, delete and clear, then recording sessions with log entries, location, end time and
 * deletion. The final reopen of the same file shows the data is persisted and not only held in
 * memory.
 */
using FieldbusAnalyzer.Infrastructure.Database;

namespace FieldbusAnalyzer.Tests.Infrastructure;

public sealed class AppDatabaseTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, and Dispose closes the database before deleting
    /// the directory, since the file may still be held open.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fba_db_").FullName;
    private readonly AppDatabase _db;

    public AppDatabaseTests() => _db = new AppDatabase(Path.Combine(_dir, "fieldbus.db"));

    public void Dispose() { _db.Dispose(); Directory.Delete(_dir, true); }

    /// <summary>
    /// The message holds an apostrophe and double quotes, and the test checks it comes back
    /// unchanged.
    /// </summary>
    private long Alarm(long ts, string tag) => _db.InsertAlarm(new AlarmEvent
        { Timestamp = ts, Protocol = "Modbus", DeviceId = "d1", Tag = tag, Level = "WARN", Value = "1", Message = "it's \"hot\"" });

    [Fact]
    public void Alarms_AreInsertedAcknowledgedDeletedAndCleared()
    {
        var a = Alarm(1000, "a"); var b = Alarm(2000, "b"); Alarm(3000, "c");
        // The first argument says whether acknowledged alarms are included and the second caps the
        // count; results come newest first by timestamp.
        var open = _db.GetAlarms(false, 10);
        Assert.Equal(["c", "b", "a"], open.Select(x => x.Tag));
        Assert.Equal("it's \"hot\"", open[2].Message);
        Assert.Single(_db.GetAlarms(false, 1));

        // Acknowledging hides alarm a from the open list, but it stays in the full list with
        // Acknowledged set.
        _db.AcknowledgeAlarm(a);
        Assert.Equal(["c", "b"], _db.GetAlarms(false, 10).Select(x => x.Tag));
        Assert.True(_db.GetAlarms(true, 10).Single(x => x.Id == a).Acknowledged);

        _db.DeleteAlarm(b);
        Assert.Equal(["c", "a"], _db.GetAlarms(true, 10).Select(x => x.Tag));
        _db.AcknowledgeAllAlarms();
        Assert.Empty(_db.GetAlarms(false, 10));
        _db.ClearAlarms();
        Assert.Empty(_db.GetAlarms(true, 10));
    }

    [Fact]
    public void RecordingSession_KeepsEntriesLocationAndSummary()
    {
        var s = _db.StartSession("BACnet", "AHU 1");
        var other = _db.StartSession("BACnet", "AHU 2");
        _db.InsertLogEntry(new LogEntry { SessionId = s, Timestamp = 5, Protocol = "BACnet", DeviceId = "d", Tag = "T", Value = "21.5" });
        _db.InsertLogEntry(new LogEntry { SessionId = s, Timestamp = 6, Protocol = "BACnet", DeviceId = "d", Tag = "T", Value = "timeout", IsError = true, Message = "timeout" });
        _db.InsertLogEntry(new LogEntry { SessionId = other, Timestamp = 7, Protocol = "BACnet", DeviceId = "e", Tag = "T", Value = "1" });
        // Only session s gets a location and an end time, so the later session keeps nulls for
        // both.
        _db.UpdateSessionLocation(s, 48.1, 11.5);
        _db.EndSession(s);

        var summaries = _db.GetSessionSummaries(10);
        // The session started last is listed first, and EntryCount counts only that session's own
        // entries.
        Assert.Equal([other, s], summaries.Select(x => x.Id));
        Assert.Equal(("AHU 1", 2, 48.1, 11.5), (summaries[1].DeviceName, summaries[1].EntryCount, summaries[1].Latitude, summaries[1].Longitude));
        Assert.NotNull(summaries[1].EndTime);
        Assert.Null(summaries[0].EndTime);
        Assert.Null(summaries[0].Latitude);

        var entries = _db.GetLogEntries(s, 10);
        // Log entries come back oldest first, and a missing Message stays null rather than empty.
        Assert.Equal(["21.5", "timeout"], entries.Select(e => e.Value));
        Assert.Equal((false, null, true, "timeout"), (entries[0].IsError, entries[0].Message, entries[1].IsError, entries[1].Message));
        Assert.Single(_db.GetLogEntries(s, 1));

        _db.DeleteSession(s);
        Assert.Empty(_db.GetLogEntries(s, 10));
        using var reopened = new AppDatabase(Path.Combine(_dir, "fieldbus.db"));
        // After reopening, only the other session remains, still with its one entry.
        Assert.Equal(1, reopened.GetSessionSummaries(10).Single().EntryCount);
    }
}
