/*
 * Draws a ring chart on a Canvas from a bound sequence of slices. All child shapes are rebuilt
 * when the property is replaced, when the bound collection raises a change notification, or when
 * the control is resized. The property callback moves the change subscription from the previous
 * collection to the new one, so only the current collection triggers redraws. Redraw drops
 * non-positive values, sizes the ring from the smaller dimension, and lays the slices clockwise
 * from the top, each as a closed arc path filled from a theme resource or a fallback color.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using CalbeLor.LegacyMigrator.ViewModels.Intelligence;

namespace CalbeLor.LegacyMigrator.Controls;

/// <summary>
/// WPF-native donut chart of <see cref="ChartSlice"/> values (no third-party charting).
/// </summary>
public sealed class DonutChart : Canvas
{
    public static readonly DependencyProperty SlicesProperty =
        DependencyProperty.Register(nameof(Slices), typeof(IEnumerable<ChartSlice>), typeof(DonutChart),
            new PropertyMetadata(default(IEnumerable<ChartSlice>), OnSlicesChanged));

    /// <summary>
    /// The collection currently subscribed to, kept so its handler can be detached once Slices is
    /// replaced.
    /// </summary>
    private INotifyCollectionChanged? _listening;

    public IEnumerable<ChartSlice>? Slices
    {
        get => (IEnumerable<ChartSlice>?)GetValue(SlicesProperty);
        set => SetValue(SlicesProperty, value);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    private static void OnSlicesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DonutChart chart) return;

        if (chart._listening is not null)
            chart._listening.CollectionChanged -= chart.OnCollectionChanged;
        // A sequence without change notification yields null here, so the chart then redraws only
        // on reassignment or resize.
        chart._listening = e.NewValue as INotifyCollectionChanged;
        if (chart._listening is not null)
            chart._listening.CollectionChanged += chart.OnCollectionChanged;

        chart.Redraw();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        // Clearing first means every early return, including the too-small case, leaves no stale
        // shapes behind.
        Children.Clear();

        // Non-positive values are dropped so they add no empty arcs and cannot shrink the total
        // that the sweeps are divided by.
        var slices = Slices?.Where(static s => s.Value > 0).ToList() ?? [];
        if (ActualWidth < 8 || ActualHeight < 8) return;

        if (slices.Count == 0)
        {
            var empty = new TextBlock { Text = "No outcome data yet", FontSize = 12, Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray };
            empty.TextAlignment = TextAlignment.Center;
            empty.Width = ActualWidth;
            SetTop(empty, ActualHeight / 2 - 8);
            Children.Add(empty);
            return;
        }

        // Example: a 200x100 control gives side 100, outer radius 42 and inner radius 24.36, so
        // the ring is about 17.6 px thick.
        var side = Math.Min(ActualWidth, ActualHeight);
        var outer = side * 0.42;
        var inner = outer * 0.58;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);

        var total = slices.Sum(static s => s.Value);
        if (total <= 0) return;

        // WPF's y axis points down, so -90 degrees is the top and growing angles run clockwise;
        // values 1 and 3 give sweeps of 90 and 270, the first running from -90 to 0.
        var startAngle = -90d;
        foreach (var slice in slices)
        {
            var sweep = 360d * slice.Value / total;
            var path = CreateArc(center.X, center.Y, outer, inner, startAngle, sweep);
            path.Fill = ResolveBrush(slice.BrushKey);
            Children.Add(path);
            startAngle += sweep;
        }
    }

    private static Path CreateArc(double cx, double cy, double outer, double inner, double startDeg, double sweepDeg)
    {
        // An ArcSegment whose end point equals its start point draws nothing, so a lone slice is
        // capped just short of a full circle.
        if (sweepDeg >= 359.9) sweepDeg = 359.9;

        var start = PointOnCircle(cx, cy, outer, startDeg);
        var end = PointOnCircle(cx, cy, outer, startDeg + sweepDeg);
        var innerEnd = PointOnCircle(cx, cy, inner, startDeg + sweepDeg);
        var innerStart = PointOnCircle(cx, cy, inner, startDeg);
        // The large-arc flag makes WPF take the longer of the two possible arcs between the points
        // once the sweep passes 180 degrees.
        var large = sweepDeg > 180;

        var geo = new PathGeometry();
        var fig = new PathFigure { StartPoint = start, IsClosed = true };
        // The path runs clockwise along the outer arc, straight inward, then counterclockwise back
        // along the inner arc, and IsClosed joins it to the start, outlining one ring segment.
        fig.Segments.Add(new ArcSegment(end, new Size(outer, outer), 0, large, SweepDirection.Clockwise, true));
        fig.Segments.Add(new LineSegment(innerEnd, true));
        fig.Segments.Add(new ArcSegment(innerStart, new Size(inner, inner), 0, large, SweepDirection.Counterclockwise, true));
        geo.Figures.Add(fig);

        return new Path { Data = geo };
    }

    private static Point PointOnCircle(double cx, double cy, double r, double degrees)
    {
        var rad = degrees * Math.PI / 180.0;
        return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }

    private Brush ResolveBrush(string key)
    {
        // A theme resource under the key wins; otherwise a new brush is built from the color
        // MigrationChartFactory.ResolveThemeColor returns for that key.
        if (TryFindResource(key) is Brush b)
            return b;
        return new SolidColorBrush(MigrationChartFactory.ResolveThemeColor(key));
    }
}
