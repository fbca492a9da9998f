using FieldbusAnalyzer.App.Mvvm;
using FieldbusAnalyzer.Core.BACnet.Models;

namespace FieldbusAnalyzer.App.ViewModels;

/// <summary>One row in the live read/write table for a BACnet node.</summary>
public class BACnetObjectRow : ObservableBase
{
    /// <summary>
    /// Shows a dash until the first read or write result, value or error, replaces it.
    /// </summary>
    private string _displayValue = "—";
    private string _writeValue = "";
    private bool _isError;

    /// <summary>
    /// Set by whoever creates the row; the null-forgiving default means reading it before that
    /// throws.
    /// </summary>
    public BACnetObject Object { get; set; } = null!;

    public string DisplayValue
    {
        get => _displayValue;
        set => SetProperty(ref _displayValue, value);
    }

    /// <summary>Value the user types to write.</summary>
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
}
