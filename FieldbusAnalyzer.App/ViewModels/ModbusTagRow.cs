/*
 * Holds the view-model rows for a Modbus tag grid and a log list. When ModbusTagRow's display text
 * changes, it refreshes the LED flag and strips a leading check mark. It then takes the first
 * space-separated token, and if that parses as an invariant-culture number, it adds a timestamped
 * sample to a 100-entry history and sets NumericValue. LogEntryRow formats a stored entry's
 * Unix-millisecond timestamp once, in its constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using FieldbusAnalyzer.Core.Modbus.Models;

using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using static FieldbusAnalyzer.App.ViewModels.ModbusTagRow;
using FieldbusAnalyzer.Infrastructure.Database;

namespace FieldbusAnalyzer.App.ViewModels;

public class ModbusTagRow : Mvvm.ObservableBase
{
    private string _displayValue = "—";
    public string DisplayValue
    {
        get => _displayValue;
        set
        {
            // The early return on an unchanged value means that repeating the same reading adds no
            // history sample.
            bool changed = SetProperty(ref _displayValue, value);
            if (!changed) return;
            OnPropertyChanged(nameof(IsLedOn));

            // For example, "✓ 12.5 bar" gives "12.5", while "✓" alone gives an empty token that
            // fails to parse.
            string raw = value.TrimStart('✓').Trim().Split(' ')[0];

            if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
            {
                // Jeder numerische Wert landet in der Historie (max. 100 Einträge).
                History.Add((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), val));

                // Removing index 0 drops the oldest sample, so the list keeps the latest 100 in
                // arrival order.
                if (History.Count > 100) History.RemoveAt(0);
                // The list instance itself never changes, so this notification is what makes
                // bindings read it again.
                OnPropertyChanged(nameof(History));
            }
            if (double.TryParse(raw, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double n))
            {
                NumericValue = n;
            }
        }

    }

    private string _writeValue = "";
    public string WriteValue { get => _writeValue; set => SetProperty(ref _writeValue, value); }

    private bool _isError;
    public bool IsError { get => _isError; set => SetProperty(ref _isError, value); }

    private double _numericValue;
    public double NumericValue { get => _numericValue; set => SetProperty(ref _numericValue, value); }

    private ModbusDetail _detail;
    /// <summary>
    /// Setting Detail raises no change notification, unlike the other properties.
    /// </summary>
    public ModbusDetail Detail { get => _detail; set => _detail = value; }

    // Für die LED-Anzeige (true/1/on/ja)
    public bool IsLedOn
    {
        get
        {
            // Matching runs on the whole trimmed, lower-cased text, so "ON" counts as on but "✓ 1"
            // does not.
            string raw = DisplayValue.Trim().ToLower();
            return raw == "true" || raw == "1" || raw == "on" || raw == "ja";
        }
    }

    // R/W-Kennzeichnung anhand des Funktions-Codes
    public string ActionLabel => (Detail.FunctionCode.IsReadFunction() ? "R" : "W");
    public List<(long UnixMs, double Value)> History { get; } = [];
}

public class LogEntryRow
{
    public string Timestamp { get; }
    public string Tag { get; }
    public string Value { get; }
    public bool IsError { get; }

    /// <summary>Creates a row from a stored LogEntry.</summary>
    public LogEntryRow(LogEntry e)
    {
        Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(e.Timestamp).LocalDateTime.ToString("HH:mm:ss.fff");
        Tag = e.Tag;
        Value = e.Value;
        IsError = e.IsError;
    }
}
