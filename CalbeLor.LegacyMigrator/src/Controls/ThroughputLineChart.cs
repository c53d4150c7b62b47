/*
 * Plots records-per-second samples on a Canvas as a filled area with a line along its top edge,
 * redrawing when the property is replaced, when the bound collection raises a change notification,
 * or on resize. Samples are spaced evenly across the width by their position in the sequence and
 * scaled vertically against the highest rate. A horizontal baseline is drawn along the bottom of
 * the plot. With fewer than two samples a text placeholder is shown instead.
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
using CalbeLor.LegacyMigrator.ViewModels.Intelligence;

namespace CalbeLor.LegacyMigrator.Controls;

/// <summary>
/// Lightweight WPF sparkline/area chart of <see cref="ThroughputPoint"/> samples (records/sec over time).
/// </summary>
public sealed class ThroughputLineChart : Canvas
{
    public static readonly DependencyProperty PointsProperty =
        DependencyProperty.Register(nameof(Points), typeof(IEnumerable<ThroughputPoint>), typeof(ThroughputLineChart),
            new PropertyMetadata(default(IEnumerable<ThroughputPoint>), OnPointsChanged));

    /// <summary>
    /// The collection currently subscribed to, kept so its handler can be detached once Points is
    /// replaced.
    /// </summary>
    private INotifyCollectionChanged? _listening;

    public IEnumerable<ThroughputPoint>? Points
    {
        get => (IEnumerable<ThroughputPoint>?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    private static void OnPointsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ThroughputLineChart chart) return;

        if (chart._listening is not null)
            chart._listening.CollectionChanged -= chart.OnCollectionChanged;
        chart._listening = e.NewValue as INotifyCollectionChanged;
        if (chart._listening is not null)
            chart._listening.CollectionChanged += chart.OnCollectionChanged;

        chart.Redraw();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        Children.Clear();

        var points = Points?.ToList() ?? [];
        if (ActualWidth < 20 || ActualHeight < 20) return;

        // At least two samples are needed because the x spacing divides by Count - 1.
        if (points.Count < 2)
        {
            var empty = new TextBlock
            {
                Text = points.Count == 0 ? "Throughput appears once a migration starts" : "Collecting samples…",
                FontSize = 12,
                Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray,
                TextAlignment = TextAlignment.Center,
            };
            empty.Width = ActualWidth;
            SetTop(empty, ActualHeight / 2 - 8);
            Children.Add(empty);
            return;
        }

        // The floor of 1 keeps an all-zero series flat on the baseline instead of dividing by
        // zero.
        var maxRate = Math.Max(1, points.Max(static p => p.RecordsPerSecond));
        var padX = 8d;
        var padY = 8d;
        var w = ActualWidth - padX * 2;
        var h = ActualHeight - padY * 2;

        var stroke = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
        // When the theme has no soft accent, a translucent blue is used so the line stays visible
        // over the area.
        var fill = TryFindResource("AccentSoftBrush") as Brush ?? new SolidColorBrush(Color.FromArgb(60, 91, 143, 255));

        // Area fill under the line.
        var area = new Polygon { Fill = fill, StrokeThickness = 0 };
        // The polygon starts and ends on the baseline at both edges, so it encloses exactly the
        // region under the samples.
        area.Points.Add(new Point(padX, padY + h));
        for (var i = 0; i < points.Count; i++)
        {
            // Example: five samples across w = 200 land at x = 8, 58, 108, 158 and 208.
            var x = padX + w * i / (points.Count - 1);
            // The y value is inverted so the peak rate touches the top padding and zero sits on
            // the baseline; h 84, maxRate 100 and rate 25 give y = 8 + 63 = 71.
            var y = padY + h * (1 - points[i].RecordsPerSecond / maxRate);
            area.Points.Add(new Point(x, y));
        }
        area.Points.Add(new Point(padX + w, padY + h));
        Children.Add(area);

        var line = new Polyline
        {
            Stroke = stroke,
            StrokeThickness = 2.2,
        };
        // The same coordinates are computed again for the stroke, which is added after the area so
        // it renders on top of the fill.
        for (var i = 0; i < points.Count; i++)
        {
            var x = padX + w * i / (points.Count - 1);
            var y = padY + h * (1 - points[i].RecordsPerSecond / maxRate);
            line.Points.Add(new Point(x, y));
        }
        Children.Add(line);

        // Baseline axis.
        Children.Add(new Line
        {
            X1 = padX, Y1 = padY + h, X2 = padX + w, Y2 = padY + h,
            Stroke = TryFindResource("SoftBorderBrush") as Brush ?? Brushes.Gray,
            StrokeThickness = 1,
        });
    }
}
