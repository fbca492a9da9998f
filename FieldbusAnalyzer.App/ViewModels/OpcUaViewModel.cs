/*
 * Holds the list of OPC UA server definitions and saves it through the repository. For the
 * selected server it builds one grid row per node and fills those rows from the static OpcUaClient
 * through one-off reads, a background polling loop and writes. Read results are matched back to
 * rows by node Id in UpdateNodeRows, which also feeds the inherited alarm, recording and
 * connection checks. Changing the selected server stops recording and polling, saves, and rebuilds
 * the rows, so results for the old server never land on the new rows. SaveToDisk is muted while
 * the constructor loads from disk. An embedded OpcUaSlave can also be started; its log and write
 * events are moved to the UI thread into a log that keeps at most 200 entries, newest first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FieldbusAnalyzer.App.Localization;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.App.Services;
using FieldbusAnalyzer.App.Views;
using FieldbusAnalyzer.Core.OpcUa;
using FieldbusAnalyzer.Core.OpcUa.Models;
using FieldbusAnalyzer.Infrastructure.Repository;

namespace FieldbusAnalyzer.App.ViewModels
{
    /// <summary>
    /// A grid row around one OpcUaNode. The row holds the same node instance as the server's Nodes
    /// list, so edits made through the row change the model that gets saved.
    /// </summary>
    public class OpcUaNodeRow : ObservableBase
    {
        public OpcUaNode Node { get; set; } = null!;

        /// <summary>
        /// Shows a dash until the first read or write replaces it with a formatted value or with
        /// "Err: " and the error message.
        /// </summary>
        private string _displayValue = "—";
        public string DisplayValue
        {
            get => _displayValue;
            set => SetProperty(ref _displayValue, value);
        }

        /// <summary>
        /// The text to send when writing this node. WriteAllAsync skips rows where this is blank or
        /// whitespace.
        /// </summary>
        private string _writeValue = "";
        public string WriteValue
        {
            get => _writeValue;
            set => SetProperty(ref _writeValue, value);
        }

        private bool _isError;
        /// <summary>
        /// Set by UpdateNodeRows and WriteNodeAsync from the last result. WriteAllAsync reads it
        /// after each write to count failures.
        /// </summary>
        public bool IsError
        {
            get => _isError;
            set => SetProperty(ref _isError, value);
        }

        // Proxies for DataGrid bindings
        public string Name     => Node.Name;
        /// <summary>
        /// These proxies raise no change notice of their own, so a change to Node.NodeId must be
        /// announced by hand, as BrowseNodeAsync does.
        /// </summary>
        public string NodeId   => Node.NodeId;
        public string TypeLabel => Node.DataType.ToString();

        // Need to re-raise property changed when node id updates (e.g. after browse)
        public void OnPropertyChanged(string propertyName) => base.OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// StatusText, recording and the alarm and connection checks used below are members of
    /// ProtocolViewModelBase. The two device properties tell the base class which server is
    /// current.
    /// </summary>
    public class OpcUaViewModel : ProtocolViewModelBase
    {
        public override string ProtocolName => "OPC UA";

        /// <summary>
        /// Both are null while no server is selected.
        /// </summary>
        protected override string? CurrentDeviceName => SelectedDevice?.Name;
        protected override string? CurrentDeviceId   => SelectedDevice?.Id;

        private ObservableCollection<OpcUaDevice> _devices = new();
        public ObservableCollection<OpcUaDevice> Devices
        {
            get => _devices;
            set => SetProperty(ref _devices, value);
        }

        private OpcUaDevice? _selectedDevice;
        public OpcUaDevice? SelectedDevice
        {
            get => _selectedDevice;
            // OnSelectedDeviceChanged runs only when SetProperty reports a real change, so
            // assigning the same server again neither stops polling nor rebuilds the rows.
            set
            {
                if (SetProperty(ref _selectedDevice, value))
                    OnSelectedDeviceChanged(value);
            }
        }

        private ObservableCollection<OpcUaNodeRow> _nodeRows = new();
        public ObservableCollection<OpcUaNodeRow> NodeRows
        {
            get => _nodeRows;
            set => SetProperty(ref _nodeRows, value);
        }

        private OpcUaNodeRow? _selectedNodeRow;
        public OpcUaNodeRow? SelectedNodeRow
        {
            get => _selectedNodeRow;
            set => SetProperty(ref _selectedNodeRow, value);
        }

        // Polling
        private bool _isPolling;
        public bool IsPolling
        {
            get => _isPolling;
            set => SetProperty(ref _isPolling, value);
        }

        /// <summary>
        /// The wait in milliseconds between the end of one polling pass and the start of the next.
        /// It is read on every pass, so a change applies to the next wait. Read time adds to it: at
        /// 1000 with a 200 ms read, passes start about 1.2 s apart.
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
            // The cache is only filled while the filter is on. Clearing it when the filter is
            // turned off means that turning it on again never hides a value because of an entry
            // left from before.
            set { if (SetProperty(ref _onChangeOnly, value) && !value) _lastDisplayValues.Clear(); }
        }

        // Last display value per node — used for change detection in OnChangeOnly mode
        private readonly Dictionary<string, string> _lastDisplayValues = new();

        /// <summary>
        /// When set, a successful write is followed by a full read of the server to check the
        /// result.
        /// </summary>
        private bool _writeConfirm;
        public bool WriteConfirm
        {
            get => _writeConfirm;
            set => SetProperty(ref _writeConfirm, value);
        }

        /// <summary>
        /// Every OpcUaDataType value, built once and shared by all instances.
        /// </summary>
        public static IReadOnlyList<OpcUaDataType> AllDataTypes { get; } =
            Enum.GetValues<OpcUaDataType>().ToList();

        /// <summary>
        /// Replaced by each StartPolling and cancelled by StopPolling.
        /// </summary>
        private CancellationTokenSource? _pollCts;

        // Commands
        public AsyncRelayCommand ReadOnceCommand { get; }
        public RelayCommand      StartPollingCommand { get; }
        public RelayCommand      StopPollingCommand { get; }
        public AsyncRelayCommand<OpcUaNodeRow> WriteNodeCommand { get; }
        public AsyncRelayCommand WriteAllCommand { get; }
        public AsyncRelayCommand<OpcUaNodeRow> BrowseNodeCommand { get; }
        public RelayCommand AddDeviceCommand { get; }
        public RelayCommand RemoveDeviceCommand { get; }
        public RelayCommand AddNodeCommand { get; }
        public RelayCommand RemoveNodeCommand { get; }
        public RelayCommand LoadDemoCommand { get; }
        public RelayCommand SaveNowCommand { get; }
        public RelayCommand ExportJsonCommand { get; }
        public RelayCommand ImportJsonFileCommand { get; }
        public RelayCommand ImportJsonTextCommand { get; }

        // ── Embedded OPC UA Server ──────────────────────────────────────
        private bool _slaveRunning;
        public bool SlaveRunning { get => _slaveRunning; set => SetProperty(ref _slaveRunning, value); }

        /// <summary>
        /// Read only when the embedded server starts, so a change while it runs takes effect after
        /// a restart.
        /// </summary>
        private int _slavePort = 4840;
        public int SlavePort { get => _slavePort; set => SetProperty(ref _slavePort, value); }

        private ObservableCollection<string> _slaveLog = new();
        public ObservableCollection<string> SlaveLog { get => _slaveLog; set => SetProperty(ref _slaveLog, value); }

        /// <summary>
        /// The first three default node ids of the slave, joined by commas, followed by fixed text
        /// about the node count.
        /// </summary>
        public static string SlaveNodeReference { get; } =
            string.Join(", ", OpcUaSlave.DefaultNodeIds.Take(3)) + " … (30 Nodes)";

        public AsyncRelayCommand StartSlaveCommand { get; }
        public RelayCommand    StopSlaveCommand { get; }
        public RelayCommand    ClearSlaveLogCommand { get; }

        /// <summary>
        /// Created in StartSlaveAsync. Disposed and set to null on stop or when the start fails.
        /// </summary>
        private OpcUaSlave? _slave;

        // ────────────────────────────────────────────────────────────────

        public OpcUaViewModel()
        {
            ReadOnceCommand        = new AsyncRelayCommand(ReadOnceAsync);
            StartPollingCommand    = new RelayCommand(StartPolling);
            StopPollingCommand     = new RelayCommand(StopPolling);
            WriteNodeCommand       = new AsyncRelayCommand<OpcUaNodeRow>(WriteNodeAsync);
            WriteAllCommand        = new AsyncRelayCommand(WriteAllAsync);
            BrowseNodeCommand      = new AsyncRelayCommand<OpcUaNodeRow>(BrowseNodeAsync);
            AddDeviceCommand       = new RelayCommand(AddDevice);
            RemoveDeviceCommand    = new RelayCommand(RemoveDevice);
            AddNodeCommand         = new RelayCommand(AddNode);
            RemoveNodeCommand      = new RelayCommand(RemoveNode);
            LoadDemoCommand        = new RelayCommand(LoadDemo);
            SaveNowCommand         = new RelayCommand(SaveNow);
            ExportJsonCommand      = new RelayCommand(ExportJson);
            ImportJsonFileCommand  = new RelayCommand(ImportJsonFile);
            ImportJsonTextCommand  = new RelayCommand(ImportJsonText);
            StartSlaveCommand      = new AsyncRelayCommand(StartSlaveAsync);
            StopSlaveCommand       = new RelayCommand(StopSlave);
            ClearSlaveLogCommand   = new RelayCommand(() => SlaveLog.Clear());

            // Runs last, after every command exists, because loading selects a server and that
            // rebuilds the rows.
            LoadFromDisk();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the repository already exists
        /// when LoadFromDisk runs.
        /// </summary>
        private readonly OpcUaRepository _repo = new();

        /// <summary>
        /// Fills Devices from the repository, or with demo data when nothing was stored, then
        /// selects the first server. Setting SelectedDevice calls SaveToDisk through
        /// OnSelectedDeviceChanged, so saving is muted here. The finally block resets the flag even
        /// if loading throws.
        /// </summary>
        private void LoadFromDisk()
        {
            _suppressSave = true;
            try
            {
                foreach (var d in _repo.Load())
                    Devices.Add(d);
                if (Devices.Count == 0) LoadDemoData();   // first launch — show demo
                SelectedDevice = Devices.FirstOrDefault();
            }
            finally { _suppressSave = false; }
        }

        /// <summary>
        /// While true, SaveToDisk does nothing. ForceSave ignores this flag.
        /// </summary>
        private bool _suppressSave;

        private void SaveToDisk()
        {
            if (!_suppressSave) _repo.Save(Devices);
        }

        /// <summary>
        /// Saves the whole list whatever the suppression flag says.
        /// </summary>
        public void ForceSave() => _repo.Save(Devices);

        // ── Manual save ─────────────────────────────────────────────────

        private void SaveNow() => SaveToDisk();

        // ── Device management ───────────────────────────────────────────

        private void AddDevice()
        {
            // Without the pro flag only one server may exist. The check uses the count before
            // adding, so the second add is refused.
            if (!FieldbusAnalyzer.Infrastructure.License.LicenseLimits.IsPro
                && Devices.Count >= 1)
            {
                System.Windows.MessageBox.Show(Loc.T("vm_FreeMaxServersMsg", 1),
                    Loc.T("vm_ProRequired"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            var d = new OpcUaDevice { Name = "New Server" };
            Devices.Add(d);
            // Selecting the new server rebuilds the rows, which are empty, and saves. The explicit
            // save after it then stores the list once more.
            SelectedDevice = d;
            SaveToDisk();
        }

        private void RemoveDevice()
        {
            if (SelectedDevice == null) return;
            if (MessageBox.Show($"Remove \"{SelectedDevice.Name}\"?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Closes any client connection held under this server's Id before the server leaves
            // the list.
            OpcUaClient.Disconnect(SelectedDevice.Id);
            Devices.Remove(SelectedDevice);
            // Selects the first remaining server, or null when none is left. The setter rebuilds
            // the rows to match.
            SelectedDevice = Devices.FirstOrDefault();
            SaveToDisk();
        }

        private void AddNode()
        {
            if (SelectedDevice == null) return;
            // The same node instance goes into the server's Nodes and into the new row, so later
            // edits through the row are saved.
            var node = new OpcUaNode { Name = "New Node" };
            SelectedDevice.Nodes.Add(node);
            var row = new OpcUaNodeRow { Node = node };
            NodeRows.Add(row);
            SelectedNodeRow = row;
            SaveToDisk();
        }

        private void RemoveNode()
        {
            if (SelectedNodeRow == null || SelectedDevice == null) return;
            SelectedDevice.Nodes.Remove(SelectedNodeRow.Node);
            NodeRows.Remove(SelectedNodeRow);
            // Selects the last remaining row, or null when the grid is empty.
            SelectedNodeRow = NodeRows.LastOrDefault();
            SaveToDisk();
        }

        // ── Demo ────────────────────────────────────────────────────────

        private void LoadDemo()
        {
            LoadDemoData();
            SaveToDisk();
            StatusText = "Demo data loaded";
        }

        /// <summary>
        /// Appends to the list and never replaces it, so each call to LoadDemo adds another demo
        /// server. The new server is not selected.
        /// </summary>
        private void LoadDemoData()
        {
            Devices.Add(new OpcUaDevice
            {
                Name        = "Demo OPC UA Server",
                ServerUrl   = "opc.tcp://localhost:4840",
                Nodes = new List<OpcUaNode>
                {
                    new() { Name = "Server Status",       NodeId = "ns=0;i=2256", DataType = OpcUaDataType.Int32 },
                    new() { Name = "CurrentTime",         NodeId = "ns=0;i=2258", DataType = OpcUaDataType.Int32 },
                    new() { Name = "Temperature",         NodeId = "ns=2;i=1001",  DataType = OpcUaDataType.Float,  Unit="°C",   ThresholdAlarm = 80 },
                    new() { Name = "Speed",               NodeId = "ns=2;s=Motor.Speed", DataType = OpcUaDataType.Double, Unit="rpm" },
                }
            });
        }

        // ── JSON Export / Import ─────────────────────────────────────────

        private void ExportJson()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title    = "Export OPC UA servers",
                Filter   = "JSON|*.json|All files|*.*",
                FileName = "opcua_devices.json",
            };
            if (dlg.ShowDialog() != true) return;
            // Exports every server in the list, not only the selected one.
            _repo.SaveTo(dlg.FileName, Devices);
            StatusText = $"Exported {Devices.Count} server(s) → {System.IO.Path.GetFileName(dlg.FileName)}";
        }

        private void ImportJsonFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Import OPC UA servers",
                Filter = "JSON|*.json|All files|*.*",
            };
            if (dlg.ShowDialog() != true) return;
            MergeImported(_repo.LoadFrom(dlg.FileName), System.IO.Path.GetFileName(dlg.FileName));
        }

        private void ImportJsonText()
        {
            var dlg = new Views.PasteJsonDialog("Import OPC UA Servers") { Owner = System.Windows.Application.Current.MainWindow };
            if (dlg.ShowDialog() != true) return;
            // "clipboard" is only the source label in the status text. The JSON itself comes from
            // the text pasted into the dialog.
            MergeImported(_repo.ParseJson(dlg.PastedText), "clipboard");
        }

        /// <summary>
        /// An incoming server whose Id matches an existing one is skipped, never overwritten. For
        /// example, importing three servers where one Id is already present adds two and reports "2
        /// added, 1 skipped".
        /// </summary>
        private void MergeImported(List<OpcUaDevice> incoming, string source)
        {
            if (incoming.Count == 0) { StatusText = "Import: no servers found"; return; }

            int added = 0, skipped = 0;
            foreach (var d in incoming)
            {
                if (Devices.Any(x => x.Id == d.Id)) { skipped++; continue; }
                Devices.Add(d);
                added++;
            }
            SaveToDisk();
            // New servers are appended, so Last() is the final imported one. Selecting it rebuilds
            // the rows and stops polling and recording, so the summary is set after it.
            if (added > 0) SelectedDevice = Devices.Last();
            StatusText = $"Imported from {source}: {added} added, {skipped} skipped (duplicate ID)";
        }


        private async Task ReadOnceAsync()
        {
            // Keeps the server in device so that, after the await, the code can tell whether the
            // selection changed while the read ran.
            if (SelectedDevice is not { } device) return;
            // Saves first so that edits made in the grid are stored before the read.
            SaveToDisk();
            StatusText = "Reading…";

            var results = await OpcUaClient.ReadAllAsync(device);
            // A server changed or removed during the read gets none of its results.
            if (SelectedDevice != device) return;

            // Runs the update through the dispatcher, since the rows are bound to the UI.
            Application.Current.Dispatcher.Invoke(() => UpdateNodeRows(results));
            StatusText = $"Read complete — {DateTimeOffset.Now:HH:mm:ss}";
        }

        private void StartPolling()
        {
            // Only one loop runs at a time. A start while polling, or with no server selected, is
            // ignored.
            if (IsPolling || SelectedDevice == null) return;
            SaveToDisk();
            IsPolling  = true;
            _pollCts   = new CancellationTokenSource();
            var token  = _pollCts.Token;
            // The server is captured once. Changing the device calls StopPolling through
            // OnSelectedDeviceChanged, which ends this loop, and a pass in flight drops its results.
            var device = SelectedDevice;

            // The loop runs on a worker thread. Each pass reads every node of the captured server,
            // then hands the results to the UI thread.
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    var results = await OpcUaClient.ReadAllAsync(device);
                    // The token is checked again on the UI thread because StopPolling may run
                    // while a read is in flight. This check stops a finished poll from writing old
                    // values into rows that belong to a newly selected server.
                    Application.Current.Dispatcher.Invoke(() => { if (!token.IsCancellationRequested) UpdateNodeRows(results, applyOnChangeFilter: OnChangeOnly); });
                    // ContinueWith absorbs the cancellation that Task.Delay throws, so a stop
                    // makes the loop end at its while check instead of faulting the task.
                    await Task.Delay(PollIntervalMs, token).ContinueWith(_ => { });
                }
            }, token);
        }

        private void StopPolling()
        {
            // Cancel only signals the loop. The loop ends at its next check, and a pass still in
            // flight drops its results at the dispatcher check.
            _pollCts?.Cancel();
            IsPolling  = false;
            StatusText = "Polling stopped";
        }

        private async Task WriteNodeAsync(OpcUaNodeRow? row)
        {
            if (row == null || SelectedDevice == null) return;

            var result = await OpcUaClient.WriteNodeAsync(row.Node, SelectedDevice, row.WriteValue);

            // A result is either Success or Error, and the casts below rely on that.
            bool isError = result is OpcUaResult.Error;
            row.DisplayValue = isError
                ? $"Err: {((OpcUaResult.Error)result).Message}"
                : ((OpcUaResult.Success)result).Display;
            row.IsError = isError;

            // Read-back verify
            if (WriteConfirm && !isError)
            {
                // The read-back reads every node of the server and refreshes all rows. Only after
                // that does the written row get its check-mark prefix.
                var readResults = await OpcUaClient.ReadAllAsync(SelectedDevice);
                Application.Current.Dispatcher.Invoke(() => UpdateNodeRows(readResults));
                // Only a successful read-back of this node gets the check mark. Otherwise the row
                // keeps what UpdateNodeRows set.
                if (readResults.TryGetValue(row.Node.Id, out var rb))
                    if (rb is OpcUaResult.Success rbs)
                        row.DisplayValue = $"✓ {rbs.Display}";
                StatusText = "Write confirmed ✓";
            }
            else
            {
                StatusText = isError
                    ? $"Write error: {((OpcUaResult.Error)result).Message}"
                    : "Write OK";
            }
        }

        /// <summary>
        /// Writes run one after another, each awaited, so with WriteConfirm on every write also
        /// does a full read-back. Each write sets StatusText, and the summary replaces it at the
        /// end. Example: four rows, one blank and one failing, gives "2 OK, 1 errors".
        /// </summary>
        private async Task WriteAllAsync()
        {
            if (SelectedDevice == null) return;
            int ok = 0, err = 0;
            foreach (var row in NodeRows.Where(r => !string.IsNullOrWhiteSpace(r.WriteValue)))
            {
                await WriteNodeAsync(row);
                if (row.IsError) err++; else ok++;
            }
            StatusText = $"Write All: {ok} OK, {err} errors";
        }

        private async Task BrowseNodeAsync(OpcUaNodeRow? row)
        {
            if (SelectedDevice == null) return;
            StatusText = "Browsing server…";

            // An empty list counts as a failure, and the status text points to the connection.
            var nodes = await OpcUaClient.BrowseAsync(SelectedDevice);

            if (nodes.Count == 0)
            {
                StatusText = "Browse: no nodes found (check connection)";
                return;
            }

            StatusText = $"Browse: {nodes.Count} nodes found";

            var dlg = new OpcUaBrowseDialog(nodes) { Owner = System.Windows.Application.Current.MainWindow };
            if (dlg.ShowDialog() != true || dlg.SelectedNodeId == null) return;

            var selected = dlg.SelectedNodeId;
            // With a null row the chosen id is applied to no node, and only the save below runs.
            if (row != null)
            {
                row.Node.NodeId = selected;
                // The id is changed on the model directly. Raising NodeId on the row refreshes the
                // grid's proxy column.
                row.OnPropertyChanged(nameof(row.NodeId));
            }

            SaveToDisk();
        }

        private async Task StartSlaveAsync()
        {
            // Ignored while the embedded server is already running.
            if (SlaveRunning) return;
            try
            {
                _slave = new OpcUaSlave(SlavePort);
                // Events can arrive off the UI thread, so both handlers go through the dispatcher.
                // They insert at the front, so the newest entry is first, and drop the oldest once
                // the log passes 200.
                _slave.OnLog       += msg => Application.Current.Dispatcher.Invoke(() =>
                {
                    SlaveLog.Insert(0, msg);
                    if (SlaveLog.Count > 200) SlaveLog.RemoveAt(SlaveLog.Count - 1);
                });
                _slave.OnNodeWrite += (name, val) => Application.Current.Dispatcher.Invoke(() =>
                {
                    var entry = $"[{DateTime.Now:HH:mm:ss}] Write {name} = {val}";
                    SlaveLog.Insert(0, entry);
                    if (SlaveLog.Count > 200) SlaveLog.RemoveAt(SlaveLog.Count - 1);
                });
                // SlaveRunning is set only after a successful start. If the start throws, the
                // catch block disposes the partly started instance.
                await _slave.StartAsync();
                SlaveRunning = true;
                StatusText   = $"OPC UA Slave gestartet — opc.tcp://localhost:{SlavePort}";
            }
            catch (Exception ex)
            {
                _slave?.Dispose();
                _slave = null;
                StatusText = $"Slave-Start fehlgeschlagen: {ex.Message}";
            }
        }

        private void StopSlave()
        {
            _slave?.Dispose();
            _slave       = null;
            SlaveRunning = false;
            StatusText   = "OPC UA Slave gestoppt";
        }

        /// <summary>
        /// Recording and polling stop first so no more results land on the old rows. The old state
        /// is then saved and the rows are rebuilt for the new server. The change cache is cleared
        /// because its keys are node Ids of the old server.
        /// </summary>
        private void OnSelectedDeviceChanged(OpcUaDevice? value)
        {
            if (IsRecording) StopRecording();
            StopPolling();
            SaveToDisk();
            NodeRows.Clear();
            _lastDisplayValues.Clear();
            if (value == null) return;
            foreach (var node in value.Nodes)
                NodeRows.Add(new OpcUaNodeRow { Node = node });
        }

        /// <summary>
        /// Matches results to rows by node Id and leaves rows without a result untouched. For each
        /// matched row it formats the value, may skip it under the change filter, updates the
        /// cache, shows the value, then runs the alarm check and adds a recording entry.
        /// </summary>
        private void UpdateNodeRows(Dictionary<string, OpcUaResult> results, bool applyOnChangeFilter = false)
        {
            foreach (var row in NodeRows)
            {
                if (!results.TryGetValue(row.Node.Id, out var res)) continue;
                bool isSuccess = res is OpcUaResult.Success;
                string displayVal = isSuccess
                    ? ((OpcUaResult.Success)res).Display
                    : $"Err: {((OpcUaResult.Error)res).Message}";

                // OnChange-Only: skip update if display value unchanged
                if (applyOnChangeFilter && isSuccess &&
                    _lastDisplayValues.TryGetValue(row.Node.Id, out var lastVal) &&
                    lastVal == displayVal)
                    continue;   // no change — keep old displayed value

                // Only successful values are cached, so errors are always shown; an error drops
                // the cached value, so the next success after it is always shown.
                if (!isSuccess) _lastDisplayValues.Remove(row.Node.Id);
                // A skipped row also skips the alarm check and recording below. For example, with
                // the filter on and "21.5" cached, a new "21.5" changes nothing, while "21.6" is
                // shown, cached, checked and recorded.
                if (applyOnChangeFilter && isSuccess)
                    _lastDisplayValues[row.Node.Id] = displayVal;

                row.DisplayValue = displayVal;
                // Set on every row that is not skipped, so a success clears an earlier error mark.
                row.IsError      = !isSuccess;

                // Per-node threshold alarm
                CheckAlarmThresholds(SelectedDevice!.Id, row.Node.Id, row.Node.Name,
                    isSuccess, displayVal,
                    row.Node.ThresholdWarn, row.Node.ThresholdAlarm, row.Node.AlarmOnChange, row.Node.Unit);

                // Record entry for active recording
                RecordEntry(row.Node.Name, displayVal, !isSuccess);
            }

            // Connection lost detection
            bool anySuccess = results.Values.Any(r => r is OpcUaResult.Success);
            // allErrors needs at least one result, so an empty result set counts as neither. For
            // example, three results that are all errors give anySuccess false and allErrors true.
            bool allErrors  = results.Count > 0 && results.Values.All(r => r is OpcUaResult.Error);
            // Uses the server that is selected when the update runs.
            CheckConnectionLost(SelectedDevice!.Id, SelectedDevice.Name, SelectedDevice.ServerUrl, anySuccess, allErrors);
        }
    }
}
