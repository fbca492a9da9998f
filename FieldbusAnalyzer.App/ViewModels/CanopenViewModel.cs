/*
 * Backs the CANopen view. It keeps an editable list of nodes, saved through a repository, and
 * shows the selected node's objects as rows that are read, polled or written through the
 * controller and client. Selecting a node stops polling and recording, saves, and rebuilds the
 * rows, so each read or poll pass fills the rows of one node. Every read result, keyed by object
 * Id, goes through UpdateObjectRows, which sets each row's text and error flag and passes the
 * value to the base class's alarm, recording and connection checks. Most edits end in SaveToDisk,
 * which does nothing while _suppressSave is set during the initial load.
 */
using System.Collections.ObjectModel;
using System.IO;
using FieldbusAnalyzer.App.Localization;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.Core.CANopen;
using FieldbusAnalyzer.Core.CANopen.Models;
using FieldbusAnalyzer.Infrastructure.Repository;

namespace FieldbusAnalyzer.App.ViewModels;

/// <summary>
/// Table row for one CanopenObject. The display value starts as a dash and changes with read and
/// write results, while Name, Address and TypeLabel are read straight from the wrapped object.
/// </summary>
public class CanopenObjectRow : ObservableBase
{
    private string _displayValue = "—";
    private string _writeValue = "";
    private bool _isError;

    /// <summary>
    /// Every row built in this file sets Obj in its initializer; the computed properties below
    /// would throw if it were left at the null default.
    /// </summary>
    public CanopenObject Obj { get; set; } = null!;

    public string DisplayValue
    {
        get => _displayValue;
        set => SetProperty(ref _displayValue, value);
    }

    /// <summary>Value the user types to write. Pre-filled with last read value.</summary>
    public string WriteValue
    {
        get => _writeValue;
        set => SetProperty(ref _writeValue, value);
    }

    public bool IsError
    {
        get => _isError;
        set => SetProperty(ref _isError, value);
    }

    public string Name        => Obj.Name;
    public string Address     => Obj.AddressLabel;
    /// <summary>
    /// For a Unsigned16 object with ReadWrite access this shows "Unsigned16 [ReadWrite]", using the
    /// enum names as ToString gives them.
    /// </summary>
    public string TypeLabel   => $"{Obj.DataType} [{Obj.AccessType}]";
}

public class CanopenViewModel : ProtocolViewModelBase
{
    public override string ProtocolName => "CANopen";
    /// <summary>
    /// Both are null when no node is selected; the base class reads them through these overrides.
    /// </summary>
    protected override string? CurrentDeviceName => SelectedNode?.Name;
    protected override string? CurrentDeviceId   => SelectedNode?.Id;

    private ObservableCollection<CanopenNode> _nodes = new();
    public ObservableCollection<CanopenNode> Nodes
    {
        get => _nodes;
        set => SetProperty(ref _nodes, value);
    }

    private CanopenNode? _selectedNode;
    public CanopenNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            // SetProperty returns false for the same node, so reselecting it neither stops polling
            // nor rebuilds the rows.
            if (!SetProperty(ref _selectedNode, value)) return;
            OnSelectedNodeChanged(value);
        }
    }

    private ObservableCollection<CanopenObjectRow> _objectRows = new();
    public ObservableCollection<CanopenObjectRow> ObjectRows
    {
        get => _objectRows;
        set => SetProperty(ref _objectRows, value);
    }

    private CanopenObjectRow? _selectedObjectRow;
    public CanopenObjectRow? SelectedObjectRow
    {
        get => _selectedObjectRow;
        set => SetProperty(ref _selectedObjectRow, value);
    }

    private bool _isPolling;
    public bool IsPolling
    {
        get => _isPolling;
        set => SetProperty(ref _isPolling, value);
    }

    /// <summary>
    /// Read again on every poll pass, so a change takes effect from the next delay without
    /// restarting polling.
    /// </summary>
    private int _pollIntervalMs = 1000;
    public int PollIntervalMs
    {
        get => _pollIntervalMs;
        set => SetProperty(ref _pollIntervalMs, value);
    }

    private bool _onChangeOnly = false;
    public bool OnChangeOnly
    {
        get => _onChangeOnly;
        set
        {
            if (!SetProperty(ref _onChangeOnly, value)) return;
            // Turning the filter off drops the cache, so when it is turned back on each object's
            // first value shows instead of being compared with a stale one.
            if (!value) _lastDisplayValues.Clear();
        }
    }

    private bool _writeConfirm = false;
    public bool WriteConfirm
    {
        get => _writeConfirm;
        set => SetProperty(ref _writeConfirm, value);
    }

    public AsyncRelayCommand ReadOnceCommand { get; }
    public RelayCommand StartPollingCommand { get; }
    public RelayCommand StopPollingCommand { get; }
    public AsyncRelayCommand<CanopenObjectRow> WriteObjectCommand { get; }
    public AsyncRelayCommand WriteAllCommand { get; }
    public AsyncRelayCommand<int> SendNmtCommand { get; }
    public AsyncRelayCommand ScanNodesCommand { get; }
    public RelayCommand AddNodeCommand { get; }
    public RelayCommand RemoveNodeCommand { get; }
    public RelayCommand AddObjectCommand { get; }
    public RelayCommand RemoveObjectCommand { get; }
    public RelayCommand LoadDemoCommand { get; }
    public RelayCommand SaveNowCommand { get; }
    public RelayCommand ExportJsonCommand { get; }
    public RelayCommand ImportJsonFileCommand { get; }
    public RelayCommand ImportJsonTextCommand { get; }

    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// The last success text shown per object Id, consulted only by the on-change filter; cleared
    /// whenever the selected node changes.
    /// </summary>
    private readonly Dictionary<string, string> _lastDisplayValues = new();
    private readonly CanopenRepository _repo = new();
    /// <summary>
    /// Set while the repository's own contents are loaded, so that loading does not write them
    /// straight back.
    /// </summary>
    private bool _suppressSave = false;

    public CanopenViewModel()
    {
        ReadOnceCommand      = new AsyncRelayCommand(ReadOnceAsync);
        StartPollingCommand  = new RelayCommand(StartPolling);
        StopPollingCommand   = new RelayCommand(StopPolling);
        WriteObjectCommand   = new AsyncRelayCommand<CanopenObjectRow>(WriteObjectAsync);
        WriteAllCommand      = new AsyncRelayCommand(WriteAllAsync);
        SendNmtCommand       = new AsyncRelayCommand<int>(SendNmtAsync);
        ScanNodesCommand     = new AsyncRelayCommand(ScanNodesAsync);
        AddNodeCommand       = new RelayCommand(AddNode);
        RemoveNodeCommand    = new RelayCommand(RemoveNode);
        AddObjectCommand     = new RelayCommand(AddObject);
        RemoveObjectCommand  = new RelayCommand(RemoveObject);
        LoadDemoCommand      = new RelayCommand(LoadDemo);
        SaveNowCommand       = new RelayCommand(SaveNow);
        ExportJsonCommand    = new RelayCommand(ExportJson);
        ImportJsonFileCommand = new RelayCommand(ImportJsonFile);
        ImportJsonTextCommand = new RelayCommand(ImportJsonText);

        // Runs before any binding exists; the node list is filled and the first node selected
        // here.
        LoadFromDisk();
    }

    private void LoadFromDisk()
    {
        // Selecting the first node below calls OnSelectedNodeChanged, which saves; the flag turns
        // that save into a no-op. The finally clears the flag even if loading throws.
        _suppressSave = true;
        try
        {
            foreach (var n in _repo.Load())
            {
                Nodes.Add(n);
            }

            // An empty store gets one demo node so there is something to select; it is not saved
            // until a later save runs.
            if (Nodes.Count == 0)
                LoadDemoData();

            SelectedNode = Nodes.FirstOrDefault();
        }
        finally { _suppressSave = false; }
    }

    /// <summary>
    /// Saves regardless of _suppressSave.
    /// </summary>
    public void ForceSave() => _repo.Save(Nodes);

    private void SaveToDisk()
    {
        if (!_suppressSave)
            _repo.Save(Nodes);
    }
    private void SaveNow()  => SaveToDisk();
    private void ExportJson()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Export CANopen nodes",
            Filter     = "JSON|*.json|All files|*.*",
            FileName   = "canopen_nodes.json"
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as no choice.
        if (dlg.ShowDialog() != true) return;
        _repo.SaveTo(dlg.FileName, Nodes);
        StatusText = $"Exported {Nodes.Count} node(s) → {System.IO.Path.GetFileName(dlg.FileName)}";
    }

    private void ImportJsonFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Import CANopen nodes",
            Filter = "JSON|*.json|All files|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        MergeImported(_repo.LoadFrom(dlg.FileName), System.IO.Path.GetFileName(dlg.FileName));
    }

    private void ImportJsonText()
    {
        var dlg = new FieldbusAnalyzer.App.Views.PasteJsonDialog("Import CANopen Nodes")
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dlg.ShowDialog() != true) return;
        MergeImported(_repo.ParseJson(dlg.PastedText), "clipboard");
    }

    private void MergeImported(List<CanopenNode> incoming, string source)
    {
        // An empty or unreadable import only reports and leaves the list and the file untouched.
        if (incoming.Count == 0) { StatusText = "Import: no nodes found"; return; }
        int added = 0, skipped = 0;
        foreach (var n in incoming)
        {
            // Each added node joins Nodes before the next check, so two nodes with the same Id
            // inside one import also count as one added, one skipped.
            if (Nodes.Any(x => x.Id == n.Id)) { skipped++; continue; }
            Nodes.Add(n); added++;
        }
        SaveToDisk();
        // Selects the last node in the list, which is the last node added, and that switches the
        // object table to it. The summary comes after it, replacing the "Polling stopped" that the
        // selection shows.
        if (added > 0) SelectedNode = Nodes.Last();
        StatusText = $"Imported from {source}: {added} added, {skipped} skipped (duplicate ID)";
    }

    // ── Node management ───────────────────────────────────────────

    private void AddNode()
    {
        // Free tier: 1 node max
        if (!Infrastructure.License.LicenseLimits.IsPro && Nodes.Count >= 1)
        {
            System.Windows.MessageBox.Show(
                Loc.T("vm_FreeMaxNodesMsg", 1),
                Loc.T("vm_ProRequired"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // The new node takes every other setting from CanopenNode's defaults.
        var node = new CanopenNode { Name = "New Node" };
        Nodes.Add(node);
        // Selecting the new node clears the table and stops any polling before the save.
        SelectedNode = node;
        SaveToDisk();
    }

    private void RemoveNode()
    {
        if (SelectedNode == null) return;
        if (System.Windows.MessageBox.Show(
                $"Remove \"{SelectedNode.Name}\"?", "Confirm",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        Nodes.Remove(SelectedNode);
        // Selection falls back to the first remaining node, or null when the list is empty, which
        // leaves the table empty.
        SelectedNode = Nodes.FirstOrDefault();
        SaveToDisk();
    }

    private void AddObject()
    {
        if (SelectedNode == null) return;
        var obj = new CanopenObject { Name = "New Object" };
        // The object goes into the model and a row wraps the same instance, so edits made in the
        // table change the saved node directly.
        SelectedNode.Objects.Add(obj);
        var row = new CanopenObjectRow { Obj = obj };
        ObjectRows.Add(row);
        SelectedObjectRow = row;
        SaveToDisk();
    }

    private void RemoveObject()
    {
        if (SelectedObjectRow == null || SelectedNode == null) return;
        // Removed from the model and from the rows so the two lists stay in step.
        SelectedNode.Objects.Remove(SelectedObjectRow.Obj);
        ObjectRows.Remove(SelectedObjectRow);
        // The last row becomes selected, or null once the table is empty.
        SelectedObjectRow = ObjectRows.LastOrDefault();
        SaveToDisk();
    }

    private void LoadDemo()
    {
        LoadDemoData();
        SaveToDisk();
        StatusText = "Demo data loaded";
    }

    /// <summary>
    /// Appends a node instead of replacing the list, so each Load Demo adds one more demo node.
    /// Saving is left to the caller.
    /// </summary>
    private void LoadDemoData()
    {
        Nodes.Add(new CanopenNode
        {
            Name   = "Demo Node",
            NodeId = 1,
            Ip     = "192.168.1.1",
            Port   = 3000,
            Objects = new()
            {
                new CanopenObject { Name = "Device Type",  Index = 0x1000, SubIndex = 0,
                                    DataType = CanopenDataType.Unsigned32,   AccessType = CanopenAccessType.ReadOnly  },
                new CanopenObject { Name = "Error Register", Index = 0x1001, SubIndex = 0,
                                    DataType = CanopenDataType.Unsigned8,    AccessType = CanopenAccessType.ReadOnly  },
                new CanopenObject { Name = "Heartbeat Time", Index = 0x1017, SubIndex = 0,
                                    DataType = CanopenDataType.Unsigned16,   AccessType = CanopenAccessType.ReadWrite ,
                                    ThresholdAlarm = 5000 }
            }
        });
    }

    // ── Data operations ───────────────────────────────────────────

    private async Task ReadOnceAsync()
    {
        // The node is captured before the await so the check after the read can tell whether the
        // selection moved.
        if (SelectedNode is not { } node) return;
        SaveToDisk();
        StatusText = "Reading…";
        var results = await CanopenController.ReadAllObjectsAsync(node);
        // A node changed or removed during the read gets none of its results.
        if (SelectedNode != node) return;
        // Called with the filter off, so a single read always shows every value, even unchanged
        // ones.
        System.Windows.Application.Current.Dispatcher.Invoke(() => UpdateObjectRows(results, false));
        StatusText = $"Read complete — {DateTimeOffset.Now:HH:mm:ss}";
    }

    private void StartPolling()
    {
        // Guards against a second loop; a poll needs a selected node to capture.
        if (IsPolling || SelectedNode == null) return;
        SaveToDisk();
        IsPolling = true;
        _pollCts = new CancellationTokenSource();
        // The loop keeps this token, so a later StartPolling that replaces _pollCts cannot revive
        // a cancelled loop.
        var token = _pollCts.Token;
        // The node is captured once; a change of selection stops polling, and a pass still in
        // flight then drops its results.
        var node = SelectedNode;
        // Runs on the thread pool without being awaited; the loop ends only through the token.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var results = await CanopenController.ReadAllObjectsAsync(node);
                // Checked again on the UI thread, so a StopPolling that lands between the read and
                // this update drops the pass.
                System.Windows.Application.Current.Dispatcher.Invoke(() => { if (!token.IsCancellationRequested) UpdateObjectRows(results, OnChangeOnly); });
                // ContinueWith swallows the cancellation of the delay, so a stop exits through the
                // while check instead of faulting the task. With the default 1000 ms a pass is one
                // read plus about a second.
                await Task.Delay(PollIntervalMs, token).ContinueWith(_ => { });
            }
        }, token);
    }

    private void StopPolling()
    {
        // Cancelling ends the loop after its current read. This also runs on every selection
        // change, so the status reads "Polling stopped" even when no poll was running.
        _pollCts?.Cancel();
        IsPolling = false;
        StatusText = "Polling stopped";
    }

    private async Task WriteObjectAsync(CanopenObjectRow? row)
    {
        if (row == null || SelectedNode == null) return;
        // The typed text is encoded by the object's data type before the write call.
        var encoded = CanopenClient.EncodeValue(row.WriteValue, row.Obj.DataType);
        var result  = await CanopenClient.WriteObjectAsync(
            SelectedNode, row.Obj.Index, row.Obj.SubIndex, row.Obj.DataType, encoded);

        // The result is treated as either Error or Success; the casts rely on there being no third
        // kind.
        bool isErr = result is CanopenResult.Error;
        row.DisplayValue = isErr ? $"Err: {((CanopenResult.Error)result).Message}" : ((CanopenResult.Success)result).Display;
        row.IsError      = isErr;

        // With confirmation on, a successful write triggers a full read of the node, refreshes
        // every row, and then marks this row with a tick if its object read back successfully.
        if (WriteConfirm && !isErr)
        {
            var confirm = await CanopenController.ReadAllObjectsAsync(SelectedNode);
            System.Windows.Application.Current.Dispatcher.Invoke(() => UpdateObjectRows(confirm, false));
            if (confirm.TryGetValue(row.Obj.Id, out var r2) && r2 is CanopenResult.Success s2)
                row.DisplayValue = $"✓ {s2.Display}";
            StatusText = "Write confirmed ✓";
        }
        else
        {
            StatusText = isErr ? $"Write error: {((CanopenResult.Error)result).Message}" : "Write OK";
        }
    }

    private async Task WriteAllAsync()
    {
        if (SelectedNode == null) return;
        int ok = 0, err = 0;
        // Rows with blank write text are skipped. The query is evaluated lazily as the loop runs,
        // and each write is awaited before the next starts.
        var pending = ObjectRows.Where(r => !string.IsNullOrWhiteSpace(r.WriteValue));
        foreach (var row in pending)
        {
            await WriteObjectAsync(row);
            // IsError was just set by WriteObjectAsync, so a confirmed write counts as OK.
            if (row.IsError) err++; else ok++;
        }
        StatusText = $"Write All: {ok} OK, {err} errors";
    }

    private async Task SendNmtAsync(int command)
    {
        if (SelectedNode == null) return;
        // The command number goes to the controller unchanged; the status shows the controller's
        // text or its error message.
        var result = await CanopenController.SendNmtCommandAsync(SelectedNode, command);
        StatusText = result is CanopenResult.Success s ? s.Display : $"NMT error: {((CanopenResult.Error)result).Message}";
    }

    private async Task ScanNodesAsync()
    {
        if (SelectedNode == null) return;
        StatusText = "Scanning…";
        // Scans from the selected node's address, port and transport with a timeout of 2000, so a
        // node has to be selected first.
        var found = await CanopenController.ScanNodesAsync(SelectedNode.Ip, SelectedNode.Port, 2000, SelectedNode.ConnectionType);
        // With two nodes found the status reads like "Found 2 node(s): Node 1 [state], Node 5
        // [state]", one entry per node.
        StatusText = $"Found {found.Length} node(s): {string.Join(", ", found.Select(n => $"Node {n.NodeId} [{n.NmtState}]"))}";
    }

    // ── Helpers ───────────────────────────────────────────────────

    private void OnSelectedNodeChanged(CanopenNode? value)
    {
        // Recording and polling stop and the old node is saved before its rows are discarded.
        if (IsRecording) StopRecording();
        StopPolling();
        SaveToDisk();
        ObjectRows.Clear();
        // The cache holds Ids of the old node's objects, so it is cleared along with the rows.
        _lastDisplayValues.Clear();
        if (value == null) return;
        foreach (var obj in value.Objects)
            ObjectRows.Add(new CanopenObjectRow { Obj = obj });
    }

    private void UpdateObjectRows(Dictionary<string, CanopenResult> results, bool applyOnChangeFilter)
    {
        foreach (var row in ObjectRows)
        {
            // A result set without this object's Id leaves the row's value untouched.
            if (!results.TryGetValue(row.Obj.Id, out var res)) continue;

            bool isSuccess = res is CanopenResult.Success;
            string display  = isSuccess
                ? ((CanopenResult.Success)res).Display
                : $"Err: {((CanopenResult.Error)res).Message}";

            // Errors always get through, so a failure is never hidden behind a cached value. An
            // error also drops the cached value, so the next success shows even when it is the old
            // value.
            if (!isSuccess) _lastDisplayValues.Remove(row.Obj.Id);
            // Worked example with the filter on: "42" read twice shows and caches on the first
            // pass; the second pass finds the same text and skips the row, including its alarm
            // check and recording entry.
            if (applyOnChangeFilter && isSuccess)
            {
                if (_lastDisplayValues.TryGetValue(row.Obj.Id, out var prev) && prev == display) continue;
                _lastDisplayValues[row.Obj.Id] = display;
            }

            row.DisplayValue = display;
            row.IsError      = !isSuccess;
            // Only rows that changed, or every row when the filter is off, reach the alarm check
            // and the recorder.
            CheckAlarmThresholds(
                SelectedNode!.Id, row.Obj.Id, row.Obj.Name,
                isSuccess, display,
                row.Obj.ThresholdWarn, row.Obj.ThresholdAlarm, row.Obj.AlarmOnChange,
                row.Obj.Unit);
            RecordEntry(row.Obj.Name, display, !isSuccess);
        }

        bool anySuccess = results.Values.Any(r => r is CanopenResult.Success);
        // An empty result set gives allError false. Three results with one success give anySuccess
        // true and allError false.
        bool allError   = results.Count > 0 && results.Values.All(r => r is CanopenResult.Error);
        CheckConnectionLost(SelectedNode!.Id, SelectedNode!.Name, SelectedNode!.Ip, anySuccess, allError);
    }

    // ── Enum lists for ComboBoxes ─────────────────────────────────

    public static IReadOnlyList<CanopenDataType>        AllDataTypes        { get; } = Enum.GetValues<CanopenDataType>().ToList();
    public static IReadOnlyList<CanopenAccessType>      AllAccessTypes      { get; } = Enum.GetValues<CanopenAccessType>().ToList();
    public static IReadOnlyList<CanopenConnectionType>  AllConnectionTypes  { get; } = Enum.GetValues<CanopenConnectionType>().ToList();
}
