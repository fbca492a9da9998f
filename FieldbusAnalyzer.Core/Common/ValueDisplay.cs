using System.Globalization;

namespace FieldbusAnalyzer.Core.Common;

/// <summary>The display text the masters give a read value, in the form OpcUaClient.FormatValue uses ("12.5 °C").</summary>
public static class ValueDisplay
{
    /// <summary>
    /// Without scale or offset a given plain text shows as it is; otherwise value * scale + offset
    /// in G6. A unit follows after a space.
    /// </summary>
    public static string Format(double value, string? plain, double scale, double offset, string unit)
    {
        var text = plain != null && scale == 1 && offset == 0
            ? plain
            : (value * scale + offset).ToString("G6", CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(unit) ? text : $"{text} {unit}";
    }
}
