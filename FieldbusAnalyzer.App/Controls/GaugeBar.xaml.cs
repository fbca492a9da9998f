/*
 * Draws a horizontal gauge: a fill whose width is the share of Value between Min and Max, a fill
 * colour picked by which threshold Value has reached, left-offset markers for the optional warn
 * and alarm thresholds, and text labels for value, min and max. Every dependency property funnels
 * through OnChanged into Refresh, and SizeChanged calls Refresh too, so the whole visual state is
 * recomputed from scratch on any input or layout change rather than patched piecemeal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FieldbusAnalyzer.App.Controls;

/// <summary>
/// Horizontal bar from Min to Max with warn and alarm threshold markers; no outside library, the
/// fill colour is set in code.
/// </summary>
public partial class GaugeBar : UserControl
{
    /// <summary>
    /// All six properties share OnChanged as their change callback, so setting any one triggers a
    /// full Refresh.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(GaugeBar),
            new PropertyMetadata(0.0, OnChanged));

    public static readonly DependencyProperty MinProperty =
        DependencyProperty.Register(nameof(Min), typeof(double), typeof(GaugeBar),
            new PropertyMetadata(0.0, OnChanged));

    public static readonly DependencyProperty MaxProperty =
        DependencyProperty.Register(nameof(Max), typeof(double), typeof(GaugeBar),
            new PropertyMetadata(100.0, OnChanged));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string), typeof(GaugeBar),
            new PropertyMetadata(string.Empty, OnChanged));

    /// <summary>
    /// Nullable thresholds: null hides the matching marker and removes that colour zone from the
    /// fill logic.
    /// </summary>
    public static readonly DependencyProperty ThresholdWarnProperty =
        DependencyProperty.Register(nameof(ThresholdWarn), typeof(double?), typeof(GaugeBar),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty ThresholdAlarmProperty =
        DependencyProperty.Register(nameof(ThresholdAlarm), typeof(double?), typeof(GaugeBar),
            new PropertyMetadata(null, OnChanged));

    /// <summary>Valore corrente.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Valore minimo di scala.</summary>
    public double Min
    {
        get => (double)GetValue(MinProperty);
        set => SetValue(MinProperty, value);
    }

    /// <summary>Valore massimo di scala.</summary>
    public double Max
    {
        get => (double)GetValue(MaxProperty);
        set => SetValue(MaxProperty, value);
    }

    /// <summary>Unità di misura mostrata accanto al valore (es. '%', '°C').</summary>
    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    /// <summary>Soglia di avvertimento (arancione). Opzionale.</summary>
    public double? ThresholdWarn
    {
        get => (double?)GetValue(ThresholdWarnProperty);
        set => SetValue(ThresholdWarnProperty, value);
    }

    /// <summary>Soglia di allarme (rosso). Opzionale.</summary>
    public double? ThresholdAlarm
    {
        get => (double?)GetValue(ThresholdAlarmProperty);
        set => SetValue(ThresholdAlarmProperty, value);
    }

    public GaugeBar()
    {
        InitializeComponent();
        // Property callbacks can fire before layout when ActualWidth is still zero; this later
        // re-run resizes fill and markers once the real width is known.
        SizeChanged += (_, _) => Refresh();
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((GaugeBar)d).Refresh();
    }

    private void Refresh()
    {
        double range = Max - Min;
        // With Max equal to or below Min the method exits before touching anything, so fill,
        // markers and labels keep whatever they showed last.
        if (range <= 0) return;

        // Falls back to 200 when the control has no usable width yet, for example before first
        // layout.
        double totalWidth = ActualWidth > 4 ? ActualWidth : 200;
        // Clamping keeps out-of-range values inside the bar; e.g. Min 0, Max 100, Value 75 on a
        // 300-wide control gives fraction 0.75 and fill width 225, while Value 130 pins it at 300.
        double fraction = Math.Clamp((Value - Min) / range, 0, 1);
        FillBorder.Width = fraction * totalWidth;

        // Colore per zona
        var color = Color.FromRgb(0x00, 0x78, 0xD4); // blue
        // Alarm is tested first, so when Value reaches both thresholds the alarm colour wins,
        // whatever order the two thresholds are in.
        if (ThresholdAlarm.HasValue && Value >= ThresholdAlarm.Value)
            color = Color.FromRgb(0xFF, 0x45, 0x00);  // red
        else if (ThresholdWarn.HasValue && Value >= ThresholdWarn.Value)
            color = Color.FromRgb(0xFF, 0xA5, 0x00);  // orange

        FillBrush.Color = color;

        // Marcatori
        if (ThresholdWarn.HasValue)
        {
            double warnFraction = Math.Clamp((ThresholdWarn.Value - Min) / range, 0, 1);
            // The marker is placed by its left margin only, using the same mapping as the fill;
            // with Min 0, Max 100, warn 80 and width 300 it sits 240 from the left edge.
            WarnMarker.Margin = new Thickness(warnFraction * totalWidth, 0, 0, 0);
            WarnMarker.Visibility = Visibility.Visible;
        }
        else
        {
            WarnMarker.Visibility = Visibility.Collapsed;
        }

        if (ThresholdAlarm.HasValue)
        {
            double alarmFraction = Math.Clamp((ThresholdAlarm.Value - Min) / range, 0, 1);
            AlarmMarker.Margin = new Thickness(alarmFraction * totalWidth, 0, 0, 0);
            AlarmMarker.Visibility = Visibility.Visible;
        }
        else
        {
            AlarmMarker.Visibility = Visibility.Collapsed;
        }

        // Null, empty or whitespace units produce no suffix, avoiding a trailing space.
        string unitSuffix = string.IsNullOrWhiteSpace(Unit) ? "" : " " + Unit;
        // Value is shown with up to six significant digits, while Min and Max use default number
        // formatting.
        ValueLabel.Text = $"{Value:G6}{unitSuffix}";
        MinLabel.Text = $"{Min}{unitSuffix}";
        MaxLabel.Text = $"{Max}{unitSuffix}";
    }
}
