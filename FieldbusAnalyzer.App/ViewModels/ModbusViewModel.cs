/*
 * Backs the Modbus screen. It keeps a list of device structures that are loaded from and saved to
 * a repository, shows one tag row per detail of the selected structure, and reads, polls and
 * writes those details through ModbusMaster. Each read result passes through UpdateTagRows,
 * WriteLogEntries, CheckAlarms and PushHistory in that order on the UI thread, because logging
 * reads the row text that the update has just set. Selecting another structure saves, stops
 * polling and rebuilds the rows. The view model can also host a local ModbusSlave, whose log and
 * register-write events are marshalled to the dispatcher.
 */
using System.Collections.ObjectModel;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.Core.Modbus;
using FieldbusAnalyzer.Core.Modbus.Models;
using FieldbusAnalyzer.Infrastructure.License;
using FieldbusAnalyzer.Infrastructure.Repository;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using FieldbusAnalyzer.App.Localization;

namespace FieldbusAnalyzer.App.ViewModels;

public class ModbusViewModel : ProtocolViewModelBase
{
    public override string ProtocolName => "Modbus";

    /// <summary>
    /// Both are null while no structure is selected.
    /// </summary>
    protected override string? CurrentDeviceName => SelectedStructure?.Name;
    protected override string? CurrentDeviceId   => SelectedStructure?.Id;

    private ObservableCollection<ModbusStructure> _structures = new();
    public ObservableCollection<ModbusStructure> Structures
    {
        get => _structures;
        set => SetProperty(ref _structures, value);
    }

    private ModbusStructure? _selectedStructure;
    public ModbusStructure? SelectedStructure
    {
        get => _selectedStructure;
        set
        {
            // The rebuild runs only when SetProperty reports a change, so assigning the structure
            // that is already selected leaves the rows and the poll state as they are.
            if (SetProperty(ref _selectedStructure, value))
                OnSelectedStructureChanged(value);
        }
    }

    private ObservableCollection<ModbusTagRow> _tagRows = new();
    public ObservableCollection<ModbusTagRow> TagRows
    {
        get => _tagRows;
        set => SetProperty(ref _tagRows, value);
    }

    private ModbusTagRow? _selectedTagRow;
    public ModbusTagRow? SelectedTagRow
    {
        get => _selectedTagRow;
        set => SetProperty(ref _selectedTagRow, value);
    }

    private bool _isPolling;
    public bool IsPolling
    {
        get => _isPolling;
        set => SetProperty(ref _isPolling, value);
    }

    /// <summary>
    /// The poll loop reads this value on every pass, so a change takes effect at the next delay
    /// without restarting polling.
    /// </summary>
    private int _pollIntervalMs = 1000;
    public int PollIntervalMs
    {
        get => _pollIntervalMs;
        set => SetProperty(ref _pollIntervalMs, value);
    }

    private bool _onChangeOnly;
    public bool OnChangeOnly
    {
        get => _onChangeOnly;
        set
        {
            // Turning the filter off drops the cached values. When the filter is turned on again,
            // the first read shows every row, because no earlier values are left to compare
            // against.
            if (SetProperty(ref _onChangeOnly, value) && !value)
                _lastDisplayValues.Clear();
        }
    }

    private bool _writeConfirm;
    public bool WriteConfirm
    {
        get => _writeConfirm;
        set => SetProperty(ref _writeConfirm, value);
    }

    // Slave state
    private bool _slaveRunning;
    public bool SlaveRunning
    {
        get => _slaveRunning;
        set => SetProperty(ref _slaveRunning, value);
    }

    private int _slavePort = 502;
    public int SlavePort
    {
        get => _slavePort;
        set => SetProperty(ref _slavePort, value);
    }

    private int _slaveUnitId = 1;
    public int SlaveUnitId
    {
        get => _slaveUnitId;
        set => SetProperty(ref _slaveUnitId, value);
    }

    private long _slaveResponseDelayMs;
    public long SlaveResponseDelayMs
    {
        get => _slaveResponseDelayMs;
        set
        {
            // A running slave gets the new delay at once. Otherwise the value is applied when
            // StartSlave constructs the slave.
            if (SetProperty(ref _slaveResponseDelayMs, value) && _slave != null)
                _slave.ResponseDelayMs = value;
        }
    }

    private bool _slaveExceptionForced;
    public bool SlaveExceptionForced
    {
        get => _slaveExceptionForced;
        set
        {
            // Same forwarding as the delay: a live slave changes at once, and a new slave takes
            // the value at construction.
            if (SetProperty(ref _slaveExceptionForced, value) && _slave != null)
                _slave.ExceptionForced = value;
        }
    }

    private ObservableCollection<string> _slaveLog = new();
    public ObservableCollection<string> SlaveLog
    {
        get => _slaveLog;
        set => SetProperty(ref _slaveLog, value);
    }

    /// <summary>
    /// Goes up by one on each client write seen through OnRegisterWrite and on each
    /// SetSlaveRegister call. Only its change carries meaning, not its value.
    /// </summary>
    private long _slaveRegisterTick;
    public long SlaveRegisterTick
    {
        get => _slaveRegisterTick;
        set => SetProperty(ref _slaveRegisterTick, value);
    }

    // ---- Commands ------------------------------------------------------
    public AsyncRelayCommand ReadOnceCommand { get; }
    public RelayCommand StartPollingCommand { get; }
    public RelayCommand StopPollingCommand { get; }
    public AsyncRelayCommand<ModbusTagRow> WriteTagCommand { get; }
    public AsyncRelayCommand<ModbusTagRow> ActionTagCommand { get; }
    public AsyncRelayCommand WriteAllCommand { get; }
    public RelayCommand AddStructureCommand { get; }
    public RelayCommand RemoveStructureCommand { get; }
    public RelayCommand AddTagCommand { get; }
    public RelayCommand RemoveTagCommand { get; }
    public RelayCommand LoadDemoCommand { get; }
    public RelayCommand SaveNowCommand { get; }
    public RelayCommand ExportJsonCommand { get; }
    public RelayCommand ImportJsonFileCommand { get; }
    public RelayCommand ImportJsonTextCommand { get; }
    public RelayCommand StartSlaveCommand { get; }
    public RelayCommand StopSlaveCommand { get; }
    public RelayCommand ClearSlaveLogCommand { get; }

    readonly ModbusRepository _repo = new();
    /// <summary>
    /// Keyed by detail Id. Holds the display values of the last successful read that was shown, and
    /// is used only while the on-change filter is applied.
    /// </summary>
    readonly Dictionary<string, List<string>> _lastDisplayValues = new();
    /// <summary>
    /// Keyed by detail Id. Holds at most 100 (Unix milliseconds, value) samples, oldest first, fed
    /// by PushHistory.
    /// </summary>
    readonly Dictionary<string, List<(long x, double y)>> _valueHistory = new();
    ModbusSlave? _slave;
    /// <summary>
    /// Replaced on each StartPolling. StopPolling cancels it but leaves the reference in place.
    /// </summary>
    CancellationTokenSource? _pollCts;

    public ModbusViewModel()
    {
        ReadOnceCommand     = new AsyncRelayCommand(ReadOnceAsync);
        StartPollingCommand = new RelayCommand(StartPolling);
        StopPollingCommand  = new RelayCommand(StopPolling);
        WriteTagCommand     = new AsyncRelayCommand<ModbusTagRow>(WriteTagAsync);
        ActionTagCommand    = new AsyncRelayCommand<ModbusTagRow>(ActionTagAsync);
        WriteAllCommand     = new AsyncRelayCommand(WriteAllAsync);

        AddStructureCommand    = new RelayCommand(AddStructure);
        RemoveStructureCommand = new RelayCommand(RemoveStructure);
        AddTagCommand          = new RelayCommand(AddTag);
        RemoveTagCommand       = new RelayCommand(RemoveTag);
        LoadDemoCommand        = new RelayCommand(LoadDemo);
        SaveNowCommand         = new RelayCommand(SaveNow);
        ExportJsonCommand      = new RelayCommand(ExportJson);
        ImportJsonFileCommand  = new RelayCommand(ImportJsonFile);
        ImportJsonTextCommand  = new RelayCommand(ImportJsonText);

        StartSlaveCommand    = new RelayCommand(StartSlave);
        StopSlaveCommand     = new RelayCommand(StopSlave);
        ClearSlaveLogCommand = new RelayCommand(() => SlaveLog.Clear());

        // Registers this instance in a static on App, so a later instance would take the slot.
        // Loading runs last because it sets SelectedStructure, and that path uses the commands and
        // collections created above.
        App.ModbusVm = this;
        LoadFromDisk();
    }

    // ---- Persistence ---------------------------------------------------
    private bool _suppressSave;

    private void LoadFromDisk()
    {
        // Suppression keeps the adds, a possible demo insert and the selection change, which calls
        // SaveToDisk, from writing straight back what was just read. The finally clears the flag
        // even if Load throws, and the exception then leaves the constructor.
        _suppressSave = true;
        try
        {
            foreach (var s in _repo.Load())
                Structures.Add(s);

            // An empty repository gets the demo device, so the list is never empty right after
            // startup.
            if (Structures.Count == 0)
                LoadDemoData();

            SelectedStructure = Structures.FirstOrDefault();
        }
        finally { _suppressSave = false; }
    }

    private void SaveToDisk()
    {
        // Every edit path goes through here. It only skips the write while LoadFromDisk is
        // running.
        if (!_suppressSave)
            _repo.Save(Structures);
    }

    /// <summary>Writes all structures to disk regardless of save suppression.</summary>
    public void ForceSave() => _repo.Save(Structures);

    /// <summary>
    /// Goes through SaveToDisk, so unlike ForceSave it honours the suppression flag.
    /// </summary>
    private void SaveNow() => SaveToDisk();

    private void WriteLogEntries(Dictionary<string, ModbusResult> results)
    {
        // Iterates rows rather than results, so it logs the text UpdateTagRows left on the row.
        // With the on-change filter, an unchanged row is still logged with its earlier, equal
        // text. Rows that have no result in this read are not logged.
        foreach (var row in TagRows)
        {
            if (!results.TryGetValue(row.Detail.Id, out _)) continue;
            RecordEntry(row.Detail.Name, row.DisplayValue, row.IsError);
        }
    }

    private void CheckAlarms(ModbusStructure structure, Dictionary<string, ModbusResult> results)
    {
        // ToDictionary throws if two details share an Id. Results whose Id has no detail are
        // skipped below.
        var detailMap = structure.Details.ToDictionary(d => d.Id);
        bool anyOk = false;

        foreach (var (detailId, result) in results)
        {
            if (!detailMap.TryGetValue(detailId, out var detail)) continue;
            bool isOk = result is ModbusResult.Success;
            // Only the first display value is checked against the thresholds. An error passes an
            // empty string with isOk false.
            var displayVal = result is ModbusResult.Success s
                ? s.DisplayValues.FirstOrDefault() ?? ""
                : "";
            if (isOk) anyOk = true;
            CheckAlarmThresholds(structure.Id, detailId, detail.Name,
                isOk, displayVal, detail.ThresholdWarn, detail.ThresholdAlarm, detail.AlarmOnChange, detail.Unit);
        }

        // Needs at least one result. With an empty map, anyOk and allError are both false.
        // Example: three results with one success give anyOk true and allError false.
        bool allError = results.Count > 0 &&
                        results.Values.All(r => r is ModbusResult.Error);
        CheckConnectionLost(structure.Id, structure.Name,
            $"{structure.Ip}:{structure.Port}", anyOk, allError);
    }

    private void PushHistory(string detailId, ModbusResult result)
    {
        // Only successful reads whose first display value starts with a number are kept. Example:
        // "23.5 °C" is split at the space to "23.5", which parses to 23.5. A value such as "ON"
        // fails the parse and is dropped.
        if (result is not ModbusResult.Success success) return;
        var display = success.DisplayValues.FirstOrDefault();
        if (display == null) return;

        // Try to parse the first numeric value; skip error strings and non-numeric types
        var numberPart = display.Split(' ')[0].TrimStart('✓').Trim();
        if (!double.TryParse(numberPart,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out double val)) return;

        if (!_valueHistory.TryGetValue(detailId, out var list))
        {
            list = [];
            _valueHistory[detailId] = list;
        }
        list.Add((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), val));
        // Keeps the newest 100 samples. The 101st add removes index 0.
        if (list.Count > 100) list.RemoveAt(0);
    }

    /// <summary>
    /// Returns a copy, so callers can't change the live list. An unknown Id gives an empty list.
    /// </summary>
    public List<(long x, double y)> GetHistory(string detailId)
        => _valueHistory.TryGetValue(detailId, out var h) ? new(h) : [];

    private void StartSlave()
    {
        if (SlaveRunning) return;
        try
        {
            // The slave takes the current port, unit ID, delay and exception settings. Later
            // changes to the delay and the exception flag are forwarded by their setters.
            _slave = new ModbusSlave(SlavePort, SlaveUnitId)
            {
                ResponseDelayMs = SlaveResponseDelayMs,
                ExceptionForced = SlaveExceptionForced
            };
            // Invoke runs the handler on the UI dispatcher thread, whatever thread the slave
            // raises the event on. The log is newest first and is cut back to 200 lines by
            // dropping the oldest from the end.
            _slave.OnLog += msg =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SlaveLog.Insert(0, msg);
                    if (SlaveLog.Count > 200) SlaveLog.RemoveAt(SlaveLog.Count - 1);
                });
            _slave.OnRegisterWrite += (addr, vals) =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Only bump the tick when a client actually wrote to us.
                    SlaveRegisterTick++;
                    // Each register is shown as four hex digits. Example: values 1 and 255 become
                    // "0x0001 0x00FF".
                    var hex  = string.Join(" ", vals.Select(v => $"0x{v:X4}"));
                    var line = $"[{DateTime.Now:HH:mm:ss}] Write @ {addr}: [{hex}]";
                    SlaveLog.Insert(0, line);
                    if (SlaveLog.Count > 200) SlaveLog.RemoveAt(SlaveLog.Count - 1);
                });
            // SlaveRunning becomes true only after Start returns. If the constructor or Start
            // throws, the catch drops the instance and the running flag stays false.
            _slave.Start();
            SlaveRunning = true;
            StatusText = $"Slave listening on port {SlavePort}, unit ID {SlaveUnitId}";
        }
        catch (Exception ex)
        {
            _slave = null;
            StatusText = "Slave start failed: " + ex.Message;
        }
    }

    private void StopSlave()
    {
        // Also works when no slave exists. It always resets the flag and the status.
        _slave?.Stop();
        _slave = null;
        SlaveRunning = false;
        StatusText = "Slave stopped";
    }

    /// <summary>Returns a holding register of the slave, or 0 when the slave isn't running.</summary>
    public int GetSlaveRegister(int addr) => _slave?.HoldingRegisters[addr] ?? 0;

    /// <summary>
    /// Sets a holding register of the slave.
    /// No-op when the slave isn't running. Bumps the register tick.
    /// </summary>
    public void SetSlaveRegister(int addr, int value)
    {
        if (_slave == null) return;
        // Only the low 16 bits are stored. Example: 70000 (0x11170) becomes 4464 (0x1170), and -1
        // becomes 65535.
        _slave.HoldingRegisters[addr] = value & 0xFFFF;
        SlaveRegisterTick++;
    }

    private void ExportJson()
    {
        var dlg = new SaveFileDialog
        {
            Title    = "Export Modbus structures",
            Filter   = "JSON|*.json|All files|*.*",
            FileName = "modbus_structures.json"
        };
        // A cancelled dialog leaves the status unchanged. Export writes every structure, not just
        // the selected one.
        if (dlg.ShowDialog() != true) return;
        _repo.SaveTo(dlg.FileName, Structures);
        StatusText = $"Exported {Structures.Count} device(s) → {System.IO.Path.GetFileName(dlg.FileName)}";
    }

    private void ImportJsonFile()
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Import Modbus structures",
            Filter = "JSON|*.json|All files|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        // The file name, without its folder, is the source label shown in the import summary.
        MergeImported(_repo.LoadFrom(dlg.FileName), System.IO.Path.GetFileName(dlg.FileName));
    }

    private void ImportJsonText()
    {
        var dialog = new Views.ImportDialog { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        MergeImported(dialog.ImportedStructures, "clipboard");
    }

    private void MergeImported(List<ModbusStructure> incoming, string source)
    {
        // An empty import changes nothing and saves nothing.
        if (incoming.Count == 0) { StatusText = "Import: no structures found"; return; }
        int added = 0, skipped = 0;
        // The Id check also sees structures added earlier in this loop, so when one import holds
        // the same Id twice, the first copy is kept and the second is counted as skipped.
        foreach (var s in incoming)
        {
            // Skip structures whose ID already exists — avoids silent duplicates
            if (Structures.Any(x => x.Id == s.Id)) { skipped++; continue; }
            Structures.Add(s);
            added++;
        }
        // Saves before the selection change, which saves again through OnSelectedStructureChanged.
        SaveToDisk();
        // New structures are appended, so Last is the final one added by this import. It is
        // selected first, so the summary replaces the "Polling stopped" that the selection shows.
        if (added > 0) SelectedStructure = Structures.Last();
        StatusText = $"Imported from {source}: {added} added, {skipped} skipped (duplicate ID)";
    }

    // ---- Demo ----------------------------------------------------------
    private void LoadDemo()
    {
        // LoadDemoData also selects the demo, which saves through the selection change. This extra
        // save writes the state after the insert, and the status text set afterwards replaces the
        // one set by the selection.
        LoadDemoData();
        SaveToDisk();
        StatusText = "Demo data loaded";
    }

    private void LoadDemoData()
    {
        // Remove existing demo entry
        var existing = Structures.FirstOrDefault(s => s.Name == "Demo – Alle Datentypen");
        if (existing != null) Structures.Remove(existing);

        // Covers every read function code used here, with one detail per listed data type, plus
        // samples of arrays, thresholds, a unit and the widget settings.
        var demo = new ModbusStructure
        {
            Name = "Demo – Alle Datentypen",
            Ip   = "192.168.1.1",
            Port = 502,
            UnitId = 1,
            Details = new List<ModbusDetail>
            {
                new() { Name="Coil 0",        FunctionCode=ModbusFunctionCode.ReadCoils,                RegisterAddress=0,   DataType=ModbusDataType.Bit,     ArraySize=8,   WidgetType=WidgetType.Led },
                new() { Name="DI 0",          FunctionCode=ModbusFunctionCode.ReadDiscreteInputs,        RegisterAddress=0,   DataType=ModbusDataType.Bit,     WidgetType=WidgetType.Led },
                new() { Name="INT16 @ 100",   FunctionCode=ModbusFunctionCode.ReadHoldingRegisters,      RegisterAddress=100, DataType=ModbusDataType.Int16,   ThresholdWarn=10000, ThresholdAlarm=20000 },
                new() { Name="UINT16 @ 101",  FunctionCode=ModbusFunctionCode.ReadHoldingRegisters,      RegisterAddress=101, DataType=ModbusDataType.UInt16 },
                new() { Name="INT32 @ 102",   FunctionCode=ModbusFunctionCode.ReadHoldingRegisters,      RegisterAddress=102, DataType=ModbusDataType.Int32 },
                new() { Name="FLOAT32 @ 106", FunctionCode=ModbusFunctionCode.ReadHoldingRegisters,      RegisterAddress=106, DataType=ModbusDataType.Float32, Unit="°C", GaugeMin=-20, GaugeMax=120, WidgetType=WidgetType.Gauge },
                new() { Name="FLOAT64 @ 108", FunctionCode=ModbusFunctionCode.ReadHoldingRegisters,      RegisterAddress=108, DataType=ModbusDataType.Float64, WidgetType=WidgetType.Bar },
                new() { Name="INT64 @ 112",   FunctionCode=ModbusFunctionCode.ReadHoldingRegisters,      RegisterAddress=112, DataType=ModbusDataType.Int64 },
                new() { Name="String @ 120",  FunctionCode=ModbusFunctionCode.ReadHoldingRegisters,      RegisterAddress=120, DataType=ModbusDataType.String, ArraySize=10 },
                new() { Name="InputReg 0",    FunctionCode=ModbusFunctionCode.ReadInputRegisters,        RegisterAddress=0,   DataType=ModbusDataType.UInt16 },
                new() { Name="RAW @ 200",     FunctionCode=ModbusFunctionCode.ReadHoldingRegisters,      RegisterAddress=200, DataType=ModbusDataType.Raw },
            }
        };

        // Inserting at index 0 places the demo first, so LoadFromDisk's FirstOrDefault selects it
        // too.
        Structures.Insert(0, demo);
        SelectedStructure = demo;
    }

    // ---- Read / Poll ---------------------------------------------------
    private async Task ReadOnceAsync()
    {
        // The pattern captures the structure, so the whole read works on one device even if the
        // selection changes during the await.
        if (SelectedStructure is not { } structure) return;
        StatusText = "Reading…";
        var results = await ModbusMaster.ReadAllAsync(structure);
        // A manual read never applies the on-change filter, so every row with a result is
        // refreshed.
        UpdateTagRows(results, applyOnChangeFilter: false);
        WriteLogEntries(results);
        CheckAlarms(structure, results);
        foreach (var (id, res) in results) PushHistory(id, res);
        StatusText = $"Read complete — {DateTimeOffset.Now:HH:mm:ss}";
    }

    private void StartPolling()
    {
        // A second start while polling, or a start with no selection, does nothing.
        if (IsPolling || SelectedStructure == null) return;
        IsPolling = true;
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;
        // The loop reads this captured structure for its whole life. A selection change calls
        // StopPolling, which ends it.
        var structure = SelectedStructure;

        // Each pass awaits the read and then blocks on Dispatcher.Invoke until the UI work is
        // done, so passes never overlap. A cancel that arrives during a read doesn't stop that
        // read, and its results are still applied once before the loop ends.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var results = await ModbusMaster.ReadAllAsync(structure);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateTagRows(results, applyOnChangeFilter: OnChangeOnly);
                    WriteLogEntries(results);
                    CheckAlarms(structure, results);
                    foreach (var (id, res) in results) PushHistory(id, res);
                });
                // ContinueWith absorbs the cancellation of the delay, so a stop ends the loop
                // through the while check instead of faulting the task.
                await Task.Delay(PollIntervalMs, token).ContinueWith(_ => { });
            }
        }, token);
    }

    private void StopPolling()
    {
        // Runs on every selection change as well, even when nothing is polling, which sets the
        // "Polling stopped" status.
        _pollCts?.Cancel();
        IsPolling = false;
        StatusText = "Polling stopped";
    }

    // ---- Write ---------------------------------------------------------
    private async Task ActionTagAsync(ModbusTagRow? row)
    {
        if (row == null || SelectedStructure == null) return;
        // Read-function rows are read on their own, and all other rows are written. The single
        // read doesn't touch the on-change cache, the history or the alarms.
        if (row.Detail.FunctionCode.IsReadFunction())
        {
            var result = await ModbusMaster.ReadDetailAsync(row.Detail, SelectedStructure);
            switch (result)
            {
                case ModbusResult.Success s:
                    row.DisplayValue = string.Join(", ", s.DisplayValues);
                    row.IsError      = false;
                    StatusText       = "Read OK";
                    break;
                case ModbusResult.Error e:
                    row.DisplayValue = "Err: " + e.Message;
                    row.IsError      = true;
                    StatusText       = "Read error: " + e.Message;
                    break;
            }
        }
        else
        {
            await WriteTagAsync(row);
        }
    }

    private async Task WriteTagAsync(ModbusTagRow? row)
    {
        if (row == null || SelectedStructure == null) return;
        // The register values are built from the text using the detail's data type, byte order,
        // scale and offset. The same list is compared against the read-back.
        var values = ModbusMaster.ConvertToRegisters(row.WriteValue, row.Detail.DataType, row.Detail.ByteOrder, row.Detail.Scale, row.Detail.Offset);
        var result = await ModbusMaster.WriteDetailAsync(row.Detail, SelectedStructure, values);

        // A read-back is attempted only when confirmation is on and the write succeeded.
        if (WriteConfirm && result is ModbusResult.Success)
        {
            // The read-back uses the read function matching the written table. Coil writes and
            // Read Coils rows read coils, and every other write reads holding registers at the
            // same address and size.
            var readFc = row.Detail.FunctionCode switch
            {
                ModbusFunctionCode.ReadCoils or
                ModbusFunctionCode.WriteSingleCoil or
                ModbusFunctionCode.WriteMultipleCoils      => ModbusFunctionCode.ReadCoils,
                _                                          => ModbusFunctionCode.ReadHoldingRegisters
            };
            var readBack = await ModbusMaster.ReadDetailAsync(
                row.Detail with { FunctionCode = readFc }, SelectedStructure);
            result = ConfirmResult(values, result, readBack);
        }

        // The cast relies on a result being either Success or Error.
        row.DisplayValue = result is ModbusResult.Success s
            ? string.Join(", ", s.DisplayValues)
            : "Error: " + ((ModbusResult.Error)result).Message;
        row.IsError      = result is ModbusResult.Error;

        if (result is ModbusResult.Error err)
        {
            // The hint is chosen by a substring of the error text. Example: "Illegal Function" on
            // a WriteSingleRegister row gives the FC16 hint, and the same text on a read-code row
            // gives no hint. The hint is appended directly after the message.
            var hint = err.Message.Contains("Illegal Function") ? row.Detail.FunctionCode switch
            {
                ModbusFunctionCode.WriteSingleRegister   => Loc.T("vm_HintTryFC16"),
                ModbusFunctionCode.WriteSingleCoil => Loc.T("vm_HintTryFC15"),
                ModbusFunctionCode.WriteMultipleRegisters or ModbusFunctionCode.WriteMultipleCoils => Loc.T("vm_HintNoWrite"),
                _ => ""
            } : err.Message.Contains("Illegal Data Address") ? Loc.T("vm_HintBadAddr")
              : err.Message.Contains("Illegal Data Value")   ? Loc.T("vm_HintBadVal")
              : err.Message.Contains("Server Device Failure") ? Loc.T("vm_HintDevFail") : "";
            StatusText = "Write error: " + err.Message + hint;
        }
        else
            StatusText = "Write OK";
    }

    private async Task WriteAllAsync()
    {
        if (SelectedStructure == null) return;
        int ok = 0, err = 0;
        // Rows with a blank write value are skipped. The remaining rows are written one at a time,
        // in row order.
        foreach (var row in TagRows.Where(r => !string.IsNullOrWhiteSpace(r.WriteValue)))
        {
            await WriteTagAsync(row);
            // Counts the outcome from the IsError flag that WriteTagAsync has just set on the row.
            if (row.IsError) err++; else ok++;
        }
        StatusText = $"Write All: {ok} OK, {err} errors";
    }

    /// <summary>Returns the write result confirmed by read-back, or an error if they differ.</summary>
    private static ModbusResult ConfirmResult(
        List<int> written, ModbusResult writeResult, ModbusResult readBack)
    {
        // A failed write passes through unchanged, so it is never turned into a read-back error.
        if (writeResult is not ModbusResult.Success) return writeResult;

        // Only the first written.Count raw values are compared. Example: written [1, 2] with read
        // [1, 2, 9] confirms, and each display value gets a "✓ " prefix. Read [1, 3] gives a
        // Mismatch error that lists both sequences.
        return readBack switch
        {
            ModbusResult.Success r when r.RawValues.Take(written.Count).SequenceEqual(written)
                => new ModbusResult.Success(r.RawValues, r.DisplayValues.Select(d => "✓ " + d).ToList()),
            ModbusResult.Success r
                => new ModbusResult.Error($"Mismatch — written: [{string.Join(", ", written)}]  read: [{string.Join(", ", r.RawValues.Take(written.Count))}]"),
            ModbusResult.Error e
                => new ModbusResult.Error("Write OK, read-back failed: " + e.Message),
            _ => new ModbusResult.Error("Read-back: no response")
        };
    }

    // ---- Structure CRUD ------------------------------------------------
    private void AddStructure()
    {
        // Without Pro the list may hold exactly one structure. The limit is checked only here.
        if (!LicenseLimits.IsPro && Structures.Count >= 1)
        {
            MessageBox.Show(
                Loc.T("vm_FreeMaxDevicesMsg", 1),
                Loc.T("vm_ProRequired"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var s = new ModbusStructure { Name = "New Device" };
        Structures.Add(s);
        // Selecting before the save means the selection change saves once and this call saves
        // again.
        SelectedStructure = s;
        SaveToDisk();
    }

    private void RemoveStructure()
    {
        if (SelectedStructure == null) return;
        // Nothing is removed unless the user answers Yes.
        if (MessageBox.Show($"Remove \"{SelectedStructure.Name}\"?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Structures.Remove(SelectedStructure);
        // The selection moves to the first remaining structure, which rebuilds the rows. An
        // emptied list sets the selection to null and leaves no rows.
        SelectedStructure = Structures.FirstOrDefault();
        SaveToDisk();
    }

    private void AddTag()
    {
        if (SelectedStructure == null) return;
        var d = new ModbusDetail { Name = "New Register" };
        // TagRows is built from Details only when the selection changes, so adding here must
        // update the model and the row list together.
        SelectedStructure.Details.Add(d);
        var row = new ModbusTagRow { Detail = d };
        TagRows.Add(row);
        SelectedTagRow = row;
        SaveToDisk();
    }

    private void RemoveTag()
    {
        if (SelectedTagRow == null || SelectedStructure == null) return;
        // Removes the detail from the model and its row from the list. The selection then moves to
        // the last remaining row, or to null.
        SelectedStructure.Details.Remove(SelectedTagRow.Detail);
        TagRows.Remove(SelectedTagRow);
        SelectedTagRow = TagRows.LastOrDefault();
        SaveToDisk();
    }

    private void OnSelectedStructureChanged(ModbusStructure? value)
    {
        // Recording stops before the other steps. The save runs after the field has changed, but
        // it writes every structure, so no edits are lost.
        if (IsRecording) StopRecording();
        SaveToDisk();
        StopPolling();
        TagRows.Clear();
        // The on-change cache is cleared, but the history is kept, since it is keyed by detail Id.
        _lastDisplayValues.Clear();
        if (value == null) return;
        foreach (var d in value.Details)
            TagRows.Add(new ModbusTagRow { Detail = d });
    }

    // ---- Helpers -------------------------------------------------------
    private void UpdateTagRows(Dictionary<string, ModbusResult> results, bool applyOnChangeFilter)
    {
        foreach (var row in TagRows)
        {
            // Rows without a result in this read keep their text and error state.
            if (!results.TryGetValue(row.Detail.Id, out var result)) continue;

            var displayText = result is ModbusResult.Success s
                ? string.Join(", ", s.DisplayValues)
                : "Err: " + ((ModbusResult.Error)result).Message;
            var isError = result is ModbusResult.Error;

            // With the filter on, a row is only updated when its display values differ from the
            // last successful read. An error drops the cached values, so after an error the next
            // success always shows.
            if (isError) _lastDisplayValues.Remove(row.Detail.Id);
            if (applyOnChangeFilter)
            {
                // Example: a cached value of ["12"] and a new read of ["12"] leave the row
                // untouched. A new read of ["13"] updates the row and replaces the cached value.
                if (_lastDisplayValues.TryGetValue(row.Detail.Id, out var prev) &&
                    prev.SequenceEqual(result is ModbusResult.Success r2 ? r2.DisplayValues : []))
                    continue;
                if (result is ModbusResult.Success r3)
                    _lastDisplayValues[row.Detail.Id] = r3.DisplayValues;
            }

            row.DisplayValue = displayText;
            row.IsError      = isError;
        }
    }

    // ---- Enums for binding ---------------------------------------------
    public static IReadOnlyList<ModbusFunctionCode> AllFunctionCodes { get; } =
        Enum.GetValues<ModbusFunctionCode>().ToList();
    public static IReadOnlyList<ModbusDataType> AllDataTypes { get; } =
        Enum.GetValues<ModbusDataType>().ToList();
    public static IReadOnlyList<ModbusEndian> AllByteOrders { get; } =
        Enum.GetValues<ModbusEndian>().ToList();
    public static IReadOnlyList<WidgetType> AllWidgetTypes { get; } =
        Enum.GetValues<WidgetType>().ToList();
}
