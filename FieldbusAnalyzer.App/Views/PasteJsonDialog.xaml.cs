/*
 * Collects trimmed, non-empty pasted text into PastedText under a window title chosen by the
 * caller, and leaves any JSON parsing to the caller.
 */
using System.Windows;

namespace FieldbusAnalyzer.App.Views;

public partial class PasteJsonDialog : Window
{
    public string? PastedText { get; private set; }

    public PasteJsonDialog(string title)
    {
        InitializeComponent();
        Title = title;
    }

    private void OkClick(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        string text = JsonTextBox.Text.Trim();
        // Whitespace-only input is empty after Trim, so it is rejected too.
        if (string.IsNullOrEmpty(text))
        {
            ErrorText.Text = "Please paste JSON text first.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        PastedText   = text;
        DialogResult = true;
    }

    private void CancelClick(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
