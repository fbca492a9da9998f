/*
 * Shared base for protocol view models that ties three panels to the application database and the
 * static protocol tracer: an alarm log, a live frame tracer and recorded log sessions. Subclasses
 * supply the protocol name and current device. After polling they call CheckConnectionLost,
 * CheckAlarmThresholds and RecordEntry, which write alarms and log entries through Db and refresh
 * the bound collections. Alarm edge detection relies on _activeAlarmKeys: a key is added when a
 * condition first trips and removed when it clears, so each condition fires once until it clears.
 * The constructor loads alarms and sessions at once, so App.Database must be ready before any
 * subclass is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using FieldbusAnalyzer.App.Localization;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.App.Services;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Infrastructure.Csv;
using FieldbusAnalyzer.Infrastructure.Database;
using FieldbusAnalyzer.Infrastructure.License;
using FieldbusAnalyzer.Infrastructure.Pcap;
using Microsoft.Win32;

namespace FieldbusAnalyzer.App.ViewModels;

public abstract class ProtocolViewModelBase : ObservableBase
{
    private string _statusText = "Ready";

    // ── Alarm tracking ───────────────────────────────────────────────────────

    protected readonly HashSet<string> _activeAlarmKeys = [];
    /// <summary>
    /// Last display value per itemId, used only for on-change alarms; it is kept apart from
    /// _recordLastValues so alarm detection and recording dedupe never share a baseline.
    /// </summary>
    protected readonly Dictionary<string, string> _alarmLastValues = [];

    private ObservableCollection<AlarmRow> _alarms = [];
    /// <summary>
    /// Recomputed by RefreshAlarms from the fetched batch, not maintained incrementally.
    /// </summary>
    private int _unacknowledgedAlarmCount;
    private AlarmRow? _selectedAlarm;

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public ObservableCollection<AlarmRow> Alarms
    {
        get => _alarms;
        set => SetProperty(ref _alarms, value);
    }

    public int UnacknowledgedAlarmCount
    {
        get => _unacknowledgedAlarmCount;
        set => SetProperty(ref _unacknowledgedAlarmCount, value);
    }

    public AlarmRow? SelectedAlarm
    {
        get => _selectedAlarm;
        set => SetProperty(ref _selectedAlarm, value);
    }

    public RelayCommand RefreshAlarmsCommand { get; }
    public RelayCommand AcknowledgeAlarmCommand { get; }
    public RelayCommand AcknowledgeAllCommand { get; }
    public RelayCommand DeleteAlarmCommand { get; }
    public RelayCommand ClearAlarmsCommand { get; }
    public RelayCommand ExportAlarmsCsvCommand { get; }

    /// <summary>
    /// Every instance, whatever its protocol, reads and writes the same database object.
    /// </summary>
    protected static AppDatabase Db => App.Database;

    // ── Protocol Tracer ──────────────────────────────────────────────────────

    private ObservableCollection<TracerFrameRow> _tracerFrames = [];
    private TracerFilter _tracerFilterMode;
    private DiagStats _stats = DiagStats.Empty;

    public ObservableCollection<TracerFrameRow> TracerFrames
    {
        get => _tracerFrames;
        set => SetProperty(ref _tracerFrames, value);
    }

    public TracerFilter TracerFilterMode
    {
        get => _tracerFilterMode;
        // SetProperty returns true only on an actual change, so reselecting the current filter
        // does not rebuild the list.
        set { if (SetProperty(ref _tracerFilterMode, value)) RefreshTracerFrames(); }
    }

    public DiagStats Stats { get => _stats; set => SetProperty(ref _stats, value); }

    /// <summary>
    /// Passes straight through to the static ProtocolTracer.Enabled, so toggling here changes
    /// tracing for every view model; only this instance raises the change notification.
    /// </summary>
    public bool TracerEnabled
    {
        get => ProtocolTracer.Enabled;
        set { ProtocolTracer.Enabled = value; OnPropertyChanged(); }
    }

    public RelayCommand ClearTracerCommand { get; }
    public RelayCommand ExportPcapCommand { get; }
    public RelayCommand SetTracerFilterAllCommand { get; }
    public RelayCommand SetTracerFilterSuccessCommand { get; }
    public RelayCommand SetTracerFilterErrorsCommand { get; }
    public RelayCommand ToggleTracerCommand { get; }

    protected ProtocolViewModelBase()
    {
        ClearTracerCommand = new RelayCommand(ClearTracer);
        ExportPcapCommand = new RelayCommand(ExportPcap);
        SetTracerFilterAllCommand    = new RelayCommand(() => TracerFilterMode = TracerFilter.All);
        SetTracerFilterSuccessCommand = new RelayCommand(() => TracerFilterMode = TracerFilter.Success);
        SetTracerFilterErrorsCommand = new RelayCommand(() => TracerFilterMode = TracerFilter.Errors);
        ToggleTracerCommand          = new RelayCommand(() => TracerEnabled = !TracerEnabled);

        // Every frame added to the shared tracer triggers a full rebuild of this instance's frame
        // list.
        ProtocolTracer.FrameAdded += OnTracerFrameAdded;

        RefreshAlarmsCommand = new RelayCommand(RefreshAlarms);
        AcknowledgeAlarmCommand = new RelayCommand(AcknowledgeAlarm);
        AcknowledgeAllCommand = new RelayCommand(AcknowledgeAll);
        DeleteAlarmCommand = new RelayCommand(DeleteAlarm);
        ClearAlarmsCommand = new RelayCommand(ClearAlarms);
        ExportAlarmsCsvCommand = new RelayCommand(ExportAlarmsCsv);
        StartRecordingCommand = new RelayCommand(StartRecording);
        StopRecordingCommand = new RelayCommand(StopRecording);
        RefreshSessionsCommand = new RelayCommand(RefreshSessions);
        DeleteSessionCommand = new RelayCommand(DeleteSession);
        ExportSessionCsvCommand = new RelayCommand(ExportSessionCsv);
        OpenSessionLocationCommand = new RelayCommand(OpenSessionLocation);

        // Both loads run during construction and touch only Db, not the abstract members.
        RefreshAlarms();
        RefreshSessions();
    }

    /// <summary>
    /// Loads at most 300 unacknowledged alarms and refills the existing collection in place, so
    /// bindings keep the same instance.
    /// </summary>
    protected void RefreshAlarms()
    {
        var events = Db.GetAlarms(includeAcknowledged: false, limit: 300);
        Alarms.Clear();
        foreach (var e in events)
            Alarms.Add(new AlarmRow(e));
        // Counted over the fetched batch, so the badge can never exceed 300.
        UnacknowledgedAlarmCount = events.Count(a => !a.Acknowledged);
    }

    private void AcknowledgeAlarm()
    {
        // With no selected row the command does nothing.
        if (SelectedAlarm == null) return;
        Db.AcknowledgeAlarm(SelectedAlarm.Id);
        RefreshAlarms();
    }

    private void AcknowledgeAll()
    {
        Db.AcknowledgeAllAlarms();
        RefreshAlarms();
    }

    private void DeleteAlarm()
    {
        if (SelectedAlarm == null) return;
        Db.DeleteAlarm(SelectedAlarm.Id);
        RefreshAlarms();
    }

    private void ClearAlarms()
    {
        if (MessageBox.Show("Clear all alarm events?", "Confirm",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        Db.ClearAlarms();
        // Resetting the edge state with the log lets conditions that are still tripped fire again
        // on the next check; _alarmLastValues is kept, so on-change baselines survive.
        _activeAlarmKeys.Clear();
        RefreshAlarms();
        StatusText = "Alarm log cleared";
    }

    private void ExportAlarmsCsv()
    {
        // Builds a file-name slug, e.g. "Modbus/TCP" becomes "modbus/tcp" and then "modbus_tcp";
        // spaces turn into underscores and dots are dropped.
        var protocol = ProtocolName.ToLowerInvariant().Replace("/", "_").Replace(" ", "_").Replace(".", "");
        var dlg = new SaveFileDialog
        {
            Title = "Export alarms to CSV",
            Filter = "CSV|*.csv|All files|*.*",
            FileName = $"{protocol}_alarms.csv",
        };
        if (dlg.ShowDialog() != true) return;
        // Same unacknowledged-only query as the grid but without the 300 cap, so the file can hold
        // more rows than are shown.
        var events = Db.GetAlarms(false, int.MaxValue);
        FieldbusAnalyzer.Infrastructure.Csv.CsvExporter.ExportAlarms(events, dlg.FileName, App.Prefs.CsvSeparator);
        StatusText = $"Exported {events.Count} alarms → {System.IO.Path.GetFileName(dlg.FileName)}";
    }

    private void OnTracerFrameAdded()
    {
        // TracerFrames is bound to the view, so the rebuild is queued on the UI dispatcher and not
        // awaited.
        Application.Current.Dispatcher.InvokeAsync(RefreshTracerFrames);
    }

    /// <summary>
    /// Rebuilds the whole list from the tracer's frames on each call; the filter affects only the
    /// rows, while Stats is always computed over all frames.
    /// </summary>
    private void RefreshTracerFrames()
    {
        var all = ProtocolTracer.Frames;
        var filtered = TracerFilterMode switch
        {
            TracerFilter.Success => all.Where(f => !f.IsError),
            TracerFilter.Errors  => all.Where(f =>  f.IsError),
            _                    => all.AsEnumerable()
        };
        TracerFrames.Clear();
        foreach (var f in filtered)
            TracerFrames.Add(new TracerFrameRow(f));
        Stats = DiagStats.Compute(all);
    }

    private void ClearTracer()
    {
        // Clears the shared tracer, so other view models lose their frames too on their next
        // refresh.
        ProtocolTracer.Clear();
        TracerFrames.Clear();
        Stats = DiagStats.Empty;
    }

    private void ExportPcap()
    {
        // Without the PCAP licence the user gets a status line and a dialog, and no file dialog
        // opens.
        if (!LicenseLimits.PcapAllowed)
        {
            StatusText = Loc.T("vm_PcapStatusText");
            MessageBox.Show(Loc.T("vm_PcapDialogMsg"), Loc.T("vm_ProRequired"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var all = ProtocolTracer.Frames;
        // An empty tracer is reported before any dialog is shown.
        if (all.Count == 0) { StatusText = "No tracer frames to export"; return; }

        var protocol = ProtocolName.ToLowerInvariant().Replace("/", "_").Replace(" ", "_").Replace(".", "");
        var dlg = new SaveFileDialog
        {
            Title    = "Export to PCAP (Wireshark)",
            Filter   = "PCAP files|*.pcap|All files|*.*",
            FileName = $"trace_{protocol}_{DateTime.Now:yyyyMMdd_HHmmss}.pcap",
        };
        if (dlg.ShowDialog() != true) return;
        // Exports every frame in the tracer, not just the rows the current filter shows.
        FieldbusAnalyzer.Infrastructure.Pcap.PcapExporter.Export(all, dlg.FileName);
        StatusText = $"Exported {all.Count} frame(s) → {System.IO.Path.GetFileName(dlg.FileName)}";
    }

    /// <summary>
    /// Fires an alarm: stores it in the database and refreshes the alarm grid.
    /// </summary>
    protected void FireAlarm(string deviceId, string tagName, string level, string value, string message)
    {
        // UTC Unix milliseconds, the same form TracerFrameRow turns back into local time.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var alarm = new AlarmEvent
        {
            Timestamp = now,
            Protocol = ProtocolName,
            DeviceId = deviceId,
            Tag = tagName,
            Level = level,
            Value = value,
            Message = message
        };

        // The insert runs synchronously on the calling thread, so the alarm is stored before the
        // grid refresh is queued.
        Db.InsertAlarm(alarm);
        // Update grid on UI thread without awaiting — fire and forget
        Application.Current.Dispatcher.InvokeAsync(RefreshAlarms);
        StatusText = $"⚠ {message}";
    }

    /// <summary>
    /// Checks connection-lost transition and fires an alarm if needed.
    /// </summary>
    protected void CheckConnectionLost(string deviceId, string deviceName,
        string connectionInfo, bool anySuccess, bool allErrors)
    {
        // One connection-lost key per device, independent of item threshold keys.
        var alarmKey = deviceId + "/CONN_LOST";

        if (allErrors)
        {
            // HashSet.Add returns false when the key exists, so three all-error polls in a row
            // fire one alarm; a poll with any success removes the key and the next all-error poll
            // fires again. When neither flag is set, the state is left unchanged.
            if (_activeAlarmKeys.Add(alarmKey))
                FireAlarm(deviceId, deviceName, "CONNECTION", "",
                    $"Connection lost: \"{deviceName}\" ({connectionInfo})");
            // If already active, don't re-fire
        }
        else if (anySuccess)
        {
            _activeAlarmKeys.Remove(alarmKey);
        }
    }

    /// <summary>
    /// Checks item value against thresholds and fires appropriate alarm.
    /// </summary>
    protected void CheckAlarmThresholds(string deviceId, string itemId, string itemName,
        bool isSuccess, string displayValue,
        double? thresholdWarn, double? thresholdAlarm, bool alarmOnChange, string unit = "")
    {
        // Failed reads neither fire, clear thresholds nor update the change baseline.
        if (!isSuccess) return;

        if (alarmOnChange)
        {
            // The first reading only seeds the baseline; later, "10" followed by "12" fires "Temp:
            // 10 → 12". Strings are compared, so a formatting change also counts as a change.
            if (_alarmLastValues.TryGetValue(itemId, out var lastValue) && lastValue != displayValue)
                FireAlarm(deviceId, itemName, "CHANGE", displayValue,
                    $"{itemName}: {lastValue} → {displayValue}");
            _alarmLastValues[itemId] = displayValue;
        }

        // Parses the first space-separated token, so "42.5 °C" gives 42.5; with invariant culture
        // and NumberStyles.Any, "1,234" gives 1234. Non-numeric values return here and leave
        // existing keys untouched.
        if (!double.TryParse(displayValue.Split(' ')[0],
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var num))
            return;

        var warnKey = deviceId + "/" + itemId + "/WARN";
        var alarmKey = deviceId + "/" + itemId + "/ALARM";

        // The alarm level takes precedence. With warn 50 and alarm 80, 60 fires WARN, then 85
        // fires ALARM and drops the warn key. Falling to 70 fires WARN again, but the ALARM key
        // stays, so 90 does not re-fire until the value first falls below 50.
        if (thresholdAlarm.HasValue && num >= thresholdAlarm.Value)
        {
            if (_activeAlarmKeys.Add(alarmKey))
            {
                // Dropping the warn key lets a later fall into the warning range fire a fresh
                // WARN.
                _activeAlarmKeys.Remove(warnKey);
                FireAlarm(deviceId, itemName, "ALARM", displayValue,
                    $"Alarm threshold ≥ {thresholdAlarm}: {displayValue}");
            }
        }
        else if (thresholdWarn.HasValue && num >= thresholdWarn.Value)
        {
            if (_activeAlarmKeys.Add(warnKey))
                FireAlarm(deviceId, itemName, "WARN", displayValue,
                    $"Warning threshold ≥ {thresholdWarn}: {displayValue}");
        }
        else
        {
            // Only a value below every configured threshold re-arms both levels.
            _activeAlarmKeys.Remove(alarmKey);
            _activeAlarmKeys.Remove(warnKey);
        }
    }

    // ── Recording ────────────────────────────────────────────────────────────

    private bool _isRecording;
    private bool _recordOnChangeOnly;
    private long? _activeSessionId;
    private int _sessionEntryCount;
    /// <summary>
    /// Latches the free-tier limit so the stop and its message happen once per session;
    /// StartRecording resets it.
    /// </summary>
    private bool _logLimitReached;
    private readonly Dictionary<string, string> _recordLastValues = [];
    private ObservableCollection<LogSession> _logSessions = [];
    private ObservableCollection<LogEntryRow> _logEntries = [];
    private LogSession? _selectedLogSession;

    public bool IsRecording { get => _isRecording; set => SetProperty(ref _isRecording, value); }
    public bool RecordOnChangeOnly { get => _recordOnChangeOnly; set => SetProperty(ref _recordOnChangeOnly, value); }
    public ObservableCollection<LogSession> LogSessions { get => _logSessions; set => SetProperty(ref _logSessions, value); }
    public LogSession? SelectedLogSession
    {
        get => _selectedLogSession;
        // Selecting a session loads its entries; a null selection just empties the list.
        set { if (SetProperty(ref _selectedLogSession, value)) LoadLogEntries(value); }
    }
    public ObservableCollection<LogEntryRow> LogEntries { get => _logEntries; set => SetProperty(ref _logEntries, value); }

    public RelayCommand StartRecordingCommand { get; }
    public RelayCommand StopRecordingCommand { get; }
    public RelayCommand RefreshSessionsCommand { get; }
    public RelayCommand DeleteSessionCommand { get; }
    public RelayCommand ExportSessionCsvCommand { get; }
    public RelayCommand OpenSessionLocationCommand { get; }

    protected void StartRecording()
    {
        // Requires a current device, and a second start while recording is ignored.
        if (IsRecording || CurrentDeviceName == null) return;
        _recordLastValues.Clear();
        _sessionEntryCount = 0;
        _logLimitReached = false;
        // The session id returned by the database is the key for every later entry until
        // StopRecording.
        _activeSessionId = Db.StartSession(ProtocolName, CurrentDeviceName);
        IsRecording = true;
        StatusText = $"Recording started (session {_activeSessionId}){(RecordOnChangeOnly ? " — on-change only" : "")}";
        RefreshSessions();
        // Capture GPS position.
        _ = TagSessionLocationAsync(_activeSessionId.Value);
    }

    /// <summary>
    /// Runs after the session row exists; when no position is available, the session simply stays
    /// untagged.
    /// </summary>
    private async System.Threading.Tasks.Task TagSessionLocationAsync(long sessionId)
    {
        var pos = await LocationService.GetCurrentPositionAsync();
        if (pos == null) return;
        Db.UpdateSessionLocation(sessionId, pos.Value.Latitude, pos.Value.Longitude);
        Application.Current.Dispatcher.InvokeAsync(RefreshSessions);
    }

    private void OpenSessionLocation()
    {
        var s = SelectedLogSession;
        // Both coordinates must be present, otherwise nothing opens.
        if (s?.Latitude is not { } lat || s.Longitude is not { } lon) return;
        LocationService.OpenInMaps(lat, lon);
    }

    protected void StopRecording()
    {
        if (!IsRecording || _activeSessionId == null) return;
        Db.EndSession(_activeSessionId.Value);
        IsRecording = false;
        // The message reads the id before it is nulled on the next line.
        StatusText = $"Recording stopped — session {_activeSessionId}";
        _activeSessionId = null;
        _recordLastValues.Clear();
        RefreshSessions();
    }

    /// <summary>
    /// Ends the open session in the database without touching bound properties, for use at
    /// shutdown.
    /// </summary>
    public void StopRecordingOnExit()
    {
        if (IsRecording && _activeSessionId.HasValue)
            Db.EndSession(_activeSessionId.Value);
    }

    /// <summary>
    /// Called by subclass after each poll cycle. Publishes to MQTT and logs to DB if recording.
    /// </summary>
    protected void RecordEntry(string tag, string value, bool isError)
    {
        // MQTT: publish every successful reading regardless of recording state.
        // Disabled for Free tier (requires Pro+).
        if (!isError && LicenseLimits.MqttAllowed && App.Prefs.MqttEnabled && App.Mqtt.IsConnected && CurrentDeviceName != null)
            App.Mqtt.PublishValueAsync(CurrentDeviceName, tag, value);

        // Logging needs an active session and a current device id; MQTT above does not depend on
        // these.
        if (!IsRecording || _activeSessionId == null || CurrentDeviceId == null) return;

        // Without Pro a session holds 100 entries: calls with counts 0 to 99 insert, and the next
        // call stops recording. The limit status is set after StopRecording so it replaces the
        // "Recording stopped" text.
        if (!LicenseLimits.IsPro && _sessionEntryCount >= 100)
        {
            if (!_logLimitReached)
            {
                _logLimitReached = true;
                StopRecording();
                StatusText = Localization.Loc.T("vm_RecordingLimit", 100);
            }
            return;
        }

        // On-change mode skips repeats per tag; errors are always logged and never change the
        // baseline.
        if (RecordOnChangeOnly && !isError)
        {
            if (_recordLastValues.TryGetValue(tag, out var last) && last == value) return;
            _recordLastValues[tag] = value;
        }

        Db.InsertLogEntry(new LogEntry
        {
            SessionId = _activeSessionId.Value,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Protocol  = ProtocolName,
            DeviceId  = CurrentDeviceId,
            Tag       = tag,
            Value     = value,
            IsError   = isError,
            Message   = isError ? value : null
        });
        // Only actual inserts count, so skipped duplicates do not use up the free-tier limit.
        _sessionEntryCount++;
    }

    protected void RefreshSessions()
    {
        LogSessions.Clear();
        // Fetches at most 50 session summaries and refills the bound collection in place.
        foreach (var s in Db.GetSessionSummaries(50))
            LogSessions.Add(s);
    }

    private void LoadLogEntries(LogSession? session)
    {
        LogEntries.Clear();
        if (session == null) return;
        // The grid shows at most 500 entries, while CSV export reads them all.
        foreach (var e in Db.GetLogEntries(session.Id, limit: 500))
            LogEntries.Add(new LogEntryRow(e));
    }

    private void DeleteSession()
    {
        if (SelectedLogSession == null) return;
        if (MessageBox.Show($"Delete session \"{SelectedLogSession.DeviceName}\" with {SelectedLogSession.EntryCount} entries?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The live session is ended before its row is deleted.
        if (IsRecording && _activeSessionId == SelectedLogSession.Id) StopRecording();
        Db.DeleteSession(SelectedLogSession.Id);
        RefreshSessions();
        LogEntries.Clear();
        StatusText = "Session deleted";
    }

    private void ExportSessionCsv()
    {
        if (SelectedLogSession == null) return;
        // Same slug rule as the alarm export; the session id and device name are appended to it.
        var protocol = ProtocolName.ToLowerInvariant().Replace("/", "_").Replace(" ", "_").Replace(".", "");
        var dlg = new SaveFileDialog
        {
            Title = "Export log session to CSV",
            Filter = "CSV|*.csv|All files|*.*",
            FileName = $"{protocol}_log_{SelectedLogSession.Id}_{SelectedLogSession.DeviceName}.csv"
        };
        if (dlg.ShowDialog() != true) return;
        var entries = Db.GetLogEntries(SelectedLogSession.Id, int.MaxValue);
        FieldbusAnalyzer.Infrastructure.Csv.CsvExporter.ExportLogEntries(entries, dlg.FileName, App.Prefs.CsvSeparator);
        StatusText = $"Exported {entries.Count} entries → {System.IO.Path.GetFileName(dlg.FileName)}";
    }

    // Required abstract members
    public abstract string ProtocolName { get; }
    /// <summary>
    /// A null device name blocks recording and MQTT publishing, and a null device id blocks log
    /// entries.
    /// </summary>
    protected abstract string? CurrentDeviceName { get; }
    protected abstract string? CurrentDeviceId { get; }
}
