/*
 * Holds the state behind a BACnet screen: a device list persisted through BACnetRepository, the
 * object rows of the selected device, discovery results and a local BACnetSlave. Reads go through
 * BACnetMaster, either once or in a background polling loop. Every batch of results is then
 * applied on the UI thread in the same order: the rows are updated, log entries are recorded, and
 * alarm and connection checks run. Changing SelectedDevice is the central reset: it stops
 * recording, saves, stops polling and rebuilds the rows. Adding, removing or importing devices and
 * objects saves at once, except while _suppressSave is set during the initial load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using FieldbusAnalyzer.App.Localization;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.Core.BACnet;
using FieldbusAnalyzer.Core.BACnet.Models;
using FieldbusAnalyzer.Infrastructure.License;
using FieldbusAnalyzer.Infrastructure.Repository;

namespace FieldbusAnalyzer.App.ViewModels;

public class BACnetViewModel : ProtocolViewModelBase
{
    public override string ProtocolName => "BACnet";

    /// <summary>
    /// Both values come from the selected device and are null while no device is selected.
    /// </summary>
    protected override string? CurrentDeviceName => SelectedDevice?.Name;
    protected override string? CurrentDeviceId => SelectedDevice?.Id;

    // ── Devices + objects ─────────────────────────────────────────────────────
    private ObservableCollection<BACnetDevice> _devices = [];
    public ObservableCollection<BACnetDevice> Devices
    {
        get => _devices;
        set => SetProperty(ref _devices, value);
    }

    private BACnetDevice? _selectedDevice;
    public BACnetDevice? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            // OnSelectedDeviceChanged runs only when SetProperty returns true, so assigning the
            // device that is already selected does not stop polling or rebuild the rows.
            if (SetProperty(ref _selectedDevice, value))
                OnSelectedDeviceChanged(value);
        }
    }

    private ObservableCollection<BACnetObjectRow> _objectRows = [];
    public ObservableCollection<BACnetObjectRow> ObjectRows
    {
        get => _objectRows;
        set => SetProperty(ref _objectRows, value);
    }

    private BACnetObjectRow? _selectedObjectRow;
    public BACnetObjectRow? SelectedObjectRow
    {
        get => _selectedObjectRow;
        set => SetProperty(ref _selectedObjectRow, value);
    }

    // ── Polling ───────────────────────────────────────────────────────────────
    private bool _isPolling;
    public bool IsPolling
    {
        get => _isPolling;
        set => SetProperty(ref _isPolling, value);
    }

    /// <summary>
    /// The loop reads this value before each delay, so a change takes effect from the next wait
    /// without restarting polling.
    /// </summary>
    private int _pollIntervalMs = 2000;
    public int PollIntervalMs
    {
        get => _pollIntervalMs;
        set => SetProperty(ref _pollIntervalMs, value);
    }

    /// <summary>
    /// Only the polling loop applies this filter. ReadOnceAsync always passes false, so a manual
    /// read refreshes every row.
    /// </summary>
    private bool _onChangeOnly;
    public bool OnChangeOnly
    {
        get => _onChangeOnly;
        set => SetProperty(ref _onChangeOnly, value);
    }

    // ── Discovery ─────────────────────────────────────────────────────────────
    private ObservableCollection<DiscoveredBACnetDevice> _discoveredDevices = [];
    public ObservableCollection<DiscoveredBACnetDevice> DiscoveredDevices
    {
        get => _discoveredDevices;
        set => SetProperty(ref _discoveredDevices, value);
    }

    private DiscoveredBACnetDevice? _selectedDiscovered;
    public DiscoveredBACnetDevice? SelectedDiscovered
    {
        get => _selectedDiscovered;
        set => SetProperty(ref _selectedDiscovered, value);
    }

    // ── Slave ─────────────────────────────────────────────────────────────────
    private BACnetSlave? _slave;
    private bool _slaveRunning;
    public bool SlaveRunning
    {
        get => _slaveRunning;
        set => SetProperty(ref _slaveRunning, value);
    }

    /// <summary>
    /// Read only when StartSlave constructs the slave, so changing it while the slave runs has no
    /// effect until it is stopped and started again.
    /// </summary>
    private int _slavePort = 47809;
    public int SlavePort
    {
        get => _slavePort;
        set => SetProperty(ref _slavePort, value);
    }

    private uint _slaveDeviceInstance = 1234;
    public uint SlaveDeviceInstance
    {
        get => _slaveDeviceInstance;
        set => SetProperty(ref _slaveDeviceInstance, value);
    }

    /// <summary>
    /// Holds the newest entry first and is trimmed to 200 entries by the slave event handlers.
    /// </summary>
    private ObservableCollection<string> _slaveLog = [];
    public ObservableCollection<string> SlaveLog
    {
        get => _slaveLog;
        set => SetProperty(ref _slaveLog, value);
    }

    // ── Commands ──────────────────────────────────────────────────────────────
    public AsyncRelayCommand ReadOnceCommand      { get; }
    public RelayCommand       StartPollingCommand  { get; }
    public RelayCommand       StopPollingCommand   { get; }
    public AsyncRelayCommand<BACnetObjectRow> WriteObjectCommand { get; }

    public AsyncRelayCommand DiscoverCommand        { get; }
    public RelayCommand       ImportDiscoveredCommand { get; }

    public RelayCommand AddDeviceCommand    { get; }
    public RelayCommand RemoveDeviceCommand { get; }

    public RelayCommand AddObjectCommand    { get; }
    public RelayCommand RemoveObjectCommand { get; }

    public RelayCommand LoadDemoCommand { get; }
    public RelayCommand SaveNowCommand  { get; }

    public RelayCommand StartSlaveCommand   { get; }
    public RelayCommand StopSlaveCommand    { get; }
    public RelayCommand ClearSlaveLogCommand { get; }

    /// <summary>
    /// Built once from the enum definitions and shared by every instance.
    /// </summary>
    public static IReadOnlyList<BACnetObjectType>    AllObjectTypes    { get; } = Enum.GetValues<BACnetObjectType>().ToList();
    public static IReadOnlyList<BACnetPropertyId>    AllPropertyIds    { get; } = Enum.GetValues<BACnetPropertyId>().ToList();
    public static IReadOnlyList<BACnetDataType>      AllDataTypes      { get; } = Enum.GetValues<BACnetDataType>().ToList();

    private readonly BACnetRepository _repo = new();
    /// <summary>
    /// StartPolling creates a new source on each start, and StopPolling cancels the current one.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Maps an object Id to the last display string shown while the on-change filter was active. It
    /// is cleared on every device change, so the first poll of a new device always shows its
    /// values.
    /// </summary>
    private readonly Dictionary<string, string> _lastDisplayValues = new();
    /// <summary>
    /// While true, SaveToDisk does nothing. This lets the constructor fill Devices and select a
    /// device without writing the data it has just read back to disk.
    /// </summary>
    private bool _suppressSave;

    public BACnetViewModel()
    {
        ReadOnceCommand      = new AsyncRelayCommand(ReadOnceAsync);
        StartPollingCommand  = new RelayCommand(StartPolling);
        StopPollingCommand   = new RelayCommand(StopPolling);
        WriteObjectCommand   = new AsyncRelayCommand<BACnetObjectRow>(WriteObjectAsync);
        DiscoverCommand      = new AsyncRelayCommand(DiscoverAsync);
        ImportDiscoveredCommand = new RelayCommand(ImportDiscovered);
        AddDeviceCommand     = new RelayCommand(AddDevice);
        RemoveDeviceCommand  = new RelayCommand(RemoveDevice);
        AddObjectCommand     = new RelayCommand(AddObject);
        RemoveObjectCommand  = new RelayCommand(RemoveObject);
        LoadDemoCommand      = new RelayCommand(LoadDemo);
        SaveNowCommand       = new RelayCommand(SaveNow);
        StartSlaveCommand    = new RelayCommand(StartSlave);
        StopSlaveCommand     = new RelayCommand(StopSlave);
        ClearSlaveLogCommand = new RelayCommand(() => SlaveLog.Clear());
        // Runs last, after all commands exist, because selecting the first device triggers
        // OnSelectedDeviceChanged.
        LoadFromDisk();
    }

    private void LoadFromDisk()
    {
        // Both LoadDemoData and the SelectedDevice assignment below reach SaveToDisk through
        // OnSelectedDeviceChanged, and the flag turns those calls into no-ops. The finally block
        // clears the flag even if Load throws.
        _suppressSave = true;
        try
        {
            foreach (var d in _repo.Load()) Devices.Add(d);
            // With an empty store, the demo device is created in memory only and is written on the
            // first later save.
            if (Devices.Count == 0) LoadDemoData();
            SelectedDevice = Devices.FirstOrDefault();
        }
        finally { _suppressSave = false; }
    }

    private void SaveToDisk()
    {
        if (!_suppressSave) _repo.Save(Devices);
    }

    private void SaveNow() => SaveToDisk();

    // ── Read / Poll ───────────────────────────────────────────────────────────

    private async System.Threading.Tasks.Task ReadOnceAsync()
    {
        // The pattern copies the selection into a local, so the whole read, and the alarm check
        // after it, uses one device even if the selection changes during the await.
        if (SelectedDevice is not { } device) return;
        StatusText = "Reading…";
        var results = await ReadAllAsync(device);
        UpdateRows(results, false);
        WriteLogEntries(results);
        CheckAlarms(device, results);
        StatusText = $"Read complete — {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>
    /// Returns results keyed by object Id. If two objects share an Id, the later read overwrites
    /// the earlier one.
    /// </summary>
    private async System.Threading.Tasks.Task<Dictionary<string, BACnetResult>> ReadAllAsync(BACnetDevice device)
    {
        var results = new Dictionary<string, BACnetResult>();
        // Objects are read one after another, so a full read takes the sum of all object timeouts.
        // The list is copied first, so objects added or removed meanwhile wait for the next read.
        foreach (var obj in device.Objects.ToList())
            results[obj.Id] = await BACnetMaster.ReadPropertyAsync(device, obj);
        return results;
    }

    private void StartPolling()
    {
        // Prevents a second loop from starting. Without a device there is nothing to poll.
        if (IsPolling || SelectedDevice is null) return;
        IsPolling = true;
        _pollCts  = new CancellationTokenSource();
        var token  = _pollCts.Token;
        // The loop reads this captured device. A selection change calls StopPolling, which cancels
        // the loop instead of retargeting it.
        var device = SelectedDevice;
        System.Threading.Tasks.Task.Run(async () =>
        {
            // Cancellation is checked only between rounds, so a read that is already running
            // completes, and its results are still applied to whatever rows exist at that moment.
            while (!token.IsCancellationRequested)
            {
                var results = await ReadAllAsync(device);
                // Invoke blocks the loop until the UI thread has applied the results, so rounds
                // never overlap on the rows.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateRows(results, OnChangeOnly);
                    WriteLogEntries(results);
                    CheckAlarms(device, results);
                });
                // ContinueWith absorbs the cancellation of the delay. Stopping therefore wakes the
                // loop immediately, and the loop ends through the while check rather than as a
                // faulted task.
                await System.Threading.Tasks.Task.Delay(PollIntervalMs, token).ContinueWith(_ => { });
            }
        }, token);
    }

    /// <summary>
    /// Also called on every device change, so the status shows "Polling stopped" even when no loop
    /// was running.
    /// </summary>
    private void StopPolling()
    {
        _pollCts?.Cancel();
        IsPolling  = false;
        StatusText = "Polling stopped";
    }

    private async System.Threading.Tasks.Task WriteObjectAsync(BACnetObjectRow? row)
    {
        if (row is null || SelectedDevice is null) return;
        // The outcome is shown in the row itself. A failed write replaces the row's value with the
        // error text and marks the row as an error until the next read.
        var result = await BACnetMaster.WritePropertyAsync(SelectedDevice, row.Object, row.WriteValue);
        row.DisplayValue = result is BACnetResult.Success s ? s.Display : "Error: " + ((BACnetResult.Error)result).Message;
        row.IsError      = result is BACnetResult.Error;
        StatusText       = result is BACnetResult.Success ? "Write OK" : "Write error: " + ((BACnetResult.Error)result).Message;
    }

    // ── Discovery ─────────────────────────────────────────────────────────────

    private async System.Threading.Tasks.Task DiscoverAsync()
    {
        StatusText = "Sending WhoIs broadcast…";
        DiscoveredDevices.Clear();
        // Waits 3000 ms for replies. The list is cleared first, so a run that finds no devices
        // leaves it empty.
        var found = await BACnetMaster.DiscoverDevicesAsync(3000);
        foreach (var d in found.OrderBy(d => d.DeviceInstance)) DiscoveredDevices.Add(d);
        StatusText = found.Count == 0 ? "No BACnet devices found" : $"Found {found.Count} device(s)";
    }

    private void ImportDiscovered()
    {
        if (SelectedDiscovered is null) return;
        // Duplicates are detected by DeviceInstance only. A device already in the list with the
        // same instance number blocks the import even if its address differs.
        if (Devices.Any(d => d.DeviceInstance == SelectedDiscovered.DeviceInstance))
        {
            StatusText = $"Device {SelectedDiscovered.DeviceInstance} already in list";
            return;
        }
        var dev = new BACnetDevice
        {
            Name           = $"BACnet Device {SelectedDiscovered.DeviceInstance}",
            IpAddress      = SelectedDiscovered.IpAddress,
            Port           = SelectedDiscovered.Port,
            DeviceInstance = SelectedDiscovered.DeviceInstance
        };
        Devices.Add(dev);
        // Selecting the new device triggers OnSelectedDeviceChanged, which resets the rows to the
        // new device's empty object list.
        SelectedDevice = dev;
        SaveToDisk();
        StatusText = $"Imported device {SelectedDiscovered.DeviceInstance}";
    }

    // ── Slave ─────────────────────────────────────────────────────────────────

    private void StartSlave()
    {
        if (SlaveRunning) return;
        try
        {
            _slave = new BACnetSlave(SlavePort, SlaveDeviceInstance);
            // Both handlers switch to the dispatcher before touching SlaveLog. Each inserts at the
            // top and then drops the last item, so after 200 entries a new one pushes out the
            // oldest.
            _slave.OnLog += msg => Application.Current.Dispatcher.Invoke(() =>
            {
                SlaveLog.Insert(0, msg);
                if (SlaveLog.Count > 200) SlaveLog.RemoveAt(SlaveLog.Count - 1);
            });
            _slave.OnObjectWrite += (name, value) => Application.Current.Dispatcher.Invoke(() =>
            {
                var entry = $"[{DateTime.Now:HH:mm:ss}] Write {name} = {value.Value}";
                SlaveLog.Insert(0, entry);
                if (SlaveLog.Count > 200) SlaveLog.RemoveAt(SlaveLog.Count - 1);
            });
            _slave.Start();
            SlaveRunning = true;
            StatusText = $"Slave listening on UDP port {SlavePort}, device {SlaveDeviceInstance}";
        }
        catch (Exception ex)
        {
            // An exception from construction or Start is shown in the status, and SlaveRunning
            // stays false.
            StatusText = "Slave start failed: " + ex.Message;
        }
    }

    private void StopSlave()
    {
        // Clearing the field lets StartSlave build a fresh slave with the current port and
        // instance.
        _slave?.Dispose();
        _slave       = null;
        SlaveRunning = false;
        StatusText   = "Slave stopped";
    }

    // ── Device/Object management ──────────────────────────────────────────────

    private void AddDevice()
    {
        // Without a Pro license, the list is limited to one device, and the dialog is shown
        // instead of adding another.
        if (!LicenseLimits.IsPro && Devices.Count >= 1)
        {
            MessageBox.Show(Loc.T("vm_FreeMaxDevicesMsg", 1), Loc.T("vm_ProRequired"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dev = new BACnetDevice { Name = "New Device" };
        Devices.Add(dev);
        SelectedDevice = dev;
        SaveToDisk();
    }

    private void RemoveDevice()
    {
        if (SelectedDevice is null) return;
        if (MessageBox.Show($"Remove \"{SelectedDevice.Name}\"?", "Confirm",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Devices.Remove(SelectedDevice);
        // Falls back to the first remaining device, or null. Either way the selection change
        // resets the rows.
        SelectedDevice = Devices.FirstOrDefault();
        SaveToDisk();
    }

    private void AddObject()
    {
        if (SelectedDevice is null) return;
        var obj  = new BACnetObject { Name = "New Object" };
        SelectedDevice.Objects.Add(obj);
        // The row wraps the same object that was added to the device, so edits made through the
        // row reach the saved model.
        var row  = new BACnetObjectRow { Object = obj };
        ObjectRows.Add(row);
        SelectedObjectRow = row;
        SaveToDisk();
    }

    private void RemoveObject()
    {
        if (SelectedObjectRow is null || SelectedDevice is null) return;
        SelectedDevice.Objects.Remove(SelectedObjectRow.Object);
        ObjectRows.Remove(SelectedObjectRow);
        // Selects the last remaining row, or null once the list is empty.
        SelectedObjectRow = ObjectRows.LastOrDefault();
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
        // The demo device is found by exact name. A renamed copy is therefore kept, and a second
        // demo device is added next to it.
        var existing = Devices.FirstOrDefault(d => d.Name == "Demo – BACnet/IP");
        if (existing is not null) Devices.Remove(existing);

        var dev = new BACnetDevice
        {
            Name = "Demo – BACnet/IP", IpAddress = "192.168.1.100", Port = 47808, DeviceInstance = 1,
            Objects =
            [
                new BACnetObject { Name = "Room Temp",    ObjectType = BACnetObjectType.AnalogInput,  ObjectInstance = 0, PropertyId = BACnetPropertyId.PresentValue, DataType = BACnetDataType.Real,    Unit = "°C", ThresholdWarn = 25, ThresholdAlarm = 30 },
                new BACnetObject { Name = "Setpoint",     ObjectType = BACnetObjectType.AnalogValue,  ObjectInstance = 0, PropertyId = BACnetPropertyId.PresentValue, DataType = BACnetDataType.Real,    Unit = "°C" },
                new BACnetObject { Name = "Fan Output",   ObjectType = BACnetObjectType.AnalogOutput, ObjectInstance = 0, PropertyId = BACnetPropertyId.PresentValue, DataType = BACnetDataType.Real,    Unit = "%" },
                new BACnetObject { Name = "Occupied",     ObjectType = BACnetObjectType.BinaryValue,  ObjectInstance = 0, PropertyId = BACnetPropertyId.PresentValue, DataType = BACnetDataType.Boolean },
                new BACnetObject { Name = "Alarm Active", ObjectType = BACnetObjectType.BinaryInput,  ObjectInstance = 0, PropertyId = BACnetPropertyId.PresentValue, DataType = BACnetDataType.Boolean, AlarmOnChange = true },
                new BACnetObject { Name = "Mode",         ObjectType = BACnetObjectType.MultiStateValue, ObjectInstance = 0, PropertyId = BACnetPropertyId.PresentValue, DataType = BACnetDataType.UnsignedInteger },
            ]
        };
        // Placed first so that LoadFromDisk's FirstOrDefault picks it. Selecting it rebuilds the
        // rows and, outside the initial load, saves.
        Devices.Insert(0, dev);
        SelectedDevice = dev;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void OnSelectedDeviceChanged(BACnetDevice? device)
    {
        // Recording and polling stop and the data is saved before the rows are cleared. A running
        // read for the old device then finds no matching row Ids and changes nothing.
        if (IsRecording) StopRecording();
        SaveToDisk();
        StopPolling();
        ObjectRows.Clear();
        _lastDisplayValues.Clear();
        if (device is null) return;
        foreach (var obj in device.Objects)
            ObjectRows.Add(new BACnetObjectRow { Object = obj });
    }

    /// <summary>
    /// Only rows with a result are touched. With the filter on, for example, "21.5" shows on the
    /// first poll, a repeated "21.5" is skipped so the row stays as it is, and "22.0" updates the
    /// row.
    /// </summary>
    private void UpdateRows(Dictionary<string, BACnetResult> results, bool applyOnChangeFilter)
    {
        foreach (var row in ObjectRows)
        {
            if (!results.TryGetValue(row.Object.Id, out var result)) continue;
            var display = result is BACnetResult.Success s ? s.Display : "Err: " + ((BACnetResult.Error)result).Message;
            var isErr   = result is BACnetResult.Error;

            if (applyOnChangeFilter)
            {
                if (_lastDisplayValues.TryGetValue(row.Object.Id, out var prev) && prev == display)
                    continue;
                _lastDisplayValues[row.Object.Id] = display;
            }
            row.DisplayValue = display;
            row.IsError      = isErr;
        }
    }

    /// <summary>
    /// Logs the row's current DisplayValue. With the on-change filter, an unchanged row is logged
    /// with its earlier, equal value.
    /// </summary>
    private void WriteLogEntries(Dictionary<string, BACnetResult> results)
    {
        foreach (var row in ObjectRows)
            if (results.TryGetValue(row.Object.Id, out _))
                RecordEntry(row.Object.Name, row.DisplayValue, row.IsError);
    }

    private void CheckAlarms(BACnetDevice device, Dictionary<string, BACnetResult> results)
    {
        // Maps results back to object settings. Results for objects removed after the read began
        // are skipped.
        var byId = device.Objects.ToDictionary(o => o.Id);
        bool anySuccess = false;
        foreach (var (objId, result) in results)
        {
            if (!byId.TryGetValue(objId, out var obj)) continue;
            bool ok      = result is BACnetResult.Success;
            // A failed read passes an empty display string with ok set to false.
            var  display = result is BACnetResult.Success s ? s.Display : "";
            if (ok) anySuccess = true;
            CheckAlarmThresholds(device.Id, objId, obj.Name, ok, display,
                obj.ThresholdWarn, obj.ThresholdAlarm, obj.AlarmOnChange, obj.Unit);
        }
        // An empty result set, for example from a device without objects, counts as neither all
        // failed nor any success.
        bool allFailed = results.Count > 0 && results.Values.All(r => r is BACnetResult.Error);
        CheckConnectionLost(device.Id, device.Name, $"{device.IpAddress}:{device.Port}", anySuccess, allFailed);
    }
}
