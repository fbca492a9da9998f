/*
 * Renders a series of (ms, value) pairs as a polyline on a Canvas, plus dashed horizontal lines
 * for optional warn and alarm thresholds. Any property change or resize calls Redraw, which clears
 * the canvas and rebuilds every shape, so no shape survives between draws. The vertical scale is
 * taken from the data's own minimum and maximum, and thresholds are placed on that same scale.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FieldbusAnalyzer.App.Controls;

/// <summary>
/// Grafico sparkline WPF Canvas — bind a IList<(long ms, double value)>.
/// Soglie warn/alarm disegnate come linee orizzontali tratteggiate.
/// </summary>
public partial class SparklineChart : UserControl
{
    /// <summary>
    /// Typed as object, so any value can be bound; Redraw only plots it when it is an IList of
    /// (long, double) tuples.
    /// </summary>
    public static readonly DependencyProperty HistoryProperty =
        DependencyProperty.Register(nameof(History), typeof(object), typeof(SparklineChart),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty ThresholdWarnProperty =
        DependencyProperty.Register(nameof(ThresholdWarn), typeof(double?), typeof(SparklineChart),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty ThresholdAlarmProperty =
        DependencyProperty.Register(nameof(ThresholdAlarm), typeof(double?), typeof(SparklineChart),
            new PropertyMetadata(null, OnChanged));

    /// <summary>Serie storica: IList<(long ms, double value)>.</summary>
    public object? History
    {
        get => GetValue(HistoryProperty);
        set => SetValue(HistoryProperty, value);
    }

    /// <summary>Soglia warn (disegnata in arancione).</summary>
    public double? ThresholdWarn
    {
        get => (double?)GetValue(ThresholdWarnProperty);
        set => SetValue(ThresholdWarnProperty, value);
    }

    /// <summary>Soglia allarme (disegnata in rosso).</summary>
    public double? ThresholdAlarm
    {
        get => (double?)GetValue(ThresholdAlarmProperty);
        set => SetValue(ThresholdAlarmProperty, value);
    }

    public SparklineChart()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Redraw();
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SparklineChart)d).Redraw();
    }

    private void Redraw()
    {
        // Clearing first means each redraw starts from an empty canvas, even when it then shows
        // the empty label.
        Canvas.Children.Clear();

        // Fewer than two points cannot form a line, so null, a wrong type, or zero or one point
        // all show the empty label instead.
        if (History is not IList<(long ms, double value)> pts || pts.Count < 2)
        {
            EmptyLabel.Visibility = Visibility.Visible;
            return;
        }

        EmptyLabel.Visibility = Visibility.Collapsed;

        // 200 by 48 stand in for the size until layout gives real dimensions.
        double w = ActualWidth > 4 ? ActualWidth : 200;
        double h = ActualHeight > 4 ? ActualHeight : 48;

        double minV = pts.Min(p => p.value);
        double maxV = pts.Max(p => p.value);
        double rangeV = maxV - minV;

        // Captures rangeV as a variable, so calls made after the flat-series adjustment below see
        // the adjusted range.
        void AddLine(double val, Color color)
        {
            double fy = (val - minV) / rangeV * (h - 4) + 2;
            double cy = h - fy;
            // A threshold far enough outside the data range maps off the canvas and is skipped
            // rather than drawn at the edge.
            if (cy < 0 || cy > h) return;
            Canvas.Children.Add(new Line
            {
                X1 = 0, X2 = w, Y1 = cy, Y2 = cy,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 2 },
            });
        }

        // A flat series would divide by zero; with range 1 every point maps to fy 2 and is drawn 2
        // above the bottom.
        if (rangeV < 1e-9) rangeV = 1;

        var polyline = new Polyline
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4)),
            StrokeThickness = 1.5,
            Points = new PointCollection(),
        };

        for (int i = 0; i < pts.Count; i++)
        {
            // X spacing uses the point index only, so points are evenly spaced and the ms
            // timestamps are ignored.
            double x = (double)i / (pts.Count - 1) * w;
            // Values map into [2, h-2] for a 2-pixel margin, then flip because Canvas Y grows
            // downward; e.g. h 48, range 10 to 20, value 15 gives fy 24 and cy 24.
            double fy = (pts[i].value - minV) / rangeV * (h - 4) + 2;
            double cy = h - fy;
            polyline.Points.Add(new Point(x, cy));
        }

        Canvas.Children.Add(polyline);

        // Threshold lines are added after the polyline, so they draw on top of it.
        if (ThresholdWarn.HasValue)
            AddLine(ThresholdWarn.Value, Colors.Orange);

        if (ThresholdAlarm.HasValue)
            AddLine(ThresholdAlarm.Value, Colors.OrangeRed);
    }
}
