using System.Windows;
using FieldbusAnalyzer.App.Localization;
using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.Core.Profinet;
using FieldbusAnalyzer.Core.Profinet.DataTypes;
using FieldbusAnalyzer.Core.Profinet.Models;
using Microsoft.Win32;

namespace FieldbusAnalyzer.App.ViewModels;

public class ProfinetModuleRow : ObservableBase
{
    /// <summary>
    /// The dash shows until a value has been read into the row.
    /// </summary>
    private string _displayValue = "—";
    private string _writeValue = "";
    private bool _isError;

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
