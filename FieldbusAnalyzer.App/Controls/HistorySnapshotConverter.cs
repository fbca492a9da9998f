using System.Globalization;
using System.Windows.Data;

namespace FieldbusAnalyzer.App.Controls;

/// <summary>
/// Hands SparklineChart a copy of a history list that its owner changes in place, so each
/// History change notification gives the chart a new value and it redraws.
/// </summary>
public class HistorySnapshotConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is List<(long, double)> history ? new List<(long, double)>(history) : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
