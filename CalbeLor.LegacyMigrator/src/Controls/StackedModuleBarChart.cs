/*
 * Draws one stacked vertical bar per module segment on a Canvas, rebuilding all children when the
 * property is replaced, when the bound collection raises a change notification, or on resize. The
 * property callback moves the change subscription from the previous collection to the new one. All
 * bars share one scale, where the largest module total fills the plot height, and each bar stacks
 * succeeded, failed, skipped and duplicate counts from the bottom up in that order. A strip
 * reserved at the bottom holds a shortened title under each bar.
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
/// Stacked vertical bars per <see cref="ModuleStackSegment"/> (succeeded / failed / skipped / duplicates).
/// </summary>
public sealed class StackedModuleBarChart : Canvas
{
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(nameof(Segments), typeof(IEnumerable<ModuleStackSegment>), typeof(StackedModuleBarChart),
            new PropertyMetadata(default(IEnumerable<ModuleStackSegment>), OnSegmentsChanged));

    /// <summary>
    /// The collection currently subscribed to, kept so its handler can be detached once Segments is
    /// replaced.
    /// </summary>
    private INotifyCollectionChanged? _listening;

    public IEnumerable<ModuleStackSegment>? Segments
    {
        get => (IEnumerable<ModuleStackSegment>?)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    private static void OnSegmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StackedModuleBarChart chart) return;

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

        var segments = Segments?.ToList() ?? [];
        if (ActualWidth < 20 || ActualHeight < 40) return;

        // A placeholder replaces the bars when there are no segments or every segment's four
        // counts add up to zero.
        if (segments.Count == 0 || segments.All(static s => s.Succeeded + s.Failed + s.Skipped + s.Duplicates == 0))
        {
            var empty = new TextBlock
            {
                Text = "Module breakdown fills in during / after a run",
                FontSize = 12,
                Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray,
                TextAlignment = TextAlignment.Center,
            };
            empty.Width = ActualWidth;
            SetTop(empty, ActualHeight / 2 - 8);
            Children.Add(empty);
            return;
        }

        // The bottom 28 px are kept for the labels; a 300x200 control gives a plot width of 292
        // and a height of 164.
        var padTop = 8d;
        var padX = 4d;
        var legendH = 28d;
        var w = ActualWidth - padX * 2;
        var h = ActualHeight - padTop - legendH;

        // Clamped to at least 1 so the height division below never divides by zero or by a
        // negative maximum.
        var maxTotal = Math.Max(1L, segments.Max(static s => s.Succeeded + s.Failed + s.Skipped + s.Duplicates));
        const double gap = 10;
        // Example: width 292 with four segments gives (292 - 30) / 4 = 65.5 px per bar; with many
        // segments the 12 px floor can push the bars wider than the plot.
        var barW = Math.Max(12, (w - gap * (segments.Count - 1)) / segments.Count);

        for (var i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            var left = padX + i * (barW + gap);
            // The cursor starts on the baseline and each Bar call moves it up by its own height,
            // so the segments stack in call order.
            var bottomCursor = padTop + h;

            // This local function captures left and bottomCursor from the loop, so its calls must
            // stay in the intended stacking order.
            void Bar(long value, string resourceKey)
            {
                if (value <= 0) return;
                // Example: h 164, maxTotal 200 and value 50 give a 41 px block.
                var barH = h * value / maxTotal;
                bottomCursor -= barH;
                var r = new Rectangle
                {
                    Width = barW,
                    Height = Math.Max(1, barH),
                    Fill = ResolveBrush(resourceKey),
                    RadiusX = 2,
                    RadiusY = 2,
                };
                SetLeft(r, left);
                SetTop(r, bottomCursor);
                Children.Add(r);
            }

            // These calls set the order from bottom to top: succeeded, failed, skipped, then
            // duplicates.
            Bar(seg.Succeeded, "SuccessBrush");
            Bar(seg.Failed, "DangerBrush");
            Bar(seg.Skipped, "MutedTextBrush");
            Bar(seg.Duplicates, "WarningBrush");

            var label = new TextBlock
            {
                Text = ShortTitle(seg.Title),
                FontSize = 10,
                Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray,
                Width = barW + 8,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The label is 8 px wider than its bar and shifted 4 px left, which keeps it centered
            // under the bar.
            SetLeft(label, left - 4);
            SetTop(label, ActualHeight - legendH + 6);
            Children.Add(label);
        }
    }

    /// <summary>
    /// Known titles map to fixed abbreviations; any other title longer than 8 characters keeps its
    /// first 7 and gains an ellipsis, so "Suppliers" becomes "Supplie…".
    /// </summary>
    private static string ShortTitle(string title) => title switch
    {
        "Item codes" => "Items",
        "Sent invoices" => "Sent",
        "Received invoices" => "Recv",
        "Receipts" => "Rcpt",
        _ => title.Length > 8 ? title[..7] + "…" : title,
    };

    private Brush ResolveBrush(string key)
    {
        // A theme resource under the key wins; otherwise a new brush is built from the color
        // MigrationChartFactory.ResolveThemeColor returns for that key.
        if (TryFindResource(key) is Brush b) return b;
        return new SolidColorBrush(MigrationChartFactory.ResolveThemeColor(key));
    }
}
