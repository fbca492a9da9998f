/*
 * Backs the EtherNet/IP screen. It keeps a stored list of devices, shows the selected device's
 * tags as grid rows, and runs reads, polling, writes and identity queries through EipMaster.
 * Selecting a device is the hub: it stops recording and polling, saves, and rebuilds TagRows from
 * that device's Tags, so each row wraps the same EipTag object the device holds. Every read passes
 * its result dictionary, keyed by tag Id, to UpdateTagRows on the UI dispatcher. That method sets
 * row text, runs the alarm and connection checks and records entries. Edits are saved through
 * SaveToDisk, which stays silent while the constructor loads from disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FieldbusAnalyzer.App.Localization;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.App.Views;
using FieldbusAnalyzer.Core.EtherNetIP;
using FieldbusAnalyzer.Core.EtherNetIP.Models;
using FieldbusAnalyzer.Infrastructure.License;
using FieldbusAnalyzer.Infrastructure.Repository;
using Microsoft.Win32;

namespace FieldbusAnalyzer.App.ViewModels;

/// <summary>
/// Row binding for the tag DataGrid — wraps a tag plus its runtime value and
/// per-row validation error state.
/// </summary>
public class EipTagRow : ObservableBase
{
    /// <summary>
    /// Placeholder dash shown until the first read or write result arrives for the row.
    /// </summary>
    private string _displayValue = "—";
    private string _writeValue = "";
    private bool _isError;

    /// <summary>
    /// Must be set in the object initializer right after construction, as every creation site here
    /// does, because Name, Path and TypeLabel read through it.
    /// </summary>
    public EipTag Tag { get; set; } = null!;

    public string Name => Tag.Name;
    public string Path => Tag.CipPath;
    /// <summary>
    /// Joins data type and service label, for example an Int tag read by a single-attribute service
    /// shows "Int / " followed by that service's Label().
    /// </summary>
    public string TypeLabel => $"{Tag.DataType} / {Tag.ServiceCode.Label()}";

    public string DisplayValue { get => _displayValue; set => SetProperty(ref _displayValue, value); }
    /// <summary>
    /// Text typed by the user, passed unchanged to EipMaster.WriteTagAsync; WriteAllAsync skips
    /// rows where this is blank or whitespace.
    /// </summary>
    public string WriteValue    { get => _writeValue;   set => SetProperty(ref _writeValue, value); }
    /// <summary>
    /// True after a failed read or write, and also after a write whose readback did not match.
    /// </summary>
    public bool   IsError       { get => _isError;      set => SetProperty(ref _isError, value); }
}

/// <summary>
/// Holds no connection of its own: each command calls the static EipMaster methods with the
/// selected device and maps the EipResult values onto rows and StatusText.
/// </summary>
public class EipViewModel : ProtocolViewModelBase
{
    public override string ProtocolName => "EtherNet/IP";

    /// <summary>
    /// Name and Id of the selected device, or null when none is selected.
    /// </summary>
    protected override string? CurrentDeviceName => SelectedDevice?.Name;
    protected override string? CurrentDeviceId   => SelectedDevice?.Id;

    // ── Device list ───────────────────────────────────────────────────────────

    private ObservableCollection<EipDevice> _devices = new();
    public ObservableCollection<EipDevice> Devices
    {
        get => _devices;
        set => SetProperty(ref _devices, value);
    }

    private EipDevice? _selectedDevice;
    public EipDevice? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            // OnSelectedDeviceChanged runs only when SetProperty reports that a new value was
            // stored.
            if (SetProperty(ref _selectedDevice, value))
                OnSelectedDeviceChanged(value);
        }
    }

    // ── Tag rows (bound to DataGrid) ──────────────────────────────────────────

    private ObservableCollection<EipTagRow> _tagRows = new();
    public ObservableCollection<EipTagRow> TagRows
    {
        get => _tagRows;
        set => SetProperty(ref _tagRows, value);
    }

    private EipTagRow? _selectedTagRow;
    public EipTagRow? SelectedTagRow
    {
        get => _selectedTagRow;
        set => SetProperty(ref _selectedTagRow, value);
    }

    // ── Polling ───────────────────────────────────────────────────────────────

    private bool _isPolling;
    public bool IsPolling
    {
        get => _isPolling;
        set => SetProperty(ref _isPolling, value);
    }

    /// <summary>
    /// Delay between polling passes. It is read again on every pass, so a new value applies from
    /// the next wait.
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
        // Turning the filter off forgets remembered values, so turning it on again shows each
        // tag's next value once before filtering resumes.
        set { if (SetProperty(ref _onChangeOnly, value) && !value) _lastDisplayValues.Clear(); }
    }

    private bool _writeConfirm;
    /// <summary>
    /// When set, a successful write is followed by a full device read, and the row is confirmed
    /// only if the read value equals the written one.
    /// </summary>
    public bool WriteConfirm
    {
        get => _writeConfirm;
        set => SetProperty(ref _writeConfirm, value);
    }

    // ── Static enum lists for ComboBox ────────────────────────────────────────

    public static IReadOnlyList<EipDataType>    AllDataTypes    { get; } = Enum.GetValues<EipDataType>().ToList();
    /// <summary>
    /// Every enum value, built once for the type and shared by all instances, for the grid's combo
    /// boxes.
    /// </summary>
    public static IReadOnlyList<EipServiceCode> AllServiceCodes { get; } = Enum.GetValues<EipServiceCode>().ToList();

    // ── Persistence ───────────────────────────────────────────────────────────

    private readonly EipRepository _repo = new();
    /// <summary>
    /// Cancels the current polling loop; StartPolling replaces it on each start.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Tag Id mapped to the last successful display text shown while the change filter was on.
    /// </summary>
    private readonly Dictionary<string, string> _lastDisplayValues = new();
    private bool _suppressSave; // prevents save loop during batch load

    private void LoadFromDisk()
    {
        // Setting SelectedDevice below runs OnSelectedDeviceChanged, which calls SaveToDisk; the
        // flag keeps that from rewriting the store that was just read.
        _suppressSave = true;
        try
        {
            foreach (var d in _repo.Load())
                Devices.Add(d);

            // An empty store gets the demo device in memory only; it is written on the next save.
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

    /// <summary>
    /// Saves even while _suppressSave is set, unlike SaveToDisk.
    /// </summary>
    public void ForceSave() => _repo.Save(Devices);
    private void SaveNow() => SaveToDisk();

    // ── Commands ──────────────────────────────────────────────────────────────

    public AsyncRelayCommand         ReadOnceCommand     { get; }
    public RelayCommand               StartPollingCommand { get; }
    public RelayCommand               StopPollingCommand  { get; }
    public AsyncRelayCommand<EipTagRow> WriteTagCommand   { get; }
    public AsyncRelayCommand         WriteAllCommand     { get; }
    public AsyncRelayCommand          ReadIdentityCommand { get; }
    public RelayCommand               AddDeviceCommand    { get; }
    public RelayCommand               RemoveDeviceCommand { get; }
    public RelayCommand               AddTagCommand       { get; }
    public RelayCommand               RemoveTagCommand    { get; }
    public RelayCommand               LoadDemoCommand     { get; }
    public RelayCommand               SaveNowCommand      { get; }
    public RelayCommand               ExportJsonCommand   { get; }
    public RelayCommand               ImportJsonFileCommand { get; }
    public RelayCommand               ImportJsonTextCommand { get; }

    // ── Constructor ───────────────────────────────────────────────────────────

    public EipViewModel()
    {
        ReadOnceCommand     = new AsyncRelayCommand(ReadOnceAsync);
        StartPollingCommand = new RelayCommand(StartPolling);
        StopPollingCommand  = new RelayCommand(StopPolling);
        WriteTagCommand     = new AsyncRelayCommand<EipTagRow>(WriteTagAsync);
        WriteAllCommand     = new AsyncRelayCommand(WriteAllAsync);
        ReadIdentityCommand = new AsyncRelayCommand(ReadIdentityAsync);
        AddDeviceCommand    = new RelayCommand(AddDevice);
        RemoveDeviceCommand = new RelayCommand(RemoveDevice);
        AddTagCommand       = new RelayCommand(AddTag);
        RemoveTagCommand    = new RelayCommand(RemoveTag);
        LoadDemoCommand     = new RelayCommand(LoadDemo);
        SaveNowCommand      = new RelayCommand(SaveNow);
        ExportJsonCommand     = new RelayCommand(ExportJson);
        ImportJsonFileCommand = new RelayCommand(ImportJsonFile);
        ImportJsonTextCommand = new RelayCommand(ImportJsonText);

        // Runs last because selecting the first device builds TagRows and calls polling and
        // recording members.
        LoadFromDisk();
    }

    // ── Device commands ───────────────────────────────────────────────────────

    private void AddDevice()
    {
        // Without a Pro license, a second device is refused with a localized message.
        if (!LicenseLimits.IsPro && Devices.Count >= 1)
        {
            MessageBox.Show(Loc.T("vm_FreeMaxDevicesMsg", 1), Loc.T("vm_ProRequired"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Selecting the new device clears the grid, because it has no tags yet.
        var d = new EipDevice { Name = "New Device" };
        Devices.Add(d);
        SelectedDevice = d;
        SaveToDisk();
    }

    private void RemoveDevice()
    {
        if (SelectedDevice is null) return;
        var ok = MessageBox.Show($"Remove \"{SelectedDevice.Name}\"?",
            "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (!ok) return;
        Devices.Remove(SelectedDevice);
        // Falls back to the first remaining device, or to null when the list is empty, which
        // leaves the grid empty.
        SelectedDevice = Devices.FirstOrDefault();
        SaveToDisk();
    }

    private void AddTag()
    {
        if (SelectedDevice is null) return;
        var tag = new EipTag { Name = "New Tag" };
        // The tag goes into the model and the grid together, so the saved device and the rows stay
        // in step.
        SelectedDevice.Tags.Add(tag);
        var row = new EipTagRow { Tag = tag };
        TagRows.Add(row);
        SelectedTagRow = row;
        SaveToDisk();
    }

    private void RemoveTag()
    {
        if (SelectedTagRow is null || SelectedDevice is null) return;
        SelectedDevice.Tags.Remove(SelectedTagRow.Tag);
        TagRows.Remove(SelectedTagRow);
        // Moves the selection to the last row, or to null when no rows remain.
        SelectedTagRow = TagRows.LastOrDefault();
        SaveToDisk();
    }

    private void LoadDemo()
    {
        // Adds another demo device on every call. The selection and grid stay as they were.
        LoadDemoData();
        SaveToDisk();
        StatusText = "Demo data loaded";
    }

    private void LoadDemoData()
    {
        // Demo device with two tags: an identity object read with GetAttributeAll as text, and an
        // output word read with GetAttributeSingle as Int, with an alarm threshold of 32000.
        Devices.Add(new EipDevice
        {
            Name = "Allen-Bradley PLC",
            Ip   = "192.168.1.1",
            Port = 44818,
            Tags = new List<EipTag>
            {
                new EipTag { Name = "Identity", CipPath = "1.1", ServiceCode = EipServiceCode.GetAttributeAll, DataType = EipDataType.Text },
                new EipTag { Name = "Output Word", CipPath = "4.1.3", ServiceCode = EipServiceCode.GetAttributeSingle, DataType = EipDataType.Int,
                              ThresholdAlarm = 32000 },
            }
        });
    }

    private void ExportJson()
    {
        var dlg = new SaveFileDialog
        {
            Title            = "Export EtherNet/IP devices",
            Filter           = "JSON|*.json|All files|*.*",
            FileName         = "eip_devices.json"
        };
        if (dlg.ShowDialog() != true) return;
        // Writes to the chosen file only; the regular store is not touched.
        _repo.SaveTo(dlg.FileName, Devices);
        StatusText = $"Exported {Devices.Count} device(s) → {Path.GetFileName(dlg.FileName)}";
    }

    private void ImportJsonFile()
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Import EtherNet/IP devices",
            Filter = "JSON|*.json|All files|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        MergeImported(_repo.LoadFrom(dlg.FileName), Path.GetFileName(dlg.FileName));
    }

    private void ImportJsonText()
    {
        // Owned by the main window so the dialog stays in front of it.
        var dlg = new PasteJsonDialog("Import EtherNet/IP Devices") { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;
        MergeImported(_repo.ParseJson(dlg.PastedText), "clipboard");
    }

    private void MergeImported(List<EipDevice> incoming, string source)
    {
        if (incoming.Count == 0) { StatusText = "Import: no devices found"; return; }
        int added = 0, skipped = 0;
        foreach (var d in incoming)
        {
            // Ids are checked against the growing list, so repeats inside one import are also
            // skipped. Example: existing {A}, incoming {A, B, B} gives 1 added and 2 skipped.
            if (Devices.Any(x => x.Id == d.Id)) { skipped++; continue; }
            Devices.Add(d);
            added++;
        }
        // Saves even when nothing was added.
        SaveToDisk();
        // Devices.Last() is the last device just added, since duplicates are skipped rather than
        // appended. It is selected first, so the summary replaces the "Polling stopped" that the
        // selection shows.
        if (added > 0) SelectedDevice = Devices.Last();
        StatusText = $"Imported from {source}: {added} added, {skipped} skipped (duplicate ID)";
    }

    // ── Protocol operations ───────────────────────────────────────────────────

    private async Task ReadOnceAsync()
    {
        // Captures the device so the check after the await can tell whether the selection moved.
        if (SelectedDevice is not { } device) return;
        // Stores pending edits before the network read starts.
        SaveToDisk();
        StatusText = "Reading…";
        var results = await EipMaster.ReadAllAsync(device);
        // A device changed or removed during the read gets none of its results.
        if (SelectedDevice != device) return;
        // Runs UpdateTagRows on the UI thread, which owns TagRows.
        Application.Current.Dispatcher.Invoke(() => { UpdateTagRows(results); });
        StatusText = $"Read complete — {DateTimeOffset.Now:HH:mm:ss}";
    }

    private void StartPolling()
    {
        // Prevents a second loop while one is running, and refuses to start with no device.
        if (IsPolling || SelectedDevice is null) return;
        SaveToDisk();
        IsPolling = true;
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;

        // The loop polls the device selected at its start and reads OnChangeOnly again on every
        // pass. Changing the selection stops polling through OnSelectedDeviceChanged, and a pass
        // already in flight then drops its results.
        var device = SelectedDevice;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var results = await EipMaster.ReadAllAsync(device);
                // The token is checked again on the UI thread, so a pass that finishes after
                // StopPolling leaves the rows alone.
                Application.Current.Dispatcher.Invoke(() => { if (!token.IsCancellationRequested) UpdateTagRows(results, applyOnChangeFilter: OnChangeOnly); });
                // ContinueWith absorbs the cancellation of Delay, so stopping ends the loop
                // through the while condition rather than through an exception.
                await Task.Delay(PollIntervalMs, token).ContinueWith(_ => { });
            }
        }, token);
    }

    private void StopPolling()
    {
        // Works before polling ever started, since _pollCts may still be null.
        _pollCts?.Cancel();
        IsPolling  = false;
        StatusText = "Polling stopped";
    }

    private async Task WriteTagAsync(EipTagRow? row)
    {
        if (row is null || SelectedDevice is null) return;

        var result = await EipMaster.WriteTagAsync(row.Tag, SelectedDevice, row.WriteValue);
        // Each result is either Success or Error; the casts below rely on that.
        var isError = result is EipResult.Error;
        row.DisplayValue = isError ? $"Err: {((EipResult.Error)result).Message}" : ((EipResult.Success)result).Display;
        row.IsError = isError;

        // Optional post-write readback verification
        if (WriteConfirm && !isError)
        {
            var readResults = await EipMaster.ReadAllAsync(SelectedDevice);
            Application.Current.Dispatcher.Invoke(() => { UpdateTagRows(readResults); });
            // readResult stays null when the readback has no entry for this tag, which the message
            // below reports as "no response".
            readResults.TryGetValue(row.Tag.Id, out var readResult);
            // Confirmed only when the readback shows the value just written; otherwise the row
            // counts as an error.
            var written = ((EipResult.Success)result).Display;
            if (readResult is EipResult.Success ok && ok.Display == written)
            {
                row.DisplayValue = $"✓ {ok.Display}";
                StatusText = "Write confirmed ✓";
            }
            else
            {
                row.IsError = true;
                StatusText = readResult is EipResult.Success back
                    ? $"Mismatch — written: {written}  read: {back.Display}"
                    : $"Write OK, read-back failed: {(readResult as EipResult.Error)?.Message ?? "no response"}";
            }
        }
        else
        {
            StatusText = isError ? $"Write error: {((EipResult.Error)result).Message}" : "Write OK";
        }
    }

    private async Task WriteAllAsync()
    {
        if (SelectedDevice is null) return;
        int ok = 0, err = 0;
        // Writes run one after another in grid order. Each sets its own StatusText, which the
        // summary then replaces. A failed readback check also counts as an error.
        foreach (var row in TagRows.Where(r => !string.IsNullOrWhiteSpace(r.WriteValue)))
        {
            await WriteTagAsync(row);
            if (row.IsError) err++; else ok++;
        }
        StatusText = $"Write All: {ok} OK, {err} errors";
    }

    private async Task ReadIdentityAsync()
    {
        if (SelectedDevice is null) return;
        StatusText = "Reading identity…";
        // Queries only by IP and port; the answer goes to StatusText and not to any row.
        var result = await EipMaster.ReadIdentityAsync(SelectedDevice.Ip, SelectedDevice.Port);
        StatusText = result is EipResult.Success ok
            ? $"Identity: {ok.Display}"
            : $"Error: {((EipResult.Error)result).Message}";
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void OnSelectedDeviceChanged(EipDevice? value)
    {
        // Recording and polling stop before the rows they write to are replaced.
        if (IsRecording) StopRecording();
        StopPolling();
        SaveToDisk();
        TagRows.Clear();
        _lastDisplayValues.Clear();
        if (value is null) return;
        foreach (var tag in value.Tags)
            TagRows.Add(new EipTagRow { Tag = tag });
    }

    private void UpdateTagRows(Dictionary<string, EipResult> results, bool applyOnChangeFilter = false)
    {
        foreach (var row in TagRows)
        {
            // Rows whose tag has no entry in the results keep their previous value.
            if (!results.TryGetValue(row.Tag.Id, out var result)) continue;

            var isSuccess = result is EipResult.Success;
            var newDisplay = isSuccess ? ((EipResult.Success)result).Display : $"Err: {((EipResult.Error)result).Message}";

            // Only successful reads go through the change filter, so an error is always shown. An
            // error drops the remembered value, so a tag that comes back with its old value shows.
            if (!isSuccess) _lastDisplayValues.Remove(row.Tag.Id);
            if (applyOnChangeFilter && isSuccess)
            {
                if (_lastDisplayValues.TryGetValue(row.Tag.Id, out var last) && last == newDisplay)
                    continue; // value unchanged — skip update (OnChangeOnly)
                _lastDisplayValues[row.Tag.Id] = newDisplay;
            }

            row.DisplayValue = newDisplay;
            row.IsError      = !isSuccess;

            // Rows skipped by the change filter never reach this point, so unchanged values raise
            // no alarm checks and record nothing.
            CheckAlarmThresholds(SelectedDevice!.Id, row.Tag.Id, row.Tag.Name,
                isSuccess, newDisplay,
                row.Tag.ThresholdWarn, row.Tag.ThresholdAlarm, row.Tag.AlarmOnChange, row.Tag.Unit);
            RecordEntry(row.Tag.Name, newDisplay, !isSuccess);
        }
        // Example: no results gives false/false; two errors give false/true; one success and one
        // error give true/false.
        var anyValid   = results.Values.Any(r => r is EipResult.Success);
        var allInvalid = results.Count > 0 && results.Values.All(r => r is EipResult.Error);
        CheckConnectionLost(SelectedDevice!.Id, SelectedDevice!.Name, SelectedDevice!.Ip, anyValid, allInvalid);
    }
}
