/*
 * Backs the Profinet tab: it keeps a device list saved through a repository, turns the selected
 * device's modules into bindable rows, and runs reads, polling, writes, network discovery and
 * live-list queries through the static ProfinetMaster. Changing SelectedDevice drives everything
 * else: it stops polling and recording, saves, and rebuilds the rows, so every later operation
 * works on that device's modules. Read results come back keyed by module Id and go through
 * UpdateModuleRows, which sets the row text and then feeds the base class's threshold alarms,
 * recording and connection-lost checks. Edits call SaveToDisk, which does nothing while
 * _suppressSave is set during the initial load.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using FieldbusAnalyzer.App.Localization;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.Core.Profinet;
using FieldbusAnalyzer.Core.Profinet.DataTypes;
using FieldbusAnalyzer.Core.Profinet.Models;
using FieldbusAnalyzer.Infrastructure.License;
using FieldbusAnalyzer.Infrastructure.Repository;
using Microsoft.Win32;

namespace FieldbusAnalyzer.App.ViewModels;

/// <summary>
/// One grid row per module. Name, Address and TypeLabel read straight from Module, while
/// DisplayValue, WriteValue and IsError hold state that the view model sets after reads and writes.
/// </summary>
public class ProfinetModuleRow : ObservableBase
{
    /// <summary>
    /// The dash shows until a value has been read into the row.
    /// </summary>
    private string _displayValue = "—";
    /// <summary>
    /// Text the user types for a write; WriteAllAsync skips rows where it is blank or whitespace.
    /// </summary>
    private string _writeValue = "";
    private bool _isError;

    /// <summary>
    /// The null! initializer leaves the row unusable until Module is assigned, which every creation
    /// site in this file does in its object initializer.
    /// </summary>
    public ProfinetModule Module { get; set; } = null!;

    public string Name => Module.Name;
    public string Address => Module.AddressLabel;
    /// <summary>
    /// Reads Module at call time, so Module must be set before the row is bound.
    /// </summary>
    public string TypeLabel => $"{Module.DataType} ×{Module.ArraySize}";
    public string DisplayValue { get => _displayValue; set => SetProperty(ref _displayValue, value); }
    public string WriteValue { get => _writeValue; set => SetProperty(ref _writeValue, value); }
    public bool IsError { get => _isError; set => SetProperty(ref _isError, value); }
}

/// <summary>
/// Read-only snapshot of one live-list station; it has no change notification because its values
/// are fixed at construction.
/// </summary>
public class LiveListRow
{
    public int Address { get; }
    public string Status { get; }
    public string Info { get; }
    /// <summary>
    /// Rows are built only from live-list entries, so the status is always Online.
    /// </summary>
    public LiveListRow(LiveListEntry e) { Address = e.Address; Status = "Online"; Info = e.Info; }
}

/// <summary>
/// Wraps one scan result. ImportDiscovered reads Device directly to get the raw hostname, because
/// Hostname here swaps an empty one for a dash.
/// </summary>
public class DiscoveredDeviceRow
{
    public DiscoveredDevice Device { get; }
    public string Ip => Device.Ip;
    /// <summary>
    /// An empty hostname is shown as a dash so the cell is never blank.
    /// </summary>
    public string Hostname => Device.Hostname.Length > 0 ? Device.Hostname : "—";
    public string Info => Device.Info;
    public DiscoveredDeviceRow(DiscoveredDevice d) => Device = d;
}

public class ProfinetViewModel : ProtocolViewModelBase
{
    public override string ProtocolName => "Profinet";

    /// <summary>
    /// With no device selected both are null, and the base class then skips recording and MQTT
    /// publishing.
    /// </summary>
    protected override string? CurrentDeviceName => SelectedDevice?.Name;
    protected override string? CurrentDeviceId   => SelectedDevice?.Id;

    // ── Device list ───────────────────────────────────────────────────────────

    private ObservableCollection<ProfinetDevice> _devices = new();
    public ObservableCollection<ProfinetDevice> Devices { get => _devices; set => SetProperty(ref _devices, value); }

    private ProfinetDevice? _selectedDevice;
    public ProfinetDevice? SelectedDevice
    {
        get => _selectedDevice;
        // The change hook runs only when SetProperty reports a new value, so assigning the same
        // device again neither rebuilds rows nor stops polling.
        set { if (SetProperty(ref _selectedDevice, value)) OnSelectedDeviceChanged(value); }
    }

    // ── Module rows, discovery and live list ──────────────────────────────────

    private ObservableCollection<ProfinetModuleRow> _moduleRows = new();
    public ObservableCollection<ProfinetModuleRow> ModuleRows { get => _moduleRows; set => SetProperty(ref _moduleRows, value); }

    private ProfinetModuleRow? _selectedModuleRow;
    public ProfinetModuleRow? SelectedModuleRow { get => _selectedModuleRow; set => SetProperty(ref _selectedModuleRow, value); }

    /// <summary>
    /// Filled by DiscoverAsync and cleared at the start of each scan.
    /// </summary>
    public ObservableCollection<DiscoveredDeviceRow> DiscoveredDevices { get; } = new();

    private DiscoveredDeviceRow? _selectedDiscovered;
    public DiscoveredDeviceRow? SelectedDiscovered { get => _selectedDiscovered; set => SetProperty(ref _selectedDiscovered, value); }

    /// <summary>
    /// Cleared on every device change and before each live-list read.
    /// </summary>
    public ObservableCollection<LiveListRow> LiveList { get; } = new();

    // ── Polling ───────────────────────────────────────────────────────────────

    private bool _isPolling;
    public bool IsPolling { get => _isPolling; set => SetProperty(ref _isPolling, value); }

    /// <summary>
    /// Read again on each poll cycle, so a new value applies from the next wait.
    /// </summary>
    private int _pollIntervalMs = 1000;
    public int PollIntervalMs { get => _pollIntervalMs; set => SetProperty(ref _pollIntervalMs, value); }

    private bool _onChangeOnly;
    public bool OnChangeOnly
    {
        get => _onChangeOnly;
        // Turning the filter off drops the cache, so when it is turned on again the first reading
        // of each module is shown rather than compared with a stale value.
        set { if (SetProperty(ref _onChangeOnly, value) && !value) _lastDisplayValues.Clear(); }
    }

    private bool _writeConfirm;
    public bool WriteConfirm { get => _writeConfirm; set => SetProperty(ref _writeConfirm, value); }

    /// <summary>
    /// Every value of each enum, built once and shared by all instances.
    /// </summary>
    public static IReadOnlyList<ProfinetArea>           AllAreas           { get; } = Enum.GetValues<ProfinetArea>().ToList();
    public static IReadOnlyList<ProfinetDataType>       AllDataTypes       { get; } = Enum.GetValues<ProfinetDataType>().ToList();
    public static IReadOnlyList<ProfinetConnectionType> AllConnectionTypes { get; } = Enum.GetValues<ProfinetConnectionType>().ToList();

    // ── Persistence ───────────────────────────────────────────────────────────

    private readonly ProfinetRepository _repo = new();
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Last shown text per module Id, used only by the on-change filter in UpdateModuleRows.
    /// </summary>
    private readonly Dictionary<string, string> _lastDisplayValues = new();
    /// <summary>
    /// Set during LoadFromDisk so the save triggered by selecting the first device does not write
    /// the file back while it is being loaded.
    /// </summary>
    private bool _suppressSave;

    /// <summary>
    /// Loads saved devices, falls back to demo data when none exist, and selects the first. The
    /// finally clears the flag even if loading throws, and demo data added here is not written to
    /// disk until a later save.
    /// </summary>
    private void LoadFromDisk()
    {
        _suppressSave = true;
        try
        {
            foreach (var d in _repo.Load())
                Devices.Add(d);
            if (Devices.Count == 0)
                LoadDemoData();
            SelectedDevice = Devices.FirstOrDefault();
        }
        finally
        {
            _suppressSave = false;
        }
    }

    private void SaveToDisk()
    {
        if (_suppressSave) return;
        _repo.Save(Devices);
    }

    private void SaveNow() => SaveToDisk();

    // ── Commands ──────────────────────────────────────────────────────────────

    public AsyncRelayCommand                   ReadOnceCommand         { get; }
    public RelayCommand                        StartPollingCommand     { get; }
    public RelayCommand                        StopPollingCommand      { get; }
    public AsyncRelayCommand<ProfinetModuleRow> WriteModuleCommand     { get; }
    public AsyncRelayCommand                   WriteAllCommand         { get; }
    public AsyncRelayCommand                   DiscoverCommand         { get; }
    public RelayCommand                        ImportDiscoveredCommand { get; }
    public AsyncRelayCommand                   ReadLiveListCommand     { get; }
    public RelayCommand                        AddDeviceCommand        { get; }
    public RelayCommand                        RemoveDeviceCommand     { get; }
    public RelayCommand                        AddModuleCommand        { get; }
    public RelayCommand                        RemoveModuleCommand     { get; }
    public RelayCommand                        LoadDemoCommand         { get; }
    public RelayCommand                        SaveNowCommand          { get; }
    public RelayCommand                        ExportJsonCommand       { get; }
    public RelayCommand                        ImportJsonFileCommand   { get; }
    public RelayCommand                        ImportJsonTextCommand   { get; }

    public ProfinetViewModel()
    {
        ReadOnceCommand         = new AsyncRelayCommand(ReadOnceAsync);
        StartPollingCommand     = new RelayCommand(StartPolling);
        StopPollingCommand      = new RelayCommand(StopPolling);
        WriteModuleCommand      = new AsyncRelayCommand<ProfinetModuleRow>(WriteModuleAsync);
        WriteAllCommand         = new AsyncRelayCommand(WriteAllAsync);
        DiscoverCommand         = new AsyncRelayCommand(DiscoverAsync);
        ImportDiscoveredCommand = new RelayCommand(ImportDiscovered);
        ReadLiveListCommand     = new AsyncRelayCommand(ReadLiveListAsync);
        AddDeviceCommand        = new RelayCommand(AddDevice);
        RemoveDeviceCommand     = new RelayCommand(RemoveDevice);
        AddModuleCommand        = new RelayCommand(AddModule);
        RemoveModuleCommand     = new RelayCommand(RemoveModule);
        LoadDemoCommand         = new RelayCommand(LoadDemo);
        SaveNowCommand          = new RelayCommand(SaveNow);
        ExportJsonCommand       = new RelayCommand(ExportJson);
        ImportJsonFileCommand   = new RelayCommand(ImportJsonFile);
        ImportJsonTextCommand   = new RelayCommand(ImportJsonText);

        // Selecting the first loaded device here runs OnSelectedDeviceChanged, so ModuleRows is
        // already filled when construction ends.
        LoadFromDisk();
    }

    // ── Device commands ───────────────────────────────────────────────────────

    private void AddDevice()
    {
        // The free edition allows one device; import, demo and discovery can still add more.
        if (!LicenseLimits.IsPro && Devices.Count >= 1)
        {
            MessageBox.Show(Loc.T("vm_FreeMaxDevicesMsg", 1), Loc.T("vm_ProRequired"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var d = new ProfinetDevice { Name = "New Device" };
        Devices.Add(d);
        SelectedDevice = d;
        SaveToDisk();
    }

    private void RemoveDevice()
    {
        if (SelectedDevice is null) return;
        // Nothing is removed unless the user answers Yes.
        var ok = MessageBox.Show($"Remove \"{SelectedDevice.Name}\"?",
            "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (!ok) return;
        Devices.Remove(SelectedDevice);
        // Selecting the first remaining device rebuilds the rows through the selection hook; with
        // an empty list the selection becomes null and the rows stay cleared.
        SelectedDevice = Devices.FirstOrDefault();
        SaveToDisk();
    }

    private void AddModule()
    {
        if (SelectedDevice is null) return;
        var module = new ProfinetModule { Name = "New Module", Area = ProfinetArea.DB };
        // The module is added both to the device model, which is what gets saved, and to the row
        // list, which is what the grid shows; the two must stay in step.
        SelectedDevice.Modules.Add(module);
        var row = new ProfinetModuleRow { Module = module };
        ModuleRows.Add(row);
        SelectedModuleRow = row;
        SaveToDisk();
    }

    private void RemoveModule()
    {
        if (SelectedModuleRow is null || SelectedDevice is null) return;
        SelectedDevice.Modules.Remove(SelectedModuleRow.Module);
        ModuleRows.Remove(SelectedModuleRow);
        // After removal the last row is selected, or null when none remain.
        SelectedModuleRow = ModuleRows.LastOrDefault();
        SaveToDisk();
    }

    private void LoadDemo()
    {
        LoadDemoData();
        SaveToDisk();
        StatusText = "Demo data loaded";
    }

    private void LoadDemoData()
    {
        // ThresholdAlarm = 80 on Temperature means a reading of 80 °C or more raises an ALARM
        // through CheckAlarmThresholds.
        Devices.Add(new ProfinetDevice
        {
            Name = "S7-1500 PLC",
            Ip   = "192.168.0.1",
            Rack = 0,
            Slot = 1,
            Modules = new List<ProfinetModule>
            {
                new ProfinetModule { Name = "Temperature", Area = ProfinetArea.DB, DbNumber = 1, ByteOffset = 0,
                                     DataType = ProfinetDataType.Real, Unit = "°C", ThresholdAlarm = 80 },
                new ProfinetModule { Name = "Motor On", Area = ProfinetArea.Output, ByteOffset = 0, BitOffset = 0,
                                     DataType = ProfinetDataType.Bit },
                new ProfinetModule { Name = "Counter Word", Area = ProfinetArea.Merker, ByteOffset = 10,
                                     DataType = ProfinetDataType.Word },
            }
        });
    }

    private void ExportJson()
    {
        var dlg = new SaveFileDialog
        {
            Title    = "Export Profinet devices",
            Filter   = "JSON|*.json|All files|*.*",
            FileName = "profinet_devices.json"
        };
        if (dlg.ShowDialog() != true) return;
        // Exports every device in the list, not only the selected one.
        _repo.SaveTo(dlg.FileName, Devices);
        StatusText = $"Exported {Devices.Count} device(s) → {Path.GetFileName(dlg.FileName)}";
    }

    private void ImportJsonFile()
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Import Profinet devices",
            Filter = "JSON|*.json|All files|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        MergeImported(_repo.LoadFrom(dlg.FileName), Path.GetFileName(dlg.FileName));
    }

    private void ImportJsonText()
    {
        var dlg = new FieldbusAnalyzer.App.Views.PasteJsonDialog("Import Profinet Devices") { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;
        MergeImported(_repo.ParseJson(dlg.PastedText), "clipboard");
    }

    private void MergeImported(List<ProfinetDevice> incoming, string source)
    {
        if (incoming.Count == 0) { StatusText = "Import: no devices found"; return; }
        int added = 0, skipped = 0;
        foreach (var d in incoming)
        {
            // Ids are checked against the list as it grows, so two incoming devices sharing an Id
            // add only the first. For example, 3 incoming devices with one Id already present give
            // "2 added, 1 skipped".
            if (Devices.Any(x => x.Id == d.Id)) { skipped++; continue; }
            Devices.Add(d);
            added++;
        }
        SaveToDisk();
        // The last device in the list is the last one added, and selecting it rebuilds the rows.
        if (added > 0) SelectedDevice = Devices.Last();
        StatusText = $"Imported from {source}: {added} added, {skipped} skipped (duplicate ID)";
    }

    // ── Protocol operations ───────────────────────────────────────────────────

    private async Task ReadOnceAsync()
    {
        // The device is captured so that a selection change during the await can be detected.
        if (SelectedDevice is not { } device) return;
        SaveToDisk();
        StatusText = "Reading…";
        var results = await ProfinetMaster.ReadAllAsync(device);
        // If the user switched devices while the read was running, the results belong to the old
        // device's modules and are dropped.
        if (SelectedDevice != device) return;
        // Invoke runs the row update on the UI thread, where the bound collection and row
        // properties must be changed.
        Application.Current.Dispatcher.Invoke(() => { UpdateModuleRows(results); });
        StatusText = $"Read complete — {DateTimeOffset.Now:HH:mm:ss}";
    }

    private void StartPolling()
    {
        // A second start while polling, or a start with no device, is ignored.
        if (IsPolling || SelectedDevice is null) return;
        SaveToDisk();
        IsPolling = true;
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;

        // The loop reads SelectedDevice on each pass, but a device change calls StopPolling first,
        // so polling ends instead of moving on to the new device.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested && SelectedDevice is { } device)
            {
                var results = await ProfinetMaster.ReadAllAsync(device);
                // The token is checked again on the UI thread so that a read finishing after Stop
                // does not overwrite the rows.
                Application.Current.Dispatcher.Invoke(() => { if (!token.IsCancellationRequested) UpdateModuleRows(results, applyOnChangeFilter: OnChangeOnly); });
                // The empty continuation turns a cancelled delay into a completed task, so Stop
                // ends the loop at the while check instead of throwing out of the task.
                await Task.Delay(PollIntervalMs, token).ContinueWith(_ => { });
            }
        }, token);
    }

    private void StopPolling()
    {
        // Also reached on every device change, when no poll may be running; the null-conditional
        // covers the case where polling never started.
        _pollCts?.Cancel();
        IsPolling  = false;
        StatusText = "Polling stopped";
    }

    private async Task WriteModuleAsync(ProfinetModuleRow? row)
    {
        if (row is null || SelectedDevice is null) return;

        // The row shows the outcome at once: error text, or the values returned on success.
        var result = await ProfinetMaster.WriteModuleAsync(row.Module, SelectedDevice, row.WriteValue);
        var isError = result is ProfinetResult.Error;
        row.DisplayValue = isError ? $"Err: {((ProfinetResult.Error)result).Message}" : Display(result);
        row.IsError = isError;

        // With confirmation on, a successful write is followed by a full read; the row first gets
        // its read value through UpdateModuleRows, then the same read prefixed with a tick.
        if (WriteConfirm && !isError)
        {
            var readResults = await ProfinetMaster.ReadAllAsync(SelectedDevice);
            Application.Current.Dispatcher.Invoke(() => { UpdateModuleRows(readResults); });
            if (readResults.TryGetValue(row.Module.Id, out var readResult) && readResult is ProfinetResult.Success)
                row.DisplayValue = $"✓ {Display(readResult)}";
            StatusText = "Write confirmed ✓";
        }
        else
        {
            StatusText = isError ? $"Write error: {((ProfinetResult.Error)result).Message}" : "Write OK";
        }
    }

    private async Task WriteAllAsync()
    {
        if (SelectedDevice is null) return;
        int ok = 0, err = 0;
        // Writes run one at a time in row order, and each row's IsError after its write decides
        // the count. For example, three filled rows with one failing give "2 OK, 1 errors". With
        // WriteConfirm on, each write also triggers a full read.
        foreach (var row in ModuleRows.Where(r => !string.IsNullOrWhiteSpace(r.WriteValue)))
        {
            await WriteModuleAsync(row);
            if (row.IsError) err++; else ok++;
        }
        StatusText = $"Write All: {ok} OK, {err} errors";
    }

    /// <summary>Scans the /24 of the selected device's address for hosts that accept S7 connections.</summary>
    private async Task DiscoverAsync()
    {
        if (SelectedDevice is null) return;
        StatusText = $"Scanning {SelectedDevice.Ip}/24 …";
        DiscoveredDevices.Clear();
        var found = await ProfinetMaster.DiscoverAsync(SelectedDevice.Ip);
        foreach (var d in found) DiscoveredDevices.Add(new DiscoveredDeviceRow(d));
        StatusText = found.Count == 0 ? "No S7 devices found" : $"Found {found.Count} device(s)";
    }

    private void ImportDiscovered()
    {
        if (SelectedDiscovered is null) return;
        var ip = SelectedDiscovered.Ip;
        // Duplicates are judged by IP here, whereas MergeImported compares Ids.
        if (Devices.Any(d => d.Ip == ip))
        {
            StatusText = $"Device {ip} already in list";
            return;
        }
        var dev = new ProfinetDevice
        {
            Name = SelectedDiscovered.Device.Hostname.Length > 0 ? SelectedDiscovered.Device.Hostname : $"S7 {ip}",
            Ip   = ip
        };
        Devices.Add(dev);
        SelectedDevice = dev;
        SaveToDisk();
        StatusText = $"Imported device {ip}";
    }

    private async Task ReadLiveListAsync()
    {
        if (SelectedDevice is null) return;
        StatusText = "Reading live list…";
        LiveList.Clear();
        var entries = await ProfinetMaster.ReadLiveListAsync(SelectedDevice);
        // Each returned entry becomes a row marked Online.
        foreach (var e in entries) LiveList.Add(new LiveListRow(e));
        StatusText = $"Live list: {entries.Count} station(s) online";
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string Display(ProfinetResult result)
        => string.Join(", ", ((ProfinetResult.Success)result).DisplayValues);

    /// <summary>
    /// Resets everything tied to the previous device. Recording and polling stop so that no entries
    /// or reads go to the wrong device, the list is saved, and the rows, live list and on-change
    /// cache are cleared before rows are rebuilt from the new device's modules.
    /// </summary>
    private void OnSelectedDeviceChanged(ProfinetDevice? value)
    {
        if (IsRecording) StopRecording();
        StopPolling();
        SaveToDisk();
        ModuleRows.Clear();
        LiveList.Clear();
        _lastDisplayValues.Clear();
        if (value is null) return;
        foreach (var module in value.Modules)
            ModuleRows.Add(new ProfinetModuleRow { Module = module });
    }

    /// <summary>
    /// Applies one read cycle to the rows. A row whose module Id is missing from the results keeps
    /// its old text and skips alarms and recording.
    /// </summary>
    private void UpdateModuleRows(Dictionary<string, ProfinetResult> results, bool applyOnChangeFilter = false)
    {
        if (SelectedDevice is null) return;
        foreach (var row in ModuleRows)
        {
            if (!results.TryGetValue(row.Module.Id, out var result)) continue;

            var isSuccess = result is ProfinetResult.Success;
            var newDisplay = isSuccess ? Display(result) : $"Err: {((ProfinetResult.Error)result).Message}";

            // A failed read drops the cached value, so the next success is shown even if it equals
            // the value from before the error.
            if (!isSuccess) _lastDisplayValues.Remove(row.Module.Id);
            if (applyOnChangeFilter && isSuccess)
            {
                // For example, with the filter on, readings 21.5, 21.5, 22.0 update the row on the
                // first and third cycles. The skipped cycle also bypasses threshold checks and
                // recording.
                if (_lastDisplayValues.TryGetValue(row.Module.Id, out var last) && last == newDisplay)
                    continue;
                _lastDisplayValues[row.Module.Id] = newDisplay;
            }

            row.DisplayValue = newDisplay;
            row.IsError      = !isSuccess;

            CheckAlarmThresholds(SelectedDevice.Id, row.Module.Id, row.Module.Name,
                isSuccess, newDisplay,
                row.Module.ThresholdWarn, row.Module.ThresholdAlarm, row.Module.AlarmOnChange, row.Module.Unit);
            RecordEntry(row.Module.Name, newDisplay, !isSuccess);
        }
        // Connection loss needs at least one result, all of them errors. An empty dictionary gives
        // false for both flags and leaves the alarm state unchanged.
        var anyValid   = results.Values.Any(r => r is ProfinetResult.Success);
        var allInvalid = results.Count > 0 && results.Values.All(r => r is ProfinetResult.Error);
        CheckConnectionLost(SelectedDevice.Id, SelectedDevice.Name, SelectedDevice.Ip, anyValid, allInvalid);
    }
}
