/*
 * Lets the user paste JSON describing one or more ModbusStructure objects and parses it into
 * ImportedStructures, which the caller reads once the dialog returns true. Text that starts with
 * '[' is read as a list, and any other text as a single object wrapped in a one-item list. Empty
 * input, a null or empty result, and malformed JSON all show a message in ErrorText and leave the
 * dialog open.
 */
using System.Windows;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using FieldbusAnalyzer.Core.Modbus.Models;

namespace FieldbusAnalyzer.App.Views;

public partial class ImportDialog : Window
{
    public List<ModbusStructure> ImportedStructures { get; private set; } = new();

    /// <summary>
    /// Accepts enum values written as names, such as "Holding", and matches property names
    /// regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true
    };

    public ImportDialog()
    {
        InitializeComponent();

    }

    private void ImportClick(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        string text = JsonTextBox.Text.Trim();

        if (string.IsNullOrEmpty(text))
        {
            ShowError("Please paste JSON text first.");
            return;
        }

        // Only JsonException is caught; any other exception from deserialization propagates out of
        // this handler.
        try
        {
            // Support both array and single-object
            if (text.StartsWith("["))
                ImportedStructures = JsonSerializer.Deserialize<List<ModbusStructure>>(text, _opts) ?? new();
            else
            {
                var single = JsonSerializer.Deserialize<ModbusStructure>(text, _opts);
                // A JSON literal null yields null here, so the list keeps its earlier contents and
                // the count check below decides.
                if (single != null) ImportedStructures = new List<ModbusStructure> { single };
            }

            // An empty array "[]" ends up here, as does a null on the first attempt.
            if (ImportedStructures.Count == 0)
            {
                ShowError("No structures found in the JSON.");
                return;
            }

            // Setting DialogResult closes a dialog opened with ShowDialog, and ShowDialog then
            // returns true.
            DialogResult = true;
        }
        catch (JsonException ex)
        {
            ShowError("Invalid JSON: " + ex.Message);
        }
    }

    private void CancelClick(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void ShowError(string msg)
    {
        ErrorText.Text       = msg;
        ErrorText.Visibility = Visibility.Visible;
    }
}
