/*
 * Keeps alarms, recording sessions and their entries in one SQLite file. The constructor opens the
 * connection and creates any missing tables. Each public method builds parameterized SQL and
 * passes it to Execute, Scalar or Query, and each of those takes _lock around the whole command,
 * so calls from different threads run one at a time. Timestamps are stored as UTC Unix
 * milliseconds. Session times come back as local DateTime values. Each insert returns its new row
 * id from the same command.
 */
using Microsoft.Data.Sqlite;

namespace FieldbusAnalyzer.Infrastructure.Database;

/// <summary>
/// Alarms and recording sessions in one SQLite file. Polling threads and the UI share the one
/// connection, so every call takes a lock. All values go in as parameters.
/// </summary>
public sealed class AppDatabase : IDisposable
{
    /// <summary>
    /// The one connection every command runs on; it is only used while _lock is held.
    /// </summary>
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Held by Execute, Scalar, Query and Dispose.
    /// </summary>
    private readonly object _lock = new();

    public AppDatabase(string path)
    {
        // No pooling, so Dispose really closes the file.
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        // Must be open before the schema script below, which runs as a command on this connection.
        _conn.Open();
        // IF NOT EXISTS lets this run on every start against an existing file without changing its
        // data. The index on (session_id, id) matches the session filter and id order in
        // GetLogEntries, and the per-session COUNT in GetSessionSummaries.
        Execute("""
            CREATE TABLE IF NOT EXISTS alarms (
                id INTEGER PRIMARY KEY AUTOINCREMENT, timestamp INTEGER NOT NULL, protocol TEXT NOT NULL,
                device_id TEXT NOT NULL, tag TEXT NOT NULL, level TEXT NOT NULL, value TEXT NOT NULL,
                message TEXT NOT NULL, acknowledged INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS log_sessions (
                id INTEGER PRIMARY KEY AUTOINCREMENT, protocol TEXT NOT NULL, device_name TEXT NOT NULL,
                start_time INTEGER NOT NULL, end_time INTEGER, latitude REAL, longitude REAL);
            CREATE TABLE IF NOT EXISTS log_entries (
                id INTEGER PRIMARY KEY AUTOINCREMENT, session_id INTEGER NOT NULL, timestamp INTEGER NOT NULL,
                protocol TEXT NOT NULL, device_id TEXT NOT NULL, tag TEXT NOT NULL, value TEXT NOT NULL,
                is_error INTEGER NOT NULL, message TEXT);
            CREATE INDEX IF NOT EXISTS ix_log_entries_session ON log_entries(session_id, id);
            """);
    }

    // ── Alarms ───────────────────────────────────────────────────────────────

    public long InsertAlarm(AlarmEvent a) => Scalar(
        "INSERT INTO alarms (timestamp, protocol, device_id, tag, level, value, message, acknowledged) " +
        "VALUES ($ts, $p, $d, $t, $l, $v, $m, $ack); SELECT last_insert_rowid();",
        ("$ts", a.Timestamp), ("$p", a.Protocol), ("$d", a.DeviceId), ("$t", a.Tag), ("$l", a.Level),
        ("$v", a.Value), ("$m", a.Message), ("$ack", a.Acknowledged));

    /// <summary>Newest first.</summary>
    public List<AlarmEvent> GetAlarms(bool includeAcknowledged, int limit) => Query(
        "SELECT id, timestamp, protocol, device_id, tag, level, value, message, acknowledged FROM alarms " +
        "WHERE $all OR acknowledged = 0 ORDER BY timestamp DESC, id DESC LIMIT $limit",
        r => new AlarmEvent
        {
            Id = r.GetInt64(0), Timestamp = r.GetInt64(1), Protocol = r.GetString(2), DeviceId = r.GetString(3),
            Tag = r.GetString(4), Level = r.GetString(5), Value = r.GetString(6), Message = r.GetString(7),
            Acknowledged = r.GetBoolean(8)
        },
        ("$all", includeAcknowledged), ("$limit", limit));

    /// <summary>
    /// An id that matches no row changes nothing and raises no error.
    /// </summary>
    public void AcknowledgeAlarm(long id) => Execute("UPDATE alarms SET acknowledged = 1 WHERE id = $id", ("$id", id));
    /// <summary>
    /// Only rows not yet acknowledged are rewritten.
    /// </summary>
    public void AcknowledgeAllAlarms() => Execute("UPDATE alarms SET acknowledged = 1 WHERE acknowledged = 0");
    public void DeleteAlarm(long id) => Execute("DELETE FROM alarms WHERE id = $id", ("$id", id));
    public void ClearAlarms() => Execute("DELETE FROM alarms");

    // ── Recording sessions ───────────────────────────────────────────────────

    /// <summary>Opens a session now and returns its id.</summary>
    public long StartSession(string protocol, string deviceName) => Scalar(
        "INSERT INTO log_sessions (protocol, device_name, start_time) VALUES ($p, $d, $ts); SELECT last_insert_rowid();",
        ("$p", protocol), ("$d", deviceName), ("$ts", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

    /// <summary>
    /// end_time stays NULL until this runs, and GetSessionSummaries reads that as a null EndTime.
    /// Calling it again overwrites the time.
    /// </summary>
    public void EndSession(long sessionId) => Execute(
        "UPDATE log_sessions SET end_time = $ts WHERE id = $id",
        ("$ts", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$id", sessionId));

    /// <summary>
    /// Both columns stay NULL until this runs; the summaries map NULL to null coordinates.
    /// </summary>
    public void UpdateSessionLocation(long sessionId, double latitude, double longitude) => Execute(
        "UPDATE log_sessions SET latitude = $lat, longitude = $lon WHERE id = $id",
        ("$lat", latitude), ("$lon", longitude), ("$id", sessionId));

    /// <summary>The newest sessions first, each with its entry count.</summary>
    public List<LogSession> GetSessionSummaries(int limit) => Query(
        "SELECT s.id, s.protocol, s.device_name, s.start_time, s.end_time, s.latitude, s.longitude, " +
        "(SELECT COUNT(*) FROM log_entries e WHERE e.session_id = s.id) FROM log_sessions s ORDER BY s.id DESC LIMIT $limit",
        r => new LogSession
        {
            Id = r.GetInt64(0), Protocol = r.GetString(1), DeviceName = r.GetString(2), StartTime = Local(r.GetInt64(3)),
            EndTime = r.IsDBNull(4) ? null : Local(r.GetInt64(4)),
            Latitude = r.IsDBNull(5) ? null : r.GetDouble(5),
            Longitude = r.IsDBNull(6) ? null : r.GetDouble(6),
            EntryCount = r.GetInt32(7)
        },
        ("$limit", limit));

    /// <summary>
    /// Converts stored UTC milliseconds to the local clock; for example, 0 is 1970-01-01 00:00 UTC,
    /// shown in the machine's time zone.
    /// </summary>
    private static DateTime Local(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;

    /// <summary>Deletes the session and its entries.</summary>
    public void DeleteSession(long sessionId) => Execute(
        "DELETE FROM log_entries WHERE session_id = $id; DELETE FROM log_sessions WHERE id = $id", ("$id", sessionId));

    /// <summary>
    /// No foreign key is declared on session_id, so the id is stored as given.
    /// </summary>
    public long InsertLogEntry(LogEntry e) => Scalar(
        "INSERT INTO log_entries (session_id, timestamp, protocol, device_id, tag, value, is_error, message) " +
        "VALUES ($s, $ts, $p, $d, $t, $v, $err, $m); SELECT last_insert_rowid();",
        ("$s", e.SessionId), ("$ts", e.Timestamp), ("$p", e.Protocol), ("$d", e.DeviceId), ("$t", e.Tag),
        ("$v", e.Value), ("$err", e.IsError), ("$m", e.Message));

    /// <summary>The session's entries in the order they were recorded.</summary>
    public List<LogEntry> GetLogEntries(long sessionId, int limit) => Query(
        "SELECT id, session_id, timestamp, protocol, device_id, tag, value, is_error, message FROM log_entries " +
        "WHERE session_id = $id ORDER BY id LIMIT $limit",
        r => new LogEntry
        {
            Id = r.GetInt64(0), SessionId = r.GetInt64(1), Timestamp = r.GetInt64(2), Protocol = r.GetString(3),
            DeviceId = r.GetString(4), Tag = r.GetString(5), Value = r.GetString(6), IsError = r.GetBoolean(7),
            Message = r.IsDBNull(8) ? null : r.GetString(8)
        },
        ("$id", sessionId), ("$limit", limit));

    public void Dispose()
    {
        // Taking the lock waits for any running command to finish before the connection closes.
        lock (_lock) _conn.Dispose();
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        // The caller holds _lock and disposes the command.
        var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull.Value, so a null LogEntry.Message is stored as SQL NULL.
        // Booleans such as $all in GetAlarms bind as 1 or 0, so true makes that WHERE clause match
        // every row.
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// For statements that return no rows.
    /// </summary>
    private void Execute(string sql, params (string, object?)[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the first column of the first result row. For the inserts, that row comes from the
    /// trailing SELECT last_insert_rowid(), so the value is the new id.
    /// </summary>
    private long Scalar(string sql, params (string, object?)[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            // The cast expects the SQL to produce a row holding an integer.
            return (long)cmd.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// Calls map once per row while the reader is on that row. The lock stays held until every row
    /// has been read.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            // The reader is disposed before the lock is released.
            using var reader = cmd.ExecuteReader();
            var list = new List<T>();
            while (reader.Read()) list.Add(map(reader));
            // Empty when no rows match.
            return list;
        }
    }
}
